/*
 * Finds an ISRC for a recording by querying Deezer's search, then MusicBrainz's recording search,
 * over blocking HTTP calls whose JSON is parsed into dictionaries and arrays. Each source builds
 * its queries from a simplified title and the main artist, then passes the results to PickBest.
 * PickBest keeps only items whose normalized base title matches and whose artists share a key with
 * the wanted artist, and ranks them by search position, exact title and duration gap. Find tries
 * Deezer first and asks MusicBrainz only when Deezer gives nothing, or gives a match whose
 * duration is not within CloseSeconds. MusicBrainz calls are spaced out under a lock shared by the
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZettaXmlDatWatcher
{
    /// <summary>
    /// Looks up the ISRC of a recording from artist / title / duration.
    /// Sources: Deezer (best coverage) then MusicBrainz. No API key required.
    /// </summary>
    internal class IsrcLookup : IDisposable
    {
        /// <summary>
        /// Outcome of a lookup. DeltaSeconds is the absolute gap between the matched duration and
        /// the file's duration, left null when either is unknown, so IsClose is then false.
        /// </summary>
        public class Result
        {
            public string Isrc;
            public string Source;
            public string Description;
            public double? DeltaSeconds;
            public bool IsClose => DeltaSeconds.HasValue && DeltaSeconds.Value <= CloseSeconds;
        }

        /// <summary>
        /// Largest duration gap, in seconds, still accepted as the same recording; used by
        /// Result.IsClose, by Deezer's early stop and by Find's choice between sources.
        /// </summary>
        public const double CloseSeconds = 4.0;

        /// <summary>
        /// One scored search item: the raw JSON object, its title, its first non-blank artist name,
        /// its duration gap, and whether its full normalized title (brackets included) equals the
        /// wanted one.
        /// </summary>
        private class Candidate
        {
            public Dictionary<string, object> Item;
            public string Title;
            public string Artist;
            public double? Delta;
            public bool ExactTitle;
        }

        /// <summary>
        /// Brackets matches one (), [] or {} group with no nested closing bracket inside; FeatTail
        /// matches from a feat/ft/featuring word to the end; ArtistSplit matches the words or
        /// punctuation that separate several artists, such as " x " or " / ".
        /// </summary>
        private static readonly Regex Brackets      = new Regex(@"[\(\[\{][^\)\]\}]*[\)\]\}]", RegexOptions.Compiled);
        private static readonly Regex FeatTail      = new Regex(@"\s+(?:feat\.?|ft\.?|featuring)\s+.*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex ArtistSplit   = new Regex(@"\s+(?:feat\.?|ft\.?|featuring|vs\.?|x|et|and)\s+|\s*[&,;/]\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly HttpClient _http;
        private readonly Action<string> _log;
        private readonly object _mbLock = new object();
        /// <summary>
        /// Start time of the last MusicBrainz request, read and written only under _mbLock.
        /// </summary>
        private DateTime _lastMbRequest = DateTime.MinValue;
        private readonly string _deezerUrl;
        private readonly string _musicBrainzUrl;

        public IsrcLookup(Action<string> log)
        {
            // A null logger becomes a no-op, so later calls need no null checks.
            _log = log ?? (s => { });
            // Base addresses of the two services; the variables point them at another server.
            _deezerUrl = Environment.GetEnvironmentVariable("DEEZER_API_URL") ?? "https://api.deezer.com";
            _musicBrainzUrl = Environment.GetEnvironmentVariable("MUSICBRAINZ_API_URL") ?? "https://musicbrainz.org";
            // Each request waits at most 12 seconds; a timeout surfaces as an exception that Find
            // catches and logs for that source.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("ZettaXmlDatWatcher/2.0 (contact@radio.example)");
        }

        public void Dispose()
        {
            _http.Dispose();
        }

        // ------------------------------------------------------------ public API

        public Result Find(string artist, string title, double durationSeconds)
        {
            // Without both names no query or match is possible, so nothing is returned.
            if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(title)) return null;
            // A duration under 10 s is treated as unknown: with 0, PickBest skips duration scoring
            // and a Deezer match is accepted without a closeness check.
            if (durationSeconds < 10) durationSeconds = 0; // bad / missing duration : stop using it

            _log("Recherche ISRC en ligne : " + artist + " - " + title +
                 (durationSeconds > 0 ? "  (duree " + FormatDuration(durationSeconds) + ")" : ""));

            Result bestDeezer = null;
            Result bestMb = null;

            try
            {
                bestDeezer = FindOnDeezer(artist, title, durationSeconds);
            }
            catch (Exception ex)
            {
                _log("Deezer indisponible : " + Root(ex).Message);
            }
            // Deezer's answer is final when it is close in duration, or when there is no duration
            // to judge it by; otherwise MusicBrainz gets a chance to find a closer match.
            if (bestDeezer != null && (bestDeezer.IsClose || durationSeconds <= 0))
            {
                return bestDeezer;
            }

            try
            {
                bestMb = FindOnMusicBrainz(artist, title, durationSeconds);
            }
            catch (Exception ex)
            {
                _log("MusicBrainz indisponible : " + Root(ex).Message);
            }

            // MusicBrainz replaces Deezer only when it is close. Example: Deezer 9 s off and
            // MusicBrainz 2 s off gives MusicBrainz; Deezer 9 s off and MusicBrainz 6 s off keeps
            // Deezer.
            if (bestDeezer == null) return bestMb;
            if (bestMb == null || !bestMb.IsClose) return bestDeezer;
            return bestMb;
        }

        // ------------------------------------------------------------ sources

        private Result FindOnDeezer(string artist, string title, double duration)
        {
            // The first query is a fielded phrase search; the second is a plain keyword search,
            // run only when the first gives no fitting item.
            string baseArtist = Unquote(MainArtist(artist));
            string baseTitle  = Unquote(BaseTitle(title));

            string[] queries = {
                "artist:\"" + baseArtist + "\" track:\"" + baseTitle + "\"",
                baseArtist + " " + baseTitle
            };

            Candidate best = null;
            foreach (string q in queries)
            {
                Dictionary<string, object> data = GetJson(
                    _deezerUrl + "/search?limit=40&q=" + Uri.EscapeDataString(q));
                object[] items = Arr(data, "data");

                Candidate c = PickBest(items, artist, title, duration,
                    item => Str(item, "title"),
                    item => new[] { Str(Obj(item, "artist"), "name") },
                    item => Num(item, "duration"));

                // A later query's candidate replaces the kept one only if its duration gap is
                // strictly smaller; a missing gap counts as the largest possible, so it never
                // displaces an earlier candidate.
                if (c != null && (best == null || c.Delta.GetValueOrDefault(double.MaxValue) < best.Delta.GetValueOrDefault(double.MaxValue)))
                {
                    best = c;
                }

                // Stops after the first query when no duration is known, or when the kept
                // candidate is within CloseSeconds.
                if (best != null && (duration <= 0 || (best.Delta.HasValue && best.Delta.Value <= CloseSeconds)))
                {
                    break;
                }
            }

            if (best == null) return null;

            // Search results rarely carry the ISRC: fetch the full track record
            string isrc = Isrc.Normalize(Str(best.Item, "isrc"));
            if (isrc == null)
            {
                string trackId = Str(best.Item, "id");
                // Without a track id the full record cannot be fetched, so this source gives
                // nothing.
                if (string.IsNullOrEmpty(trackId)) return null;
                Dictionary<string, object> full = GetJson(_deezerUrl + "/track/" + Uri.EscapeDataString(trackId));
                isrc = Isrc.Normalize(Str(full, "isrc"));
            }
            if (isrc == null) return null;

            return new Result
            {
                Isrc = isrc,
                Source = "Deezer",
                Description = best.Artist + " - " + best.Title,
                DeltaSeconds = best.Delta
            };
        }

        private Result FindOnMusicBrainz(string artist, string title, double duration)
        {
            string q = "recording:\"" + Unquote(BaseTitle(title)) + "\" AND artist:\"" + Unquote(MainArtist(artist)) + "\"";

            Dictionary<string, object> data;
            lock (_mbLock)
            {
                // Pauses so consecutive MusicBrainz requests start at least 1.1 s apart; holding
                // the lock through the sleep and the request serializes all callers of this
                // instance.
                int wait = 1100 - (int)(DateTime.UtcNow - _lastMbRequest).TotalMilliseconds;
                if (wait > 0) Thread.Sleep(wait); // be polite : 1 request/second
                try
                {
                    data = GetJson(_musicBrainzUrl + "/ws/2/recording/?fmt=json&limit=50&query=" + Uri.EscapeDataString(q));
                }
                finally
                {
                    // Set in finally, so a failed request also counts toward the spacing.
                    _lastMbRequest = DateTime.UtcNow;
                }
            }

            object[] recordings = Arr(data, "recordings");

            // Only recordings that list at least one ISRC are scored, so the chosen one has codes
            // to try.
            Candidate c = PickBest(recordings.Where(rec => Arr(rec as Dictionary<string, object>, "isrcs").Length > 0).ToArray(),
                artist, title, duration,
                item => Str(item, "title"),
                item =>
                {
                    // Each credit adds both its credited name and the artist's own name, so a
                    // match on either one passes the artist check.
                    List<string> names = new List<string>();
                    foreach (object o in Arr(item, "artist-credit"))
                    {
                        Dictionary<string, object> cr = o as Dictionary<string, object>;
                        names.Add(Str(cr, "name"));
                        names.Add(Str(Obj(cr, "artist"), "name"));
                    }
                    return names;
                },
                item => Num(item, "length") / 1000.0);

            if (c == null) return null;

            // Returns the first code that Isrc.Normalize accepts; if none is accepted, this source
            // gives nothing.
            foreach (object o in Arr(c.Item, "isrcs"))
            {
                string isrc = Isrc.Normalize(o as string);
                if (isrc != null)
                {
                    return new Result
                    {
                        Isrc = isrc,
                        Source = "MusicBrainz",
                        Description = c.Artist + " - " + c.Title,
                        DeltaSeconds = c.Delta
                    };
                }
            }
            return null;
        }

        // ------------------------------------------------------------ scoring

        private static Candidate PickBest(
            object[] items, string artist, string title, double duration,
            Func<Dictionary<string, object>, string> getTitle,
            Func<Dictionary<string, object>, IEnumerable<string>> getArtists,
            Func<Dictionary<string, object>, double> getDuration)
        {
            // An item must match the bracket-free and feat-free title exactly after normalization;
            // wantTitle only decides the exact-title bonus.
            string wantTitle = Norm(title);
            string wantBase = Norm(BaseTitle(title));
            HashSet<string> wantArtists = ArtistKeys(artist);
            if (wantBase.Length == 0 || wantArtists.Count == 0) return null;

            Candidate best = null;
            double bestScore = double.MaxValue;
            int rank = 0;

            foreach (object obj in items)
            {
                // rank counts every position, skipped items included, so it follows the source's
                // own ordering.
                rank++;
                Dictionary<string, object> item = obj as Dictionary<string, object>;
                if (item == null) continue;

                string t = getTitle(item) ?? "";
                if (Norm(BaseTitle(t)) != wantBase) continue;

                string[] names = (getArtists(item) ?? new string[0]).Where(n => !string.IsNullOrWhiteSpace(n)).ToArray();
                if (!names.Any(n => ArtistKeys(n).Overlaps(wantArtists))) continue;

                Candidate c = new Candidate
                {
                    Item = item,
                    Title = t,
                    Artist = names.FirstOrDefault() ?? "",
                    ExactTitle = Norm(t) == wantTitle
                };
                double d = getDuration(item);
                if (duration > 0 && d > 0) c.Delta = Math.Abs(d - duration);

                // Lower scores are better. Each search position adds 0.001 and a non-exact title
                // adds 1. With a known duration, each second of gap beyond 2 adds 10, capped at
                // 300, which is also the cost of a missing length. Example: rank 3, exact title, 5
                // s gap gives 0.003 + 0 + 30 = 30.003. Rank 1 with a non-exact title and a 1 s gap
                // gives 1.001, which wins.
                double score = rank * 0.001 + (c.ExactTitle ? 0 : 1);
                if (duration > 0)
                {
                    score += c.Delta.HasValue ? Math.Min(30, Math.Max(0, c.Delta.Value - 2)) * 10 : 300;
                }
                // Only a strictly lower score replaces the kept item, so on a tie the earlier item
                // stays.
                if (score < bestScore)
                {
                    bestScore = score;
                    best = c;
                }
            }
            return best;
        }

        // ------------------------------------------------------------ normalization

        private static string BaseTitle(string title)
        {
            // Example: "Song (Radio Edit) feat. X" becomes "Song". If stripping leaves nothing, as
            // with "(Intro)", the trimmed original is kept.
            string t = Brackets.Replace(title ?? "", " ");
            t = FeatTail.Replace(t, "");
            t = t.Trim();
            return t.Length > 0 ? t : (title ?? "").Trim();
        }

        private static string MainArtist(string artist)
        {
            string a = Brackets.Replace(artist ?? "", " ").Trim();
            // Example: "A feat. B" or "A & B" yields "A". If every part is blank, the trimmed
            // input is returned.
            string first = ArtistSplit.Split(a).Select(p => p.Trim()).FirstOrDefault(p => p.Length > 0);
            return first ?? (artist ?? "").Trim();
        }

        private static HashSet<string> ArtistKeys(string artist)
        {
            // Keys are the whole normalized name plus each separated part: "A & B" gives "aandb",
            // "a" and "b", so a result credited to "B" alone still overlaps.
            HashSet<string> set = new HashSet<string>();
            string a = Brackets.Replace(artist ?? "", " ").Trim();
            string nAll = Norm(a);
            if (nAll.Length > 0) set.Add(nAll);
            foreach (string p in ArtistSplit.Split(a))
            {
                string n = Norm(p);
                if (n.Length > 0) set.Add(n);
            }
            return set;
        }

        private static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder();
            // & becomes " and ", so "A & B" and "A and B" normalize alike. FormD splits accented
            // letters so their marks can be dropped, and every other non-letter, non-digit
            // character is removed: "Café, Vol. 2" gives "cafevol2".
            string clean = s.Replace("&", " and ").Normalize(NormalizationForm.FormD);
            for (int i = 0; i < clean.Length; i++)
            {
                char ch = clean[i];
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark &&
                    char.IsLetterOrDigit(ch))
                {
                    sb.Append(char.ToLowerInvariant(ch));
                }
            }
            return sb.ToString();
        }

        private static string Unquote(string s)
        {
            // Double quotes and backslashes become spaces, so the value cannot end or escape a
            // quoted query phrase.
            return (s ?? "").Replace("\"", " ").Replace("\\", " ").Trim();
        }

        public static string FormatDuration(double seconds)
        {
            // Rounds to whole seconds first: 125.6 gives "2:06". Minutes are not wrapped at 60, so
            // 3725 gives "62:05".
            TimeSpan ts = TimeSpan.FromSeconds(Math.Round(seconds));
            return ((int)ts.TotalMinutes) + ":" + ts.Seconds.ToString("00");
        }

        // ------------------------------------------------------------ HTTP / JSON

        private Dictionary<string, object> GetJson(string url)
        {
            using (HttpResponseMessage resp = _http.GetAsync(url).GetAwaiter().GetResult())
            {
                // A non-success status throws; Find catches it per source and logs the innermost
                // message.
                if (!resp.IsSuccessStatusCode) throw new Exception("HTTP " + (int)resp.StatusCode);
                string json = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // The serializer yields objects as Dictionary<string, object> and arrays as
                // object[], which the accessors below expect; a top level that is not an object
                // gives null.
                return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json)
                    as Dictionary<string, object>;
            }
        }

        private static Dictionary<string, object> Obj(Dictionary<string, object> parent, string key)
        {
            object o;
            // The accessors tolerate a null parent or a missing key: Obj gives null, Arr an empty
            // array, Str an empty string and Num 0, so the lookup chains in the source methods
            // need no checks.
            return parent != null && parent.TryGetValue(key, out o) ? o as Dictionary<string, object> : null;
        }

        private static object[] Arr(Dictionary<string, object> parent, string key)
        {
            object o;
            return parent != null && parent.TryGetValue(key, out o) && o is object[] ? (object[])o : new object[0];
        }

        private static string Str(Dictionary<string, object> parent, string key)
        {
            object o;
            return parent != null && parent.TryGetValue(key, out o) && o != null
                ? Convert.ToString(o, CultureInfo.InvariantCulture) : "";
        }

        private static double Num(Dictionary<string, object> parent, string key)
        {
            double v;
            // Parses the invariant text of the value, so a JSON number 213 and a string "213" both
            // give 213.
            return double.TryParse(Str(parent, key), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>
        /// Walks InnerException to the end, so the log shows the innermost cause.
        /// </summary>
        private static Exception Root(Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            return ex;
        }
    }
}
