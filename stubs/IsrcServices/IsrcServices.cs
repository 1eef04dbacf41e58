// Stand-in for the Deezer and MusicBrainz web APIs, which cannot be reached from the build
// machines. It answers only the three calls IsrcLookup makes, by filtering catalogue.tsv:
//   GET /search?limit=N&q=Q                        (Deezer search)
//   GET /track/ID                                  (Deezer track)
//   GET /ws/2/recording/?fmt=json&limit=N&query=Q  (MusicBrainz recording search)
// Usage: mono IsrcServices.exe PORT, then DEEZER_API_URL and MUSICBRAINZ_API_URL set to
// http://127.0.0.1:PORT. Each request is written to standard output.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;

namespace IsrcServices
{
    internal static class Program
    {
        private class Track
        {
            public long Id;
            public string Artist;
            public string Title;
            public int Duration;
            public string Isrc;
            public string Service;
        }

        private static readonly Regex DeezerFields = new Regex("^artist:\"(.*)\" track:\"(.*)\"$");
        private static readonly Regex RecordingQuery = new Regex("^recording:\"(.*)\" AND artist:\"(.*)\"$");

        private static int Main(string[] args)
        {
            int port = int.Parse(args[0], CultureInfo.InvariantCulture);
            List<Track> catalogue = LoadCatalogue(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalogue.tsv"));

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + port + "/ (" + catalogue.Count + " tracks)");

            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.RawUrl);
                int status = 200;
                object body = Answer(ctx.Request, catalogue, ref status);
                byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        private static List<Track> LoadCatalogue(string path)
        {
            List<Track> tracks = new List<Track>();
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                string[] f = line.Split('\t');
                tracks.Add(new Track
                {
                    Id = long.Parse(f[0], CultureInfo.InvariantCulture),
                    Artist = f[1],
                    Title = f[2],
                    Duration = int.Parse(f[3], CultureInfo.InvariantCulture),
                    Isrc = f[4],
                    Service = f[5].Trim().ToLowerInvariant()
                });
            }
            return tracks;
        }

        private static object Answer(HttpListenerRequest request, List<Track> catalogue, ref int status)
        {
            string path = request.Url.AbsolutePath;
            NameValueCollection query = HttpUtility.ParseQueryString(request.Url.Query, Encoding.UTF8);
            int limit;
            if (!int.TryParse(query["limit"], NumberStyles.Integer, CultureInfo.InvariantCulture, out limit))
            {
                limit = 25;
            }

            if (path == "/search")
            {
                IEnumerable<Track> rows = catalogue.Where(t => Holds(t, "deezer"));
                string q = query["q"] ?? "";
                Match m = DeezerFields.Match(q);
                if (m.Success)
                {
                    // Matching here is plain case-insensitive equality of the whole artist and
                    // title; the real Deezer search matches these fields loosely and can also
                    // return partial matches, which this server never does.
                    rows = rows.Where(t => Same(t.Artist, m.Groups[1].Value) && Same(t.Title, m.Groups[2].Value));
                }
                else
                {
                    // Free text: every word must stand in the artist or the title.
                    string[] words = q.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    rows = rows.Where(t => words.Length > 0 && words.All(w =>
                        (t.Artist + " " + t.Title).IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0));
                }
                return new Dictionary<string, object>
                {
                    { "data", rows.Take(limit).Select(t => new Dictionary<string, object>
                        {
                            { "id", t.Id },
                            { "title", t.Title },
                            { "duration", t.Duration },
                            { "artist", new Dictionary<string, object> { { "name", t.Artist } } }
                        }).ToArray() }
                };
            }

            if (path.StartsWith("/track/", StringComparison.Ordinal))
            {
                Track track = catalogue.FirstOrDefault(t => Holds(t, "deezer") &&
                    t.Id.ToString(CultureInfo.InvariantCulture) == path.Substring("/track/".Length));
                if (track == null)
                {
                    // An unknown id gives HTTP 404 and a plain string error here, whereas the real
                    // Deezer API answers with status 200 and an "error" object holding a type, a
                    // message and a code.
                    status = 404;
                    return new Dictionary<string, object> { { "error", "no such track" } };
                }
                return new Dictionary<string, object> { { "id", track.Id }, { "title", track.Title }, { "isrc", track.Isrc } };
            }

            if (path == "/ws/2/recording/" || path == "/ws/2/recording")
            {
                Match m = RecordingQuery.Match(query["query"] ?? "");
                return new Dictionary<string, object>
                {
                    { "recordings", catalogue
                        .Where(t => m.Success && Holds(t, "musicbrainz") &&
                                    Same(t.Title, m.Groups[1].Value) && Same(t.Artist, m.Groups[2].Value))
                        .Take(limit)
                        .Select(t => new Dictionary<string, object>
                        {
                            { "title", t.Title },
                            { "length", t.Duration * 1000 },
                            { "artist-credit", new object[]
                                {
                                    new Dictionary<string, object>
                                    {
                                        { "name", t.Artist },
                                        { "artist", new Dictionary<string, object> { { "name", t.Artist } } }
                                    }
                                } },
                            { "isrcs", new object[] { t.Isrc } }
                        }).ToArray() }
                };
            }

            status = 404;
            return new Dictionary<string, object> { { "error", "unknown call" } };
        }

        private static bool Holds(Track t, string service)
        {
            return t.Service == service || t.Service == "both";
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
