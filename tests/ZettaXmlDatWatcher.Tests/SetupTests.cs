/*
 * Checks the installer assembly without running a real install. One test checks that its manifest
 * resources carry the program, its config and appsettings.json, and that the embedded exe is the
 * same size as the freshly built one. The other test points XDG_DATA_HOME at a temp folder and
 * fakes an install there, with files plus Run and Uninstall registry values under the current
 * user. It then calls Uninstall and checks through Setup's own properties that all of it is gone.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;
using ZettaXmlDatWatcherSetup;

namespace ZettaXmlDatWatcher.Tests
{
    public class SetupTests
    {
        /// <summary>
        /// Written directly by the test to mimic what an install leaves behind.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZettaXmlDatWatcher";

        [Fact]
        public void SetupEmbedsThePayloadThatInstallExtracts()
        {
            string[] names = typeof(Setup).Assembly.GetManifestResourceNames();
            Assert.Contains("payload.ZettaXmlDatWatcher.exe", names);
            Assert.Contains("payload.ZettaXmlDatWatcher.exe.config", names);
            Assert.Contains("payload.appsettings.json", names);
            using (Stream exe = typeof(Setup).Assembly.GetManifestResourceStream("payload.ZettaXmlDatWatcher.exe"))
            {
                // Only the lengths are compared, which is enough to catch a payload embedded from
                // an older build of different size.
                Assert.Equal(new FileInfo(TestFiles.AppExe).Length, exe.Length);
            }
        }

        [Fact]
        public void UninstallRemovesFolderAndRegistryEntries()
        {
            // The previous value, which may be null, is kept so the finally block can restore it
            // for later tests and child processes.
            string old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            string data = TestFiles.TempDir();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            try
            {
                // Never touch a real install folder.
                Assert.StartsWith(data, Setup.InstallDir);
                Directory.CreateDirectory(Setup.InstallDir);
                File.WriteAllText(Setup.InstalledExe, "app");
                File.WriteAllText(Path.Combine(Setup.InstallDir, "appsettings.json"), "{}");
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    run.SetValue(Setup.AppName, "\"" + Setup.InstalledExe + "\"");
                }
                using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    entry.SetValue("DisplayVersion", Setup.AppVersion);
                }
                // This must hold first, or the negative checks after Uninstall would pass without
                // proving anything.
                Assert.True(Setup.IsInstalled);

                Setup.Uninstall();

                Assert.False(Directory.Exists(Setup.InstallDir));
                // The Run value and the Uninstall entry are checked only through Setup's
                // properties, not by reading the registry here.
                Assert.False(Setup.StartsWithWindows);
                Assert.Null(Setup.InstalledVersion);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
            }
        }
    }
}
