/*
 * Holds the watcher's four settings with their defaults, reads them from appsettings.json next to
 * the executable, writes them back, and lets command-line flags override them. Load starts from a
 * fresh default object and copies in only values that parse and pass their range check; any read
 * or parse error is swallowed, so a broken file still gives a usable config. Save writes the same
 * four keys by hand, so Load can read the result. ApplyCliArgs overwrites whatever Load or the
 * defaults set, so calling it after Load lets the command line win.
 */
using System;
using System.IO;

namespace ZettaXmlDatWatcher
{
    /// <summary>Configuration (appsettings.json), persistée en UTF-8 sans BOM.</summary>
    internal class AppConfig
    {
        /// <summary>
        /// Load keeps this default unless the file gives a string that is not blank after trimming.
        /// </summary>
        public string WatchFolder = AppDomain.CurrentDomain.BaseDirectory;
        public bool WatchEnabled = true;
        /// <summary>
        /// Milliseconds; both Load and ApplyCliArgs reject negative values, so -5 leaves 2000 in
        /// place.
        /// </summary>
        public int StabilizationDelayMs = 2000;
        public bool LookupISRC = true;

        public static string ConfigPath
        {
            // Every Load and Save, and the tests, use this one file in the base directory.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json"); }
        }

        /// <summary>
        /// MemberwiseClone is shallow, but the fields are one immutable string and three value
        /// types, so editing the copy leaves this instance unchanged.
        /// </summary>
        public AppConfig Clone() { return (AppConfig)MemberwiseClone(); }

        public static AppConfig Load()
        {
            AppConfig c = new AppConfig();
            try
            {
                if (!File.Exists(ConfigPath))
                    return c;
                // DeserializeObject gives a Dictionary<string, object> for a JSON object; for an
                // array or a scalar the cast below yields null, and the defaults are returned.
                object raw = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .DeserializeObject(File.ReadAllText(ConfigPath));
                System.Collections.Generic.Dictionary<string, object> json =
                    raw as System.Collections.Generic.Dictionary<string, object>;
                if (json == null)
                    return c;

                // Re-keyed with OrdinalIgnoreCase so "watchfolder" or "WATCHFOLDER" in the file
                // still matches.
                System.Collections.Generic.Dictionary<string, object> norm =
                    new System.Collections.Generic.Dictionary<string, object>(
                        json, StringComparer.OrdinalIgnoreCase);
                object v;
                if (norm.TryGetValue("WatchFolder", out v) && v is string && ((string)v).Trim().Length > 0)
                    c.WatchFolder = ((string)v).Trim();
                bool b;
                // Parsing v.ToString() accepts both a JSON boolean (True becomes "True") and a
                // string "true"; "no" or null fails, and the default stays.
                if (norm.TryGetValue("WatchEnabled", out v) && v != null && bool.TryParse(v.ToString(), out b))
                    c.WatchEnabled = b;
                int i;
                // A JSON 1.5 comes back as a non-integer number whose text fails
                // NumberStyles.Integer, so 2000 stays; only whole numbers of 0 or more are taken.
                if (norm.TryGetValue("StabilizationDelayMs", out v) && v != null
                    && int.TryParse(v.ToString(), System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out i) && i >= 0)
                    c.StabilizationDelayMs = i;
                if (norm.TryGetValue("LookupISRC", out v) && v != null && bool.TryParse(v.ToString(), out b))
                    c.LookupISRC = b;
            }
            catch { }
            // Malformed JSON or an unreadable file throws into the empty catch, and c is returned
            // with the defaults plus any fields set before the failure.
            return c;
        }

        public void Save()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("{");
            // A null folder is written as "", which Load treats as blank and replaces with the
            // base directory.
            sb.AppendLine("  \"WatchFolder\": " + JsonString(WatchFolder ?? "") + ",");
            sb.AppendLine("  \"WatchEnabled\": " + (WatchEnabled ? "true" : "false") + ",");
            // Invariant culture keeps the number in a plain form that Load's invariant parse reads
            // back.
            sb.AppendLine("  \"StabilizationDelayMs\": " + StabilizationDelayMs
                .ToString(System.Globalization.CultureInfo.InvariantCulture) + ",");
            sb.AppendLine("  \"LookupISRC\": " + (LookupISRC ? "true" : "false"));
            sb.AppendLine("}");
            // UTF8Encoding(false) writes the text without a byte order mark.
            File.WriteAllText(ConfigPath, sb.ToString(), new System.Text.UTF8Encoding(false));
        }

        /// <summary>Paramètres au démarrage : --WatchFolder=... --WatchEnabled=...</summary>
        public void ApplyCliArgs(string[] args)
        {
            // Arguments with an unknown prefix, such as "--process", fall through every branch and
            // are ignored.
            foreach (string a in args)
            {
                // The prefix is matched ignoring case, so "--watchfolder=\"/other\"" gives /other
                // once the surrounding quotes are trimmed; a blank value is accepted here, unlike
                // in Load.
                if (a.StartsWith("--WatchFolder=", StringComparison.OrdinalIgnoreCase))
                    WatchFolder = a.Substring("--WatchFolder=".Length).Trim('"');
                else if (a.StartsWith("--WatchEnabled=", StringComparison.OrdinalIgnoreCase))
                {
                    bool b;
                    // bool.TryParse accepts only true or false in any letter case; "1" or "maybe"
                    // leaves the current value.
                    if (bool.TryParse(a.Substring("--WatchEnabled=".Length), out b))
                        WatchEnabled = b;
                }
                else if (a.StartsWith("--StabilizationDelayMs=", StringComparison.OrdinalIgnoreCase))
                {
                    int i;
                    // Negative numbers are refused, the same as in Load; a failed parse keeps the
                    // current value.
                    if (int.TryParse(a.Substring("--StabilizationDelayMs=".Length), out i) && i >= 0)
                        StabilizationDelayMs = i;
                }
                else if (a.StartsWith("--LookupISRC=", StringComparison.OrdinalIgnoreCase))
                {
                    bool b;
                    if (bool.TryParse(a.Substring("--LookupISRC=".Length), out b))
                        LookupISRC = b;
                }
            }
        }

        private static string JsonString(string s)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder("\"");
            foreach (char ch in s)
            {
                if (ch == '\\') sb.Append("\\\\");
                else if (ch == '"') sb.Append("\\\"");
                else if (ch < 0x20) sb.Append("\\u" + ((int)ch).ToString("x4"));
                else sb.Append(ch);
            }
            return sb.Append('"').ToString();
        }
    }
}
