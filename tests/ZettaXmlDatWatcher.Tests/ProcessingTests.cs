/*
 * Exercises the offline path: AudioTagReader on WAV INFO, bext and cart chunks, on ID3v2.3 and
 * v2.4 frames and on FLAC Vorbis comments; FileProcessor merging a companion XML, falling back to
 * the file name and updating an existing XMLDAT; the ParseFilename splitting rules; and both Isrc
 * matchers. The audio files are built byte by byte by the TestFiles helpers in a fresh temporary
 * folder. Every processor comes from Processor(), with online lookup off and no stabilization
 * wait, so the tests need no network and do not wait.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace ZettaXmlDatWatcher.Tests
{
    public class ProcessingTests
    {
        /// <summary>
        /// LookupISRC false keeps FileProcessor off the network, a delay of 0 removes the
        /// stabilization wait, and the log callback discards messages.
        /// </summary>
        private static FileProcessor Processor()
        {
            return new FileProcessor(new AppConfig { LookupISRC = false, StabilizationDelayMs = 0 }, (m, l) => { });
        }

        /// <summary>
        /// Callers cast child elements to string, which gives null for an element that is missing.
        /// </summary>
        private static XElement Xml(string path)
        {
            return XDocument.Load(path).Root;
        }

        // ------------------------------------------------------------ J2: embedded tags

        [Fact]
        public void WavChunksGiveTagsAndDuration()
        {
            string dir = TestFiles.TempDir();
            // The INFO ISRC value "fr-z03-14-00212" is expected back as FRZ031400212, so tag
            // values pass through ISRC normalization; 12 seconds of audio must give 12.0 to three
            // decimals.
            string info = TestFiles.WriteWav(dir, "info.wav", 12,
                TestFiles.Info("INAM", "Nuit Claire", "IART", "Les Rivieres", "ILBL", "Label Sud", "ISRC", "fr-z03-14-00212"));
            // The bext field of 602 bytes holds "ISRC: GBABC2612345" in free text; the cart chunk
            // holds a 4-byte version followed by 64-byte title and artist fields.
            string bwf = TestFiles.WriteWav(dir, "bwf.wav", 3,
                TestFiles.Chunk("bext", TestFiles.Field("ISRC: GBABC2612345", 602)),
                TestFiles.Chunk("cart", TestFiles.Concat(TestFiles.Field("0101", 4), TestFiles.Field("Le Quai", 64), TestFiles.Field("Marie Laval", 64))));

            MediaMetadata a = AudioTagReader.Read(info, null);
            Assert.Equal("Nuit Claire", a.Title);
            Assert.Equal("Les Rivieres", a.Artist);
            Assert.Equal("Label Sud", a.Label);
            Assert.Equal("FRZ031400212", a.ISRC);
            Assert.Equal(12.0, a.DurationSeconds, 3);

            MediaMetadata b = AudioTagReader.Read(bwf, null);
            Assert.Equal("Le Quai", b.Title);
            Assert.Equal("Marie Laval", b.Artist);
            Assert.Equal("GBABC2612345", b.ISRC);
            Assert.Equal(3.0, b.DurationSeconds, 3);
        }

        [Fact]
        public void Id3TagsAreRead()
        {
            string dir = TestFiles.TempDir();
            string v3 = Path.Combine(dir, "v3.mp3");
            // TXXX frames carry a description and a value separated by NUL; the description
            // "LABEL" is expected to land in Label, and "ISRC CODE" in ISRC after normalization.
            File.WriteAllBytes(v3, TestFiles.Id3(3,
                TestFiles.Id3Frame(3, "TIT2", 1, "Été indien"),
                TestFiles.Id3Frame(3, "TPE1", 1, "Zoé"),
                TestFiles.Id3Frame(3, "TXXX", 0, "LABEL\0Disques Bleus")));
            string v4 = Path.Combine(dir, "v4.mp3");
            File.WriteAllBytes(v4, TestFiles.Id3(4,
                TestFiles.Id3Frame(4, "TIT2", 3, "Nuit Claire"),
                TestFiles.Id3Frame(4, "TALB", 3, "Rivières"),
                TestFiles.Id3Frame(4, "TXXX", 3, "ISRC CODE\0FR-Z03-14-00212")));

            MediaMetadata a = AudioTagReader.Read(v3, null);
            Assert.Equal("Été indien", a.Title);
            Assert.Equal("Zoé", a.Artist);
            Assert.Equal("Disques Bleus", a.Label);

            MediaMetadata b = AudioTagReader.Read(v4, null);
            Assert.Equal("Nuit Claire", b.Title);
            Assert.Equal("Rivières", b.Album);
            Assert.Equal("FRZ031400212", b.ISRC);
        }

        [Fact]
        public void FlacVorbisCommentsAndDuration()
        {
            string path = Path.Combine(TestFiles.TempDir(), "a.flac");
            // 441000 samples at 44100 Hz trace to 10.0 seconds; the lower-case "artist" key still
            // counts, and ORGANIZATION is expected in Publisher.
            File.WriteAllBytes(path, TestFiles.Flac(44100, 441000,
                "TITLE=Maree Basse", "artist=Orchestre du Port", "ORGANIZATION=Port Records", "ISRC=FRX202600005"));

            MediaMetadata m = AudioTagReader.Read(path, null);
            Assert.Equal("Maree Basse", m.Title);
            Assert.Equal("Orchestre du Port", m.Artist);
            Assert.Equal("Port Records", m.Publisher);
            Assert.Equal("FRX202600005", m.ISRC);
            Assert.Equal(10.0, m.DurationSeconds, 3);
        }

        // ------------------------------------------------------------ J3: companion XML, file name

        [Fact]
        public void CompanionXmlIsMergedThenReplaced()
        {
            string dir = TestFiles.TempDir();
            // The embedded ISRC FRX202600001 must win over the companion's GB-ABC-26-99999, while
            // artist, title and album come from the companion XML rather than from the file name.
            string wav = TestFiles.WriteWav(dir, "Someone - Something.wav", 2, TestFiles.Info("ISRC", "FRX202600001"));
            string xml = Path.ChangeExtension(wav, ".xml");
            File.WriteAllText(xml, "<track><performer>Les Rivieres</performer><title>Nuit &amp; Jour</title>" +
                "<album>Rives</album><isrc>GB-ABC-26-99999</isrc></track>");
            // The companion XML here is truncated; processing must still succeed and take the
            // title "Le Quai" from the file name.
            string broken = TestFiles.WriteWav(dir, "Marie Laval - Le Quai.wav", 2);
            File.WriteAllText(Path.ChangeExtension(broken, ".xml"), "<track><title>Nuit");

            using (FileProcessor p = Processor())
            {
                p.Process(wav, true);
                p.Process(broken, true);
            }
            Assert.Equal("Le Quai", (string)Xml(Path.ChangeExtension(broken, ".xml")).Element("Title"));

            XElement root = Xml(xml);
            // The companion's <track> document is replaced by an XMLDAT document.
            Assert.Equal("XMLDAT", root.Name.LocalName);
            Assert.Equal("Les Rivieres", (string)root.Element("Artist"));
            Assert.Equal("Nuit & Jour", (string)root.Element("Title"));
            Assert.Equal("Rives", (string)root.Element("Album"));
            Assert.Equal("FRX202600001", (string)root.Element("ISRC"));
        }

        [Fact]
        public void FileNameGivesArtistAndTitleWhenTagsLackThem()
        {
            string dir = TestFiles.TempDir();
            // The leading "03." is dropped; with no ISRC tag and lookup off, no ISRC element is
            // written at all.
            string wav = TestFiles.WriteWav(dir, "03. Marie Laval - Le Quai.wav", 2);

            using (FileProcessor p = Processor())
            {
                p.Process(wav, true);
            }

            XElement root = Xml(Path.ChangeExtension(wav, ".xml"));
            Assert.Equal("Marie Laval", (string)root.Element("Artist"));
            Assert.Equal("Le Quai", (string)root.Element("Title"));
            Assert.Null(root.Element("ISRC"));
        }

        /// <summary>
        /// The leading "02.", "(01)" and "A1 -" and the trailing "- 03" are dropped; a hyphen
        /// inside a name does not split; underscores become spaces around a bare "-"; an en dash
        /// splits; "50" stays as the artist; only the first " - " splits; a name without a
        /// separator gives an empty artist.
        /// </summary>
        [Theory]
        [InlineData("Artist - Title.wav", "Artist", "Title")]
        [InlineData("02. Artist - Title.wav", "Artist", "Title")]
        [InlineData("(01) Artist - Title.wav", "Artist", "Title")]
        [InlineData("Artist - Title - 03.wav", "Artist", "Title")]
        [InlineData("A1 - Artist - Title.wav", "Artist", "Title")]
        [InlineData("Jean-Louis - Ma Chanson.wav", "Jean-Louis", "Ma Chanson")]
        [InlineData("Daft_Punk-One_More_Time.wav", "Daft Punk", "One More Time")]
        [InlineData("Artist \u2013 Title.wav", "Artist", "Title")]
        [InlineData("50 - Title.wav", "50", "Title")]
        [InlineData("A - B - C.wav", "A", "B - C")]
        [InlineData("Untitled.wav", "", "Untitled")]
        public void ParseFilenameRules(string name, string artist, string title)
        {
            // Only the file name matters; the "dir" folder is never accessed.
            MediaMetadata m = FileProcessor.ParseFilename(Path.Combine("dir", name));
            Assert.Equal(artist, m.Artist);
            Assert.Equal(title, m.Title);
        }

        [Fact]
        public void IsrcNormalizeAndFindMarked()
        {
            Assert.Equal("FRZ031400212", Isrc.Normalize("fr-z03-14-00212"));
            // Whitespace separators and an "ISRC:" prefix with padding are accepted.
            Assert.Equal("FRZ031400212", Isrc.Normalize(" ISRC: FR Z03 14 00212 "));
            // Eleven characters are too few, and "code" before the code breaks Bare's anchored
            // pattern.
            Assert.Null(Isrc.Normalize("FRZ03140021"));
            Assert.Null(Isrc.Normalize("code FRZ031400212"));
            Assert.Null(Isrc.Normalize(""));

            // "code : " fits inside the 40-character gap allowed after "ISRC".
            Assert.Equal("FRZ031400212", Isrc.FindMarked("Ref. ISRC code : FR-Z03-14-00212 (master)"));
            // A code glued to "ISRC" passes through the (?<=ISRC) branch of the lookbehind.
            Assert.Equal("FRZ031400212", Isrc.FindMarked("ISRCFRZ031400212"));
            Assert.Null(Isrc.FindMarked("FRZ031400212 without the mark"));
            Assert.Null(Isrc.FindMarked("ISRC: XFRZ031400212"));
        }

        // ------------------------------------------------------------ J4: existing XMLDAT

        [Fact]
        public void ExistingXmlDatGetsOnlyTheMissingIsrc()
        {
            // Every WAV file carries the embedded ISRC FRX202600003, so its presence in an XML
            // shows that the file was updated.
            string dir = TestFiles.TempDir();
            byte[][] tags = { TestFiles.Info("ISRC", "FRX202600003") };
            // Cases: an empty ISRC element filled in place, a missing one appended, a file
            // processed with false as the second argument, an ISRC already known, and a file that
            // declares ISO-8859-1.
            Dictionary<string, string> before = new Dictionary<string, string>
            {
                { "empty", "<XMLDAT>\n <Title>Le Quai</Title>\n <ISRC/>\n <Artist>Marie Laval</Artist>\n</XMLDAT>" },
                { "absent", "<XMLDAT>\n <Title>Le Quai</Title>\n</XMLDAT>" },
                { "watched", "<XMLDAT>\n <Title>Le Quai</Title>\n</XMLDAT>" },
                { "known", "<XMLDAT>\n <Title>Le Quai</Title>\n <ISRC>GBABC2600001</ISRC>\n</XMLDAT>" },
                { "latin", "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\n<XMLDAT>\n <Artist>H\u00e9l\u00e8ne</Artist>\n <ISRC/>\n</XMLDAT>" }
            };
            Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
            foreach (KeyValuePair<string, string> kv in before)
            {
                TestFiles.WriteWav(dir, kv.Key + ".wav", 2, tags);
                // All files are written in ISO-8859-1, and only "latin" also declares it, so its
                // accented artist checks that the rewrite keeps that encoding.
                File.WriteAllText(Path.Combine(dir, kv.Key + ".xml"), kv.Value, latin1);
            }

            using (FileProcessor p = Processor())
            {
                foreach (string name in before.Keys)
                {
                    p.Process(Path.Combine(dir, name + ".wav"), name != "watched");
                }
            }

            Func<string, string> after = n => File.ReadAllText(Path.Combine(dir, n + ".xml"), latin1);
            // Only the ISRC text may change; the indentation and the other elements must match
            // byte for byte.
            Assert.Equal(before["empty"].Replace("<ISRC/>", "<ISRC>FRX202600003</ISRC>"), after("empty"));
            // The appended element follows the one-space indentation of Title, and
            // Environment.NewLine comes before the closing tag.
            Assert.Equal("<XMLDAT>\n <Title>Le Quai</Title>\n <ISRC>FRX202600003</ISRC>" + Environment.NewLine + "</XMLDAT>", after("absent"));
            // With false passed to Process, the XMLDAT must be left exactly as it was.
            Assert.Equal(before["watched"], after("watched"));
            // An ISRC already present is kept, even though the WAV file carries a different one.
            Assert.Equal(before["known"], after("known"));
            Assert.Equal(before["latin"].Replace("<ISRC/>", "<ISRC>FRX202600003</ISRC>"), after("latin"));
        }
    }
}
