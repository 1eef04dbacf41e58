/*
 * Checks that AppConfig round-trips through Save and Load, that command-line flags then override
 * the loaded values, and that unusable values from either the file or the flags leave the defaults
 * in place. Both tests write to the real appsettings.json in the base directory and delete it when
 * done.
 */
using System;
using System.IO;
using Xunit;

namespace ZettaXmlDatWatcher.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Writes the text as the config file, loads it, and deletes the file even if Load throws.
        /// </summary>
        private static AppConfig LoadFrom(string json)
        {
            File.WriteAllText(AppConfig.ConfigPath, json);
            try
            {
                return AppConfig.Load();
            }
            finally
            {
                File.Delete(AppConfig.ConfigPath);
            }
        }

        [Fact]
        public void SaveThenLoadGivesSameValuesAndCliOverrides()
        {
            // The folder contains a quote and a backslash, so the round trip exercises
            // JsonString's escaping.
            AppConfig saved = new AppConfig
            {
                WatchFolder = "/radio/\"in\"\\box",
                WatchEnabled = false,
                StabilizationDelayMs = 750,
                LookupISRC = false
            };
            AppConfig loaded;
            try
            {
                saved.Save();
                loaded = AppConfig.Load();
            }
            finally
            {
                File.Delete(AppConfig.ConfigPath);
            }
            Assert.Equal(saved.WatchFolder, loaded.WatchFolder);
            Assert.False(loaded.WatchEnabled);
            Assert.Equal(750, loaded.StabilizationDelayMs);
            Assert.False(loaded.LookupISRC);

            // "--process" is unknown and skipped; the lower-case "--watchfolder" still matches;
            // the quotes around /other are trimmed; "True" parses regardless of case.
            loaded.ApplyCliArgs(new[] { "--process", "--watchfolder=\"/other\"", "--WatchEnabled=true", "--StabilizationDelayMs=0", "--LookupISRC=True" });
            Assert.Equal("/other", loaded.WatchFolder);
            Assert.True(loaded.WatchEnabled);
            Assert.Equal(0, loaded.StabilizationDelayMs);
            Assert.True(loaded.LookupISRC);
        }

        [Fact]
        public void BadValuesKeepTheDefaults()
        {
            AppConfig cli = new AppConfig();
            // "maybe" and "1" are not true or false, and -5 is negative, so all three defaults
            // stay.
            cli.ApplyCliArgs(new[] { "--WatchEnabled=maybe", "--StabilizationDelayMs=-5", "--LookupISRC=1" });
            Assert.True(cli.WatchEnabled);
            Assert.Equal(2000, cli.StabilizationDelayMs);
            Assert.True(cli.LookupISRC);

            // Each value fails its check in Load: a blank folder, the string "no", the non-integer
            // 1.5 and null.
            AppConfig file = LoadFrom("{ \"WatchFolder\": \"  \", \"WatchEnabled\": \"no\", \"StabilizationDelayMs\": 1.5, \"LookupISRC\": null }");
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, file.WatchFolder);
            Assert.True(file.WatchEnabled);
            Assert.Equal(2000, file.StabilizationDelayMs);
            Assert.True(file.LookupISRC);

            // Text that is not JSON throws inside Load, where the exception is swallowed.
            Assert.Equal(2000, LoadFrom("not json").StabilizationDelayMs);
        }
    }
}
