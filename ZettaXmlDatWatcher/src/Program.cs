/*
 * Starts either the window or a headless batch run. With --process anywhere in the arguments, it
 * loads the configuration, applies the command-line overrides, and treats every argument not
 * starting with "--" as a file. Each file goes through one shared FileProcessor as a manual drop,
 * and the exit code reports whether any file failed. Otherwise the main form opens with the raw
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace ZettaXmlDatWatcher
{
    internal static class Program
    {
        public const string AppTitle = "ZettaXmlDatWatcher v2";

        [STAThread]
        private static int Main(string[] args)
        {
            // Adds TLS 1.2 to the allowed protocols without removing the others, for the HTTPS
            // lookups.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            bool headless = args.Any(a => a.Equals("--process", StringComparison.OrdinalIgnoreCase));
            if (headless)
            {
                return RunHeadless(args);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(args));
            return 0;
        }

        /// <summary>
        /// Headless mode: ZettaXmlDatWatcher.exe --process [--log=path] [--LookupISRC=false] "file.wav" ...
        /// </summary>
        private static int RunHeadless(string[] args)
        {
            AppConfig cfg = AppConfig.Load();
            cfg.ApplyCliArgs(args);

            string logPath = null;
            List<string> files = new List<string>();
            foreach (string a in args)
            {
                if (a.StartsWith("--log=", StringComparison.OrdinalIgnoreCase))
                {
                    // Skips the six characters of "--log=" and trims surrounding quotes from the
                    // path.
                    logPath = a.Substring(6).Trim('"');
                }
                else if (!a.StartsWith("--", StringComparison.Ordinal))
                {
                    files.Add(a);
                }
            }

            Action<string, LogLevel> log = (msg, level) =>
            {
                // Without --log, messages are dropped, and a failed write to the log is ignored so
                // processing goes on.
                if (logPath == null) return;
                string line = DateTime.Now.ToString("HH:mm:ss") + "  " + level.ToString().ToUpperInvariant().PadRight(8) + msg;
                try { File.AppendAllText(logPath, line + Environment.NewLine, new UTF8Encoding(false)); } catch { }
            };

            int errors = 0;
            using (FileProcessor proc = new FileProcessor(cfg, log))
            {
                foreach (string f in files)
                {
                    try
                    {
                        // manual = true allows an existing XMLDAT to be completed and uses the
                        // shorter readiness wait.
                        proc.Process(Path.GetFullPath(f), true);
                    }
                    catch (Exception ex)
                    {
                        errors++;
                        log("Erreur traitement '" + f + "': " + ex.Message, LogLevel.Error);
                    }
                }
            }
            // Exit code 1 when at least one file threw, 0 otherwise.
            return errors == 0 ? 0 : 1;
        }
    }
}
