using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace ZettaXmlDatWatcher
{
    /// <summary>
    /// Processes one audio file: reads its embedded tags, completes from an existing
    /// XML-DAT or a companion XML, resolves the ISRC (online if needed) and writes
    /// the XMLDAT file expected by the playout system.
    /// </summary>
    internal class FileProcessor : IDisposable
    {
        /// <summary>
        /// Compared case-insensitively against Path.GetExtension, so each entry keeps its leading
        /// dot.
        /// </summary>
        public static readonly string[] AudioExtensions = {
            ".wav", ".mp3", ".flac", ".m4a", ".aac", ".aif", ".aiff", ".ogg", ".wma", ".mp2"
        };

        // A name part reduced to a track number / side ("Track 1", "02", "A1", "(03)")
        private static readonly Regex TrackOnlyPart = new Regex(
            @"^(?:\(?\d{1,3}\)?\.?|\d{1,2}[-.]\d{1,3}|[A-Da-d]\d{1,2}|(?:track|piste|titre|cd)\s*\d{1,3})$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Leading track number stuck to the title: "02. Artist", "05) Title", "(01) Title"
        private static readonly Regex LeadingTrackNumber = new Regex(
            @"^(?:0\d{1,2}[\s.)\]]+|\d{1,3}\s*[.)]\s+|[\(\[]\d{1,3}[\)\]]\s*)(?=\S)",
            RegexOptions.Compiled);

        public AppConfig Config;
        private readonly Action<string, LogLevel> _log;
        private readonly IsrcLookup _lookup;

        /// <summary>
        /// The lookup's log callback always reports at Info level, whatever the message says.
        /// </summary>
        public FileProcessor(AppConfig config, Action<string, LogLevel> log)
        {
            Config = config;
            _log = log;
            _lookup = new IsrcLookup(s => _log(s, LogLevel.Info));
        }

        public void Dispose()
        {
            _lookup.Dispose();
        }

        // ------------------------------------------------------------ helpers

        public static bool IsAudioFile(string path)
        {
            string ext = Path.GetExtension(path);
            return AudioExtensions.Any(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Any load or parse failure counts as "not an XMLDAT", so a malformed XML is handled as a
        /// companion source and then overwritten.
        /// </summary>
        public static bool IsAlreadyXmlDat(string xmlPath)
        {
            try
            {
                XDocument doc = XDocument.Load(xmlPath);
                return doc.Root != null &&
                       string.Equals(doc.Root.Name.LocalName, "XMLDAT", StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        // ------------------------------------------------------------ processing

        public void Process(string audioPath, bool manual)
        {
            string audioFile = Path.GetFileName(audioPath);
            _log((manual ? "Fichier depose : " : "Nouveau fichier detecte : ") + audioFile, LogLevel.Info);

            if (!File.Exists(audioPath))
            {
                throw new FileNotFoundException("Fichier introuvable.", audioPath);
            }

            // Must run before the existence checks and tag reading below, otherwise a file still
            // being copied may be read half-written.
            WaitForFileReady(audioPath, manual);

            // XML file sharing the same name as the audio file, in the same folder
            string xmlPath = Path.ChangeExtension(audioPath, ".xml");
            bool hasXml = File.Exists(xmlPath);

            // 1. A real XMLDAT with the same name already exists -> complete it, don't replace it
            if (hasXml && IsAlreadyXmlDat(xmlPath))
            {
                // On watcher events an existing XMLDAT is left untouched, so files the watcher
                // writes itself don't trigger completion.
                if (manual) CompleteExistingXmlDat(audioPath, xmlPath); // only on manual drop
                return;
            }

            MediaMetadata tags = ReadTags(audioPath);
            MediaMetadata meta = new MediaMetadata();

            if (hasXml)
            {
                _log("XML compagnon source trouve : " + Path.GetFileName(xmlPath), LogLevel.Info);
                // Companion values come first; the embedded tags only fill the fields FillFrom
                // leaves empty, except the ISRC just below.
                meta = ParseSourceXml(xmlPath);
            }

            // ISRC embedded in the file always wins
            if (!string.IsNullOrEmpty(tags.ISRC))
            {
                meta.ISRC = tags.ISRC;
            }
            meta.FillFrom(tags);

            // Still missing artist/title -> guess from the file name
            if (string.IsNullOrEmpty(meta.Artist) || string.IsNullOrEmpty(meta.Title))
            {
                _log("Artiste/titre incomplets, extraction depuis le nom de fichier...", LogLevel.Info);
                // Runs only when artist or title is still empty, and FillFrom fills only the gaps,
                // so a known artist stays as it is.
                meta.FillFrom(ParseFilename(audioPath));
            }

            _log("Artiste : " + Display(meta.Artist) + "  |  Titre : " + Display(meta.Title), LogLevel.Info);

            // No ISRC -> search online (Deezer then MusicBrainz)
            if (!string.IsNullOrEmpty(meta.ISRC))
            {
                _log("ISRC deja connu (" + meta.ISRC + "), pas de recherche en ligne.", LogLevel.Success);
            }
            else
            {
                // A failed lookup stores "" rather than null, and AppendIfNotEmpty then leaves the
                // ISRC element out.
                meta.ISRC = LookupOnline(meta.Artist, meta.Title, tags.DurationSeconds) ?? "";
            }

            // Replaces the companion XML of the same name, since xmlPath is that file.
            GenerateXmlDat(meta, xmlPath);
            _log("XMLDAT genere : " + xmlPath, LogLevel.Success);
        }

        /// <summary>An XMLDAT already exists with the same name: only add the ISRC if it's missing.</summary>
        private void CompleteExistingXmlDat(string audioPath, string xmlPath)
        {
            XDocument doc = XDocument.Load(xmlPath);
            XElement root = doc.Root;
            // A present but invalid ISRC normalizes to null, so it is handled like a missing one
            // and may be replaced.
            string existingIsrc = Isrc.Normalize(GetValue(root, "ISRC"));

            if (existingIsrc != null)
            {
                _log("XMLDAT deja present avec ISRC (" + existingIsrc + ") : rien a faire.", LogLevel.Info);
                return;
            }

            _log("XMLDAT deja present sans ISRC : tentative de completion...", LogLevel.Info);
            MediaMetadata tags = ReadTags(audioPath);
            string isrc = tags.ISRC;
            if (string.IsNullOrEmpty(isrc))
            {
                isrc = LookupOnline(GetValue(root, "Artist"), GetValue(root, "Title"), tags.DurationSeconds);
            }
            if (string.IsNullOrEmpty(isrc))
            {
                return; // nothing more to do, we never modify an existing XMLDAT except to add the ISRC
            }

            // Edited as text instead of through XDocument so the rest of the file keeps its exact
            // layout, order and encoding: the one its declaration names, else UTF-8 without BOM.
            Encoding encoding = new UTF8Encoding(false);
            if (doc.Declaration != null && !string.IsNullOrEmpty(doc.Declaration.Encoding) &&
                Encoding.GetEncoding(doc.Declaration.Encoding).CodePage != encoding.CodePage)
            {
                encoding = Encoding.GetEncoding(doc.Declaration.Encoding);
            }
            string raw = File.ReadAllText(xmlPath, encoding);
            string newTag = "<ISRC>" + isrc + "</ISRC>";
            Regex selfClosingOrEmpty = new Regex(@"<ISRC\s*/>|<ISRC\s*>\s*</ISRC\s*>");
            if (selfClosingOrEmpty.IsMatch(raw))
            {
                // Only the first empty ISRC element is filled, and later ones are left alone.
                raw = selfClosingOrEmpty.Replace(raw, newTag, 1);
            }
            else
            {
                // The last closing tag is used, so the new element goes inside the root even if
                // that text also appears earlier.
                int pos = raw.LastIndexOf("</XMLDAT>", StringComparison.Ordinal);
                if (pos < 0)
                {
                    return; // file not understood, don't touch it
                }
                raw = raw.Substring(0, pos) + " " + newTag + Environment.NewLine + raw.Substring(pos);
            }

            File.WriteAllText(xmlPath, raw, encoding);
            _log("ISRC ajoute au XMLDAT existant : " + xmlPath, LogLevel.Success);
        }

        private MediaMetadata ReadTags(string audioPath)
        {
            try
            {
                _log("Lecture des tags embarques...", LogLevel.Info);
                MediaMetadata tags = AudioTagReader.Read(audioPath, s => _log(s, LogLevel.Info));
                if (!string.IsNullOrEmpty(tags.ISRC))
                {
                    _log("ISRC trouve dans le fichier : " + tags.ISRC, LogLevel.Success);
                }
                return tags;
            }
            catch (Exception ex)
            {
                _log("Lecture des tags impossible : " + ex.Message, LogLevel.Warning);
                // An unreadable file gives an empty record, so processing goes on with the
                // companion XML and the file name.
                return new MediaMetadata();
            }
        }

        private string LookupOnline(string artist, string title, double durationSeconds)
        {
            if (!Config.LookupISRC)
            {
                _log("Recherche ISRC en ligne desactivee.", LogLevel.Info);
                return null;
            }
            if (string.IsNullOrEmpty(artist) || string.IsNullOrEmpty(title))
            {
                _log("Artiste ou titre inconnu : recherche ISRC impossible.", LogLevel.Warning);
                return null;
            }

            IsrcLookup.Result result = _lookup.Find(artist, title, durationSeconds);
            if (result == null)
            {
                _log("ISRC non trouve en ligne (Deezer, MusicBrainz).", LogLevel.Warning);
                return null;
            }

            _log(result.Source + " : correspondance \"" + result.Description + "\"" +
                 (result.DeltaSeconds.HasValue ? "  (ecart de duree " + result.DeltaSeconds.Value.ToString("0.#") + " s)" : ""), LogLevel.Info);
            _log("ISRC trouve sur " + result.Source + " : " + result.Isrc, LogLevel.Success);

            // A match without a known duration delta raises no warning, because IsClose would be
            // false there too.
            if (result.DeltaSeconds.HasValue && !result.IsClose)
            {
                _log("Attention : la duree differe de celle du fichier, il peut s'agir d'une autre version (edit, remix...). ISRC a verifier.", LogLevel.Warning);
            }
            return result.Isrc;
        }

        private static MediaMetadata ParseSourceXml(string xmlPath)
        {
            // Element names are matched case-insensitively by GetValue, so "Title" and "title"
            // both count.
            XElement root;
            try
            {
                root = XDocument.Load(xmlPath).Root;
            }
            catch (System.Xml.XmlException)
            {
                // A malformed companion gives nothing and is then overwritten like any other.
                return new MediaMetadata();
            }
            if (root == null)
            {
                return new MediaMetadata();
            }

            return new MediaMetadata
            {
                Artist    = GetValue(root, "performer"),
                Title     = GetValue(root, "title"),
                Album     = GetValue(root, "album"),
                Publisher = GetValue(root, "publisher"),
                Label     = GetValue(root, "label"),
                Composer  = GetValue(root, "composer"),
                Comments  = GetValue(root, "comment"),
                ISRC      = Isrc.Normalize(GetValue(root, "isrc")) ?? ""
            };
        }

        private static string GetValue(XElement parent, string elementName)
        {
            if (parent == null)
            {
                return "";
            }
            // Only direct children are searched, and the first match wins when names repeat.
            XElement child = parent.Elements().FirstOrDefault(
                e => e.Name.LocalName.Equals(elementName, StringComparison.OrdinalIgnoreCase));
            return child == null ? "" : (child.Value ?? "").Trim();
        }

        /// <summary>
        /// Extracts artist / title from a file name. Example: "Artist - Title" or "1. Artist - Title".
        /// </summary>
        public static MediaMetadata ParseFilename(string audioPath)
        {
            string name = Path.GetFileNameWithoutExtension(audioPath) ?? "";
            // En and em dashes become plain hyphens so that "Artist – Title" splits like "Artist -
            // Title".
            string s = name.Replace('–', '-').Replace('—', '-');

            // "Artist_Title" with an underscore separator and no spaces: use the underscore as a space
            bool underscore = s.IndexOf(' ') < 0 && s.IndexOf('_') >= 0;
            if (underscore)
            {
                s = s.Replace('_', ' ');
            }

            s = Regex.Replace(s, @"\s+", " ").Trim();

            // Split on the spaced hyphen first: this way a hyphenated artist ("Jean-Louis") survives
            List<string> parts = Regex.Split(s, @"\s+-\s+")
                                      .Select(p => p.Trim())
                                      .Where(p => p.Length > 0)
                                      .ToList();
            // Only for underscore names with exactly one hyphen: "Jean-Louis_Song" becomes
            // "Jean-Louis Song", which is not split, while "Artist-Title" is.
            if (parts.Count == 1 && underscore &&
                s.Count(c => c == '-') == 1)
            {
                // "Artist-Title": there is no spaced hyphen, so split on the hyphen itself
                parts = s.Split('-').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            }

            // A leading track number ("02. Artist - Title") is not part of the artist name
            if (parts.Count > 0)
            {
                string head = LeadingTrackNumber.Replace(parts[0], "").Trim();
                // If stripping leaves nothing, for example a name that is just "02. ", the
                // original part is kept.
                if (head.Length > 0)
                {
                    parts[0] = head;
                }
            }

            // Drop the trailing parts that only carry a track number / side
            for (int i = parts.Count - 1; i >= 0 && parts.Count > 1; i--)
            {
                // With 3+ parts any track-like part goes, e.g. "Artist - Title - 03" gives Artist
                // / Title; with 2, only a non-bare first one like "A1".
                if (TrackOnlyPart.IsMatch(parts[i]) &&
                    (parts.Count >= 3 ||
                     (!IsBareNumber(parts[i]) && i == 0))) // a bare number in first place may be the artist
                {
                    parts.RemoveAt(i);
                }
            }

            MediaMetadata result = new MediaMetadata();
            if (parts.Count >= 2)
            {
                result.Artist = parts[0];
                // Extra parts stay in the title, so "A - B - C" gives artist "A" and title "B -
                // C".
                result.Title  = string.Join(" - ", parts.Skip(1));
            }
            else
            {
                // If every part was empty, the raw file name is used as the title.
                result.Title = parts.Count == 1 ? parts[0] : name;
            }
            return result;
        }

        private static bool IsBareNumber(string s)
        {
            // Excludes a leading zero, so "02" is not bare and can be dropped while "50" may stay
            // as an artist.
            return Regex.IsMatch(s, @"^[1-9]\d*$");
        }

        // ------------------------------------------------------------ internals

        private void WaitForFileReady(string filePath, bool manual)
        {
            if (!manual)
            {
                // Watcher events fire when a copy starts, so this wait comes before the lock test.
                Thread.Sleep(Config.StabilizationDelayMs); // let the copy/creation finish
            }

            int attempts = manual ? 3 : 10;
            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    // Watched files need exclusive access, which fails while the writer still
                    // holds them; dropped files only need to be readable.
                    using (File.Open(filePath, FileMode.Open, FileAccess.Read,
                                     manual ? FileShare.ReadWrite : FileShare.None))
                    {
                        break;
                    }
                }
                catch (IOException)
                {
                    // After the last failed try the IOException propagates to the caller.
                    if (i == attempts - 1) throw;
                    Thread.Sleep(1000);
                }
            }
        }

        private static void GenerateXmlDat(MediaMetadata m, string outputPath)
        {
            StringBuilder sb = new StringBuilder();
            // The header declares UTF-8 and the file is written in UTF-8 without BOM below, which
            // must stay consistent.
            sb.AppendLine("<?xml version='1.0' encoding='UTF-8'?>");
            sb.AppendLine("<XMLDAT>");
            // Title and Artist are always written, even when empty.
            sb.AppendLine(" <Title>" + Encode(m.Title) + "</Title>");
            sb.AppendLine(" <Artist>" + Encode(m.Artist) + "</Artist>");
            AppendIfNotEmpty(sb, "Album", m.Album);
            AppendIfNotEmpty(sb, "Publisher", m.Publisher);
            AppendIfNotEmpty(sb, "Label", m.Label);
            AppendIfNotEmpty(sb, "Composer", m.Composer);
            AppendIfNotEmpty(sb, "Comments", m.Comments);
            AppendIfNotEmpty(sb, "ISRC", m.ISRC);
            sb.Append("</XMLDAT>");

            File.WriteAllText(outputPath, sb.ToString(), new UTF8Encoding(false)); // UTF-8 without BOM
        }

        private static void AppendIfNotEmpty(StringBuilder sb, string tag, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                sb.AppendLine(" <" + tag + ">" + Encode(value) + "</" + tag + ">");
            }
        }

        private static string Encode(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            // Produces &amp;, &lt;, &gt;, &quot;, &#39; as expected
            return System.Web.HttpUtility.HtmlEncode(value);
        }

        private static string Display(string v)
        {
            return string.IsNullOrEmpty(v) ? "(inconnu)" : v;
        }
    }
}
