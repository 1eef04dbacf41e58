/*
 * Runs FileProcessor with ISRC lookup turned on against the IsrcServices server, started as a
 * child process and reached through the DEEZER_API_URL and MUSICBRAINZ_API_URL environment
 * variables. Each case writes a WAV file that holds only title and artist tags, then reads the
 * ISRC from the XML written next to it. Three cases expect a code, one expects none, and a last
 * case with lookup off checks that no further request reaches the server. That check works by
 * counting the request lines the server prints.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace ZettaXmlDatWatcher.Tests
{
    /// <summary>FileProcessor with LookupISRC on, against the stand-in server of stubs/IsrcServices.</summary>
    public class OnlineLookupTests
    {
        [Fact]
        public void IsrcComesFromDeezerThenMusicBrainzByDuration()
        {
            // Binding to port 0 makes the OS pick a free port; the probe is then stopped so the
            // server can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            List<string> requests = new List<string>();
            string url = "http://127.0.0.1:" + port;
            string oldDeezer = Environment.GetEnvironmentVariable("DEEZER_API_URL");
            string oldMb = Environment.GetEnvironmentVariable("MUSICBRAINZ_API_URL");
            using (Process server = TestFiles.Start(TestFiles.RepoPath("stubs/IsrcServices/bin/Debug/net48/IsrcServices.exe"), port.ToString()))
            {
                try
                {
                    // The server prints "Listening" only after its listener has started, so
                    // reading this line waits until it can take requests.
                    Assert.StartsWith("Listening", server.StandardOutput.ReadLine());
                    // The server logs one line per request on standard output; this background
                    // thread collects those lines under a lock and does not keep the test process
                    // alive.
                    new Thread(() =>
                    {
                        string line;
                        while ((line = server.StandardOutput.ReadLine()) != null)
                        {
                            lock (requests) { requests.Add(line); }
                        }
                    }) { IsBackground = true }.Start();
                    // The variables are set only once the server is up, and they are restored in
                    // finally so later tests see their previous values.
                    Environment.SetEnvironmentVariable("DEEZER_API_URL", url);
                    Environment.SetEnvironmentVariable("MUSICBRAINZ_API_URL", url);

                    string dir = TestFiles.TempDir();
                    Assert.Equal("FRX202600003", Lookup(dir, "deezer", 182, "Marie Laval", "Le Quai", true));
                    // The lower-case title still matches, because the server compares titles and
                    // artists ignoring case.
                    Assert.Equal("FRX202600004", Lookup(dir, "musicbrainz", 239, "Marie Laval", "le quai", true));
                    Assert.Equal("FRX202600001", Lookup(dir, "version", 214, "Les Rivieres", "Nuit Claire", true));
                    Assert.Null(Lookup(dir, "absent", 200, "Nobody", "Nothing", true));
                    // The reader thread may still be taking the last request lines.
                    Thread.Sleep(300);
                    int before;
                    lock (requests)
                    {
                        // At least one recording search shows that the MusicBrainz path was
                        // actually taken.
                        Assert.Contains(requests, r => r.StartsWith("GET /ws/2/recording/", StringComparison.Ordinal));
                        before = requests.Count;
                    }
                    // With LookupISRC false, the request count must stay at its earlier value,
                    // showing that no HTTP call went out.
                    Assert.Null(Lookup(dir, "off", 182, "Marie Laval", "Le Quai", false));
                    Thread.Sleep(300);
                    lock (requests) { Assert.Equal(before, requests.Count); }
                }
                finally
                {
                    Environment.SetEnvironmentVariable("DEEZER_API_URL", oldDeezer);
                    Environment.SetEnvironmentVariable("MUSICBRAINZ_API_URL", oldMb);
                    // The server loops forever, so it has to be killed.
                    server.Kill();
                }
            }
        }

        /// <summary>
        /// Each call uses its own file name, so XML files do not overwrite one another; the
        /// processor is disposed before the XML is read, and the result is null when the XML has no
        /// ISRC element.
        /// </summary>
        private static string Lookup(string dir, string name, int seconds, string artist, string title, bool online)
        {
            string wav = TestFiles.WriteWav(dir, name + ".wav", seconds, TestFiles.Info("INAM", title, "IART", artist));
            using (FileProcessor p = new FileProcessor(new AppConfig { LookupISRC = online }, (m, l) => { }))
            {
                p.Process(wav, true);
            }
            return (string)XDocument.Load(Path.ChangeExtension(wav, ".xml")).Root.Element("ISRC");
        }
    }
}
