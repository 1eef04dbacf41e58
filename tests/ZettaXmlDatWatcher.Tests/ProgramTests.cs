/*
 * Runs the built program as a child process through mono and checks the XML files it writes next
 * to WAV files. The first test uses the one-shot `--process` mode with two valid files and one
 * missing path. It checks the exit code, the XML beside each valid file and the error line in the
 * log. The second test uses watch mode on a temp folder, renames a finished file into place and
 * polls for the XML before killing the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace ZettaXmlDatWatcher.Tests
{
    /// <summary>The built exe, as its users start it.</summary>
    public class ProgramTests
    {
        [Fact]
        public void HeadlessModeWritesXmlDatsAndReportsFailures()
        {
            string dir = TestFiles.TempDir();
            string one = TestFiles.WriteWav(dir, "one.wav", 2,
                TestFiles.Info("INAM", "Nuit Claire", "IART", "Les Rivieres", "ISRC", "FRX202600001"));
            string two = TestFiles.WriteWav(dir, "two.wav", 2,
                TestFiles.Info("INAM", "Le Quai", "IART", "Marie Laval", "ISRC", "FRX202600003"));
            string log = Path.Combine(dir, "run.log");

            // The missing path sits between the two valid files, so the later checks on two.xml
            // also show that one failure does not stop the files after it.
            using (Process p = TestFiles.Start(TestFiles.AppExe, "--process", "--log=" + log, "--LookupISRC=false",
                one, Path.Combine(dir, "missing.wav"), two))
            {
                // The 60 second bound makes a hung process fail the test instead of blocking the
                // run.
                Assert.True(p.WaitForExit(60000));
                // One failure among three inputs gives exit code 1, yet both XML files below must
                // still exist.
                Assert.Equal(1, p.ExitCode);
            }

            // Each XML takes the WAV's folder and base name, with INAM read into Title, IART into
            // Artist and ISRC into ISRC.
            XElement a = XDocument.Load(Path.Combine(dir, "one.xml")).Root;
            Assert.Equal("Nuit Claire", (string)a.Element("Title"));
            Assert.Equal("Les Rivieres", (string)a.Element("Artist"));
            Assert.Equal("FRX202600001", (string)a.Element("ISRC"));
            XElement b = XDocument.Load(Path.Combine(dir, "two.xml")).Root;
            Assert.Equal("Le Quai", (string)b.Element("Title"));
            Assert.Equal("Marie Laval", (string)b.Element("Artist"));
            Assert.Equal("FRX202600003", (string)b.Element("ISRC"));
            // Matched as a substring, so only the level, message text and quoted full path are
            // fixed, not the rest of the log line.
            Assert.Contains("ERROR   Erreur traitement '" + Path.Combine(dir, "missing.wav") + "'", File.ReadAllText(log));
        }

        [Fact]
        public void WatchedFolderGetsXmlDatForNewWav()
        {
            string dir = TestFiles.TempDir();
            using (Process p = TestFiles.Start(TestFiles.AppExe, "--WatchFolder=" + dir, "--WatchEnabled=true",
                "--StabilizationDelayMs=0", "--LookupISRC=false"))
            {
                try
                {
                    // Gives the child process time to start watching before the file appears.
                    Thread.Sleep(3000);
                    // Written under another name, then renamed, as a playout automation does.
                    string tmp = TestFiles.WriteWav(dir, "song.tmp", 2, TestFiles.Info("INAM", "Maree Basse", "IART", "Orchestre du Port"));
                    // The file gets a .wav name only through this rename, so the test needs the
                    // watcher to react to renames and not only to creations.
                    File.Move(tmp, Path.Combine(dir, "song.wav"));

                    string xml = Path.Combine(dir, "song.xml");
                    DateTime until = DateTime.Now.AddSeconds(60);
                    // Stops polling when the XML appears, when 60 seconds pass or when the child
                    // exits early.
                    while (!File.Exists(xml) && DateTime.Now < until && !p.HasExited)
                    {
                        Thread.Sleep(200);
                    }
                    // The XML may exist before it is fully written, so the test waits before
                    // loading it.
                    Thread.Sleep(500);
                    Assert.Equal("Maree Basse", (string)XDocument.Load(xml).Root.Element("Title"));
                }
                finally
                {
                    // Killing in the finally block keeps a running watcher from outliving a failed
                    // assertion.
                    if (!p.HasExited)
                    {
                        p.Kill();
                    }
                }
            }
        }
    }
}
