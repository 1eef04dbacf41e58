using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace ZettaXmlDatWatcher.Tests
{
    /// <summary>The two windows, in-process, under the display that test.sh provides.</summary>
    public class FormTests
    {
        /// <summary>Pumps the message loop until the condition holds or the wait runs out.</summary>
        private static bool PumpUntil(Func<bool> condition, int seconds)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return condition();
        }

        [Fact]
        public void MainFormScansAtStartAndOnScanButton()
        {
            string dir = TestFiles.TempDir();
            TestFiles.WriteWav(dir, "song.wav", 2, TestFiles.Info("INAM", "Maree Basse", "IART", "Orchestre du Port"));
            string xml = Path.Combine(dir, "song.xml");

            // Disposed rather than closed: a close hides to the tray and shows a balloon, whose
            // NotifyIcon then crashes Mono's runner at exit.
            MainForm form = new MainForm(new[] { "--WatchFolder=" + dir, "--WatchEnabled=true", "--StabilizationDelayMs=0", "--LookupISRC=false" });
            try
            {
                form.Show();
                // Checked as a whole XMLDAT, so a file still being written does not count.
                Assert.True(PumpUntil(() => FileProcessor.IsAlreadyXmlDat(xml), 20), "start scan");
                File.Delete(xml);

                form.Controls.OfType<ToolStrip>().SelectMany(t => t.Items.Cast<ToolStripItem>())
                    .Single(i => i.Text == "Scanner le dossier surveille").PerformClick();
                // Shorter than the 30 s periodic scan, so only the button can bring the file back.
                Assert.True(PumpUntil(() => FileProcessor.IsAlreadyXmlDat(xml), 15), "scan button");
                Assert.Equal("Maree Basse", (string)XDocument.Load(xml).Root.Element("Title"));
            }
            finally
            {
                form.Dispose();
            }
        }

        [Fact]
        public void SettingsFormSavesEditedValues()
        {
            string dir = TestFiles.TempDir();
            using (SettingsForm form = new SettingsForm(new AppConfig { WatchEnabled = true, WatchFolder = "" }))
            {
                form.Show();
                TableLayoutPanel grid = (TableLayoutPanel)form.Controls[0];
                grid.GetControlFromPosition(1, 1).Text = dir;
                ((NumericUpDown)grid.GetControlFromPosition(1, 2)).Value = 500;
                ((CheckBox)grid.GetControlFromPosition(0, 3)).Checked = false;
                grid.GetControlFromPosition(0, 5).Controls.OfType<Button>().Single(b => b.Text == "Enregistrer").PerformClick();

                Assert.Equal(DialogResult.OK, form.DialogResult);
                Assert.Equal(dir, form.Result.WatchFolder);
                Assert.True(form.Result.WatchEnabled);
                Assert.Equal(500, form.Result.StabilizationDelayMs);
                Assert.False(form.Result.LookupISRC);
            }
        }
    }
}
