/*
 * Reads title, artist, album, publisher, label, composer, ISRC and duration from a WAV, MP3 or
 * FLAC file into one MediaMetadata. Read looks at the first 12 bytes and hands the open stream to
 * a WAV chunk walker, an ID3v2 frame parser or a FLAC block walker. Every parser writes through
 * one shared Context, whose Set keeps the first non-empty value per field, so earlier chunks,
 * frames or comments in the file take precedence over later ones. The helpers at the end read
 * exact byte counts, decode synchsafe and big-endian integers, and decode fixed-width text.
 */
using System;

namespace ZettaXmlDatWatcher
{
    /// <summary>
    /// Lecture native des métadonnées embarquées dans un fichier audio (.NET Framework, sans dépendance).
    /// WAV : chunks LIST/INFO, bext (BWF), cart (Cart Chunk) et chunk id3 embarqué.
    /// MP3 : ID3v2.2 / v2.3 / v2.4. FLAC : blocs de métadonnées Vorbis Comment.
    /// </summary>
    internal static class AudioTagReader
    {
        /// <summary>
        /// Per-call state passed to every parser: the metadata being filled and the log sink, which
        /// Read never leaves null.
        /// </summary>
        private class Context
        {
            public MediaMetadata Meta;
            public System.Action<string> Log;

            /// <summary>Affecte un champ si vide (la première source du fichier gagne).</summary>
            public void Set(string field, string value, string source)
            {
                if (value == null) return;
                // Strips whitespace, then embedded NUL padding, then whitespace again, so a field
                // such as "  Song\0\0" becomes "Song"; a value left empty is ignored instead of
                // occupying the field.
                value = value.Trim().Trim('\0').Trim();
                if (value.Length == 0) return;
                switch (field)
                {
                    case "Title": if (Meta.Title.Length > 0) return; Meta.Title = value; break;
                    case "Artist": if (Meta.Artist.Length > 0) return; Meta.Artist = value; break;
                    case "Album": if (Meta.Album.Length > 0) return; Meta.Album = value; break;
                    case "Publisher": if (Meta.Publisher.Length > 0) return; Meta.Publisher = value; break;
                    case "Label": if (Meta.Label.Length > 0) return; Meta.Label = value; break;
                    case "Composer": if (Meta.Composer.Length > 0) return; Meta.Composer = value; break;
                    case "ISRC": if (Meta.ISRC.Length > 0) return; Meta.ISRC = value; break;
                    default: return;
                }
                // Logging happens only when a field is actually assigned, so ignored duplicates
                // and unknown field names leave no trace.
                Log("Tag [" + source + "] " + field + " = " + value);
            }

            /// <summary>Champ ISRC : n'accepte qu'un code seul, éventuellement précédé de "ISRC".</summary>
            public void SetIsrc(string rawValue, string source)
            {
                // Only a value that is the code alone is accepted, so "ISRC: fr-z03-14-00212"
                // becomes "FRZ031400212". Free text containing a code is rejected.
                string code = Isrc.Normalize(rawValue);
                // A null from Normalize means the raw text was not a bare code, so the field stays
                // open for a later source.
                if (code != null)
                    Set("ISRC", code, source);
            }
        }

        /// <summary>
        /// Single-byte decoders: Latin1 maps each byte to exactly one char, which keeps four-byte
        /// chunk and frame IDs intact for comparison. StrictUtf8 throws on invalid bytes so
        /// DecodeText can detect non-UTF-8 text.
        /// </summary>
        private static readonly System.Text.Encoding Latin1 = System.Text.Encoding.GetEncoding(28591);
        private static readonly System.Text.Encoding Cp1252 = System.Text.Encoding.GetEncoding(1252);
        private static readonly System.Text.Encoding StrictUtf8 = new System.Text.UTF8Encoding(false, true);

        /// <summary>Chunks WAV dont le contenu est du PCM, jamais des métadonnées.</summary>
        private static readonly System.Collections.Generic.HashSet<string> SkippedChunks =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "fmt ", "fact", "data", "JUNK", "PAD ", "FLLR", "PEAK", "levl", "ds64" };

        /// <summary>Garde-fou contre un champ de taille corrompu.</summary>
        private const int MaxChunkBytes = 16 * 1024 * 1024;

        /// <summary>
        /// Returns the metadata even when nothing was found: a file shorter than 12 bytes or of an
        /// unrecognized format yields an empty MediaMetadata.
        /// </summary>
        public static MediaMetadata Read(string path, System.Action<string> log)
        {
            Context ctx = new Context { Meta = new MediaMetadata(), Log = log ?? delegate { } };
            // ReadWrite sharing lets the file be opened while another process still has it open
            // for writing.
            using (System.IO.FileStream fs = new System.IO.FileStream(path,
                System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                byte[] head = new byte[12];
                if (ReadFully(fs, head, 12) < 12)
                    return ctx.Meta;
                string form = Latin1.GetString(head, 0, 4);
                // RIFF, RF64 and BW64 share the same layout: 4-byte form, 4-byte size, then "WAVE"
                // at offset 8.
                if ((form == "RIFF" || form == "RF64" || form == "BW64")
                    && Latin1.GetString(head, 8, 4) == "WAVE")
                {
                    ReadWav(fs, ctx);
                }
                else if (form.StartsWith("ID3", StringComparison.Ordinal))
                {
                    // Bytes 6-9 of the ID3 header hold the tag size without the 10-byte header;
                    // e.g. 00 00 02 01 gives 257, so the whole tag is 267 bytes.
                    int size = 10 + SynchSafe(head, 6);
                    if (size > 10 && size <= MaxChunkBytes)
                    {
                        fs.Position = 0;
                        // The buffer is clamped to the file length so a truncated tag still parses
                        // what is present; ParseId3 re-clamps its end to this buffer.
                        byte[] buf = new byte[(int)Math.Min(size, fs.Length)];
                        ReadFully(fs, buf, buf.Length);
                        ParseId3(buf, ctx, "ID3v2");
                    }
                }
                else if (form == "fLaC")
                {
                    ReadFlac(fs, ctx);
                }
            }
            return ctx.Meta;
        }

        /// <summary>
        /// Walks top-level chunks after the 12-byte RIFF header, picking up the byte rate from fmt
        /// and the data length for duration, and passing every other unskipped chunk to
        /// ParseWavChunk. Chunk names are collected only for the final log line.
        /// </summary>
        private static void ReadWav(System.IO.FileStream fs, Context ctx)
        {
            // Stays -1 unless a ds64 chunk supplies the 64-bit data length, which matters only
            // when the data chunk carries the 0xFFFFFFFF placeholder.
            long dataSize = -1;
            long sampleRate = 0;
            System.Collections.Generic.List<string> chunks = new System.Collections.Generic.List<string>();
            byte[] hdr = new byte[8];
            fs.Position = 12;
            while (fs.Position + 8 <= fs.Length)
            {
                if (ReadFully(fs, hdr, 8) < 8)
                    break;
                string id = Latin1.GetString(hdr, 0, 4);
                // Sizes are read as unsigned 32-bit and widened to long, so a size at or above 2
                // GiB stays positive.
                long size = BitConverter.ToUInt32(hdr, 4);
                long bodyStart = fs.Position;

                if (id == "ds64")
                {   // taille réelle des chunks RF64
                    byte[] d = new byte[16];
                    if (size >= 16 && ReadFully(fs, d, 16) == 16)
                        dataSize = BitConverter.ToInt64(d, 8);
                }
                else if (id == "fmt ")
                {   // débit pour la durée
                    byte[] f = new byte[12];
                    if (size >= 12 && ReadFully(fs, f, 12) == 12)
                        sampleRate = BitConverter.ToUInt32(f, 8);
                }
                else if (id == "data")
                {
                    // RF64 files write 0xFFFFFFFF here and put the real length in ds64, which
                    // therefore has to come earlier in the file.
                    if (size == 0xFFFFFFFFL && dataSize >= 0)
                        size = dataSize;
                    if (size <= 0)
                        break;   // fin du fichier ou corrompu
                    if (sampleRate > 0)   // débit en octets par seconde
                        ctx.Meta.DurationSeconds = (double)Math.Min(size, fs.Length - bodyStart) / sampleRate;
                }
                else if (!SkippedChunks.Contains(id) && size > 0)
                {
                    // The name is recorded before the size checks, so an oversized or truncated
                    // chunk still appears in the log even though it is not parsed.
                    chunks.Add(id.Trim());
                    if (size <= MaxChunkBytes && bodyStart + size <= fs.Length)
                    {
                        byte[] buf = new byte[(int)size];
                        if (ReadFully(fs, buf, buf.Length) == buf.Length)
                        {
                            // A parser exception on one malformed chunk is swallowed so the walk
                            // continues with the next chunk.
                            try { ParseWavChunk(id, buf, ctx); }
                            catch { }
                        }
                    }
                }

                // An odd-sized chunk is followed by one pad byte: a 13-byte body at offset 100
                // puts the next header at 114.
                long next = bodyStart + size + (size & 1);   // les chunks sont alignés sur 2 octets
                // Stops when the next position would not move past the current header or would run
                // past the end of the file, which also ends the loop on truncated files.
                if (next <= bodyStart - 8 || next > fs.Length)
                    break;
                fs.Position = next;
            }
            if (chunks.Count > 0)
                ctx.Log("Chunks de metadonnees presents : " + string.Join(", ", chunks));
            else
                ctx.Log("Aucun chunk de metadonnees dans ce WAV.");
        }

        /// <summary>
        /// Dispatches a chunk body by case-insensitive ID, then, if no ISRC has been found yet,
        /// scans the whole body as Latin-1 text with NULs removed for a marked code, as a fallback
        /// for any chunk type.
        /// </summary>
        private static void ParseWavChunk(string id, byte[] buf, Context ctx)
        {
            string lower = id.Trim().ToLowerInvariant();
            string sourceId = id.Trim();
            if (lower == "list")
            {
                if (buf.Length >= 4 && Latin1.GetString(buf, 0, 4) == "INFO")
                    ParseInfoList(buf, ctx);
                // A LIST chunk is reported as "LIST" in the free-text source name whatever its
                // list type.
                sourceId = "LIST";
            }
            else if (lower == "bext")
            {
                ParseBext(buf, ctx);
            }
            else if (lower == "id3")
            {
                ParseId3(buf, ctx, "id3");
            }
            else if (lower == "cart" && buf.Length >= 132)
            {
                ctx.Set("Title", DecodeText(buf, 4, 64), "cart");
                ctx.Set("Artist", DecodeText(buf, 68, 64), "cart");
            }
            if (ctx.Meta.ISRC.Length == 0)
            {
                string isrc = Isrc.FindMarked(Latin1.GetString(buf).Replace("\0", ""));
                if (isrc != null)
                    ctx.Set("ISRC", isrc, sourceId + " (texte libre)");
            }
        }

        /// <summary>
        /// Walks INFO sub-chunks after the 4-byte "INFO" tag; each is a four-character ID, a 32-bit
        /// length and a text body.
        /// </summary>
        private static void ParseInfoList(byte[] buf, Context ctx)
        {
            int pos = 4;
            while (pos + 8 <= buf.Length)
            {
                string fourcc = Latin1.GetString(buf, pos, 4);
                long size = BitConverter.ToUInt32(buf, pos + 4);
                // A declared size larger than the remaining bytes ends the walk instead of reading
                // past the buffer.
                if (size > buf.Length - pos - 8)
                    break;
                string value = DecodeText(buf, pos + 8, (int)size);
                string src = "INFO/" + fourcc.Trim();
                switch (fourcc.ToUpperInvariant())
                {
                    case "INAM": ctx.Set("Title", value, src); break;
                    case "IART": ctx.Set("Artist", value, src); break;
                    case "IPRD": ctx.Set("Album", value, src); break;
                    case "IMUS": case "ICMP": ctx.Set("Composer", value, src); break;
                    case "IPUB": ctx.Set("Publisher", value, src); break;
                    case "ILBL": ctx.Set("Label", value, src); break;
                    case "ISRC": case "TSRC": ctx.SetIsrc(value, src); break;
                }
                pos += 8 + (int)size + (int)(size & 1);   // alignement pair des sous-chunks
            }
        }

        /// <summary>BWF : les champs Description (256 o) et OriginatorReference (32 o) peuvent contenir un ISRC.</summary>
        private static void ParseBext(byte[] buf, Context ctx)
        {
            // Description occupies bytes 0-255 and OriginatorReference bytes 288-319, with the
            // 32-byte Originator between them; a field is read only when the buffer covers all of
            // it.
            if (buf.Length >= 256)
                ctx.SetIsrc(DecodeText(buf, 0, 256), "bext/Description");
            if (buf.Length >= 320)
                ctx.SetIsrc(DecodeText(buf, 288, 32), "bext/OriginatorReference");
        }

        /// <summary>
        /// Parses an ID3v2.2, v2.3 or v2.4 tag held fully in buf, used both for MP3 files and for
        /// id3 chunks inside WAV. Other versions are ignored.
        /// </summary>
        private static void ParseId3(byte[] buf, Context ctx, string source)
        {
            if (buf.Length < 10 || buf[0] != 'I' || buf[1] != 'D' || buf[2] != '3')
                return;
            int version = buf[3];
            int flags = buf[5];
            if (version < 2 || version > 4)
                return;
            // The end is the smaller of the declared tag size and the bytes actually present.
            int tagEnd = Math.Min(buf.Length, 10 + SynchSafe(buf, 6));
            int pos = 10;
            if ((flags & 0x80) != 0 && version < 4)
            {   // désynchronisation v2.2/2.3 : 0xFF 0x00 -> 0xFF dans les trames
                System.Collections.Generic.List<byte> un = new System.Collections.Generic.List<byte>(tagEnd);
                // Header bytes are copied as is; inside the frames each 0xFF 0x00 pair loses its
                // 0x00, so the buffer and tagEnd shrink by one byte per pair.
                for (int i = 0; i < tagEnd; i++)
                {
                    un.Add(buf[i]);
                    if (i >= 10 && buf[i] == 0xFF && i + 1 < tagEnd && buf[i + 1] == 0x00)
                        i++;
                }
                buf = un.ToArray();
                tagEnd = buf.Length;
            }
            if ((flags & 0x40) != 0 && version >= 3 && pos + 4 <= tagEnd)   // en-tête étendu
                pos += version == 4 ? SynchSafe(buf, pos) : BigEndian32(buf, pos) + 4;
            int frameHeader = version == 2 ? 6 : 10;
            int idLength = version == 2 ? 3 : 4;
            // A zero byte where a frame ID should start marks padding, which ends the frames.
            while (pos + frameHeader <= tagEnd && buf[pos] != 0x00)
            {
                string fid = Latin1.GetString(buf, pos, idLength);
                int size;
                // Frame sizes are 24-bit big-endian in v2.2, synchsafe in v2.4 and plain 32-bit
                // big-endian in v2.3, where a top byte of 0x80 or more gives a negative size that
                // stops the loop below.
                if (version == 2)
                    size = (buf[pos + 3] << 16) | (buf[pos + 4] << 8) | buf[pos + 5];
                else if (version == 4)
                    size = SynchSafe(buf, pos + 4);
                else
                    size = BigEndian32(buf, pos + 4);
                int body = pos + frameHeader;
                // A zero, negative or overrunning size ends parsing, so frames after a corrupt one
                // are not read.
                if (size <= 0 || body + size > tagEnd)
                    break;
                string src = source + "/" + fid;
                switch (fid)
                {
                    case "TIT2": case "TT2": ctx.Set("Title", Id3Text(buf, body, size), src); break;
                    case "TPE1": case "TP1": ctx.Set("Artist", Id3Text(buf, body, size), src); break;
                    case "TALB": case "TAL": ctx.Set("Album", Id3Text(buf, body, size), src); break;
                    case "TPUB": case "TPB": ctx.Set("Publisher", Id3Text(buf, body, size), src); break;
                    case "TCOM": case "TCM": ctx.Set("Composer", Id3Text(buf, body, size), src); break;
                    case "TSRC": case "TRC": ctx.SetIsrc(Id3Text(buf, body, size), src); break;
                    case "TXXX": case "TXX":
                        // A user-defined frame is a description, a NUL, then the value; frames
                        // with an empty description are skipped since nul must be above 0.
                        string raw = Id3Raw(buf, body, size);
                        int nul = raw.IndexOf('\0');
                        if (nul > 0)
                        {
                            string desc = raw.Substring(0, nul).Trim().ToUpperInvariant();
                            string val = raw.Substring(nul + 1).Trim('\0', ' ');
                            // Any description containing ISRC is treated as an ISRC field; only an
                            // exact LABEL description fills Label.
                            if (desc.Contains("ISRC"))
                                ctx.SetIsrc(val, src + ":" + desc);
                            else if (desc == "LABEL")
                                ctx.Set("Label", val, src + ":" + desc);
                        }
                        break;
                }
                pos = body + size;
            }
        }

        private static string Id3Text(byte[] buf, int pos, int size)
        {
            // Trailing NUL terminators are dropped and inner NULs, which separate multiple values,
            // become ", ": "A\0B\0" gives "A, B".
            return Id3Raw(buf, pos, size).Trim('\0').Replace("\0", ", ").Trim();
        }

        /// <summary>
        /// Decodes a text frame body whose first byte selects the encoding; an empty body gives an
        /// empty string.
        /// </summary>
        private static string Id3Raw(byte[] buf, int pos, int size)
        {
            if (size < 1)
                return "";
            int enc = buf[pos];
            pos++;
            size--;
            string text;
            switch (enc)
            {
                case 1:   // UTF-16 avec BOM
                    // A byte-order mark picks big- or little-endian UTF-16 and is skipped; without
                    // one, little-endian is assumed.
                    if (size >= 2 && buf[pos] == 0xFE && buf[pos + 1] == 0xFF)
                        text = System.Text.Encoding.BigEndianUnicode.GetString(buf, pos + 2, size - 2);
                    else if (size >= 2 && buf[pos] == 0xFF && buf[pos + 1] == 0xFE)
                        text = System.Text.Encoding.Unicode.GetString(buf, pos + 2, size - 2);
                    else
                        text = System.Text.Encoding.Unicode.GetString(buf, pos, size);
                    break;
                case 2:   // UTF-16BE sans BOM
                    text = System.Text.Encoding.BigEndianUnicode.GetString(buf, pos, size);
                    break;
                case 3:   // UTF-8
                    text = System.Text.Encoding.UTF8.GetString(buf, pos, size);
                    break;
                default:  // ISO-8859-1
                    text = Cp1252.GetString(buf, pos, size);
                    break;
            }
            // Removes any BOM characters left inside the text, such as one per value in
            // multi-value frames.
            return text.Replace("\uFEFF", "").Replace("\uFFFE", "");
        }

        /// <summary>
        /// Walks FLAC metadata blocks after the 4-byte "fLaC" marker, taking duration from
        /// STREAMINFO and tags from the first Vorbis comment block.
        /// </summary>
        private static void ReadFlac(System.IO.FileStream fs, Context ctx)
        {
            fs.Position = 4;
            byte[] bh = new byte[4];
            while (ReadFully(fs, bh, 4) == 4)
            {
                bool last = (bh[0] & 0x80) != 0;
                int type = bh[0] & 0x7F;
                // Each block header is a last-block flag, a 7-bit type and a 24-bit big-endian
                // body length.
                int len = (bh[1] << 16) | (bh[2] << 8) | bh[3];
                long next = fs.Position + len;
                if (type == 0 && len >= 18)
                {   // STREAMINFO : durée d'après les échantillons
                    byte[] si = new byte[18];
                    if (ReadFully(fs, si, 18) == 18)
                    {
                        // STREAMINFO packs a 20-bit sample rate from byte 10 and a 36-bit sample
                        // count from the low nibble of byte 13; 441,000 samples at 44,100 Hz gives
                        // 10.0 seconds.
                        int rate = (si[10] << 12) | (si[11] << 4) | (si[12] >> 4);
                        long samples = ((long)(si[13] & 0x0F) << 32) | ((long)si[14] << 24)
                            | ((long)si[15] << 16) | ((long)si[16] << 8) | si[17];
                        if (rate > 0)
                            ctx.Meta.DurationSeconds = (double)samples / rate;
                    }
                }
                // Returning here means blocks after the first Vorbis comment block are never
                // examined, even if its length exceeds the 16 MiB limit and it is skipped.
                if (type == 4 && len <= MaxChunkBytes)
                {   // VORBIS_COMMENT
                    byte[] vc = new byte[len];
                    if (ReadFully(fs, vc, len) == len)
                        ParseVorbisComments(vc, ctx);
                    return;   // les tags sont dans le premier bloc Vorbis Comment
                }
                // next is computed before any body read, so the stream is repositioned correctly
                // whether or not STREAMINFO was consumed.
                if (last || next > fs.Length)
                    return;
                fs.Position = next;
            }
        }

        /// <summary>
        /// Parses a Vorbis comment body: vendor string length and text, comment count, then
        /// length-prefixed UTF-8 "NAME=value" entries.
        /// </summary>
        private static void ParseVorbisComments(byte[] buf, Context ctx)
        {
            int p = 0;
            if (buf.Length < 8)
                return;
            int vendorLen = BitConverter.ToInt32(buf, p);   // little-endian
            p += 4 + vendorLen;
            // A negative vendor length or one that leaves no room for the comment count aborts
            // parsing.
            if (vendorLen < 0 || p + 4 > buf.Length)
                return;
            int count = BitConverter.ToInt32(buf, p);
            p += 4;
            for (int i = 0; i < count && p + 4 <= buf.Length; i++)
            {
                int len = BitConverter.ToInt32(buf, p);
                p += 4;
                // A length that is negative or runs past the buffer stops the loop; entries read
                // before it are kept.
                if (len < 0 || p + len > buf.Length)
                    break;
                string comment = System.Text.Encoding.UTF8.GetString(buf, p, len);
                p += len;
                int eq = comment.IndexOf('=');
                // Entries with no '=' or an empty name are skipped.
                if (eq <= 0)
                    continue;
                // Field names are compared in upper case, so "title" and "Title" both match.
                string field = comment.Substring(0, eq).Trim().ToUpperInvariant();
                string value = comment.Substring(eq + 1);
                string src = "Vorbis/" + field;
                switch (field)
                {
                    case "TITLE": ctx.Set("Title", value, src); break;
                    case "ARTIST": ctx.Set("Artist", value, src); break;
                    case "ALBUM": ctx.Set("Album", value, src); break;
                    case "COMPOSER": ctx.Set("Composer", value, src); break;
                    case "LABEL": ctx.Set("Label", value, src); break;
                    // Both names map to Publisher; whichever appears first wins.
                    case "PUBLISHER": case "ORGANIZATION": ctx.Set("Publisher", value, src); break;
                    case "ISRC": ctx.SetIsrc(value, src); break;
                }
            }
        }

        /// <summary>Lit count octets ; en renvoie moins seulement en fin de flux.</summary>
        private static int ReadFully(System.IO.Stream s, byte[] buf, int count)
        {
            // Loops because Stream.Read may return fewer bytes than requested before the end of
            // the stream.
            int total = 0;
            while (total < count)
            {
                int n = s.Read(buf, total, count - total);
                if (n <= 0)
                    break;
                total += n;
            }
            return total;
        }

        private static int SynchSafe(byte[] b, int pos)
        {
            // Each byte contributes its low 7 bits, giving a 28-bit value: 01 7F 7F 7F yields
            // 4,194,303.
            return ((b[pos] & 0x7F) << 21) | ((b[pos + 1] & 0x7F) << 14)
                | ((b[pos + 2] & 0x7F) << 7) | (b[pos + 3] & 0x7F);
        }

        private static int BigEndian32(byte[] b, int pos)
        {
            // The first byte is shifted into the sign bit, so values of 0x80000000 or more come
            // out negative.
            return (b[pos] << 24) | (b[pos + 1] << 16) | (b[pos + 2] << 8) | b[pos + 3];
        }

        /// <summary>Texte à champ fixe : UTF-8 valide en priorité, sinon Code Page 1252.</summary>
        private static string DecodeText(byte[] buf, int pos, int len)
        {
            // Returns empty when the field starts beyond the buffer; the length is clamped so a
            // short buffer yields a partial field.
            if (pos >= buf.Length)
                return "";
            len = Math.Min(len, buf.Length - pos);
            // The text ends at the first NUL within the field, so padded fixed-width fields lose
            // their padding.
            int nul = Array.IndexOf(buf, (byte)0, pos, len);
            if (nul >= 0)
                len = nul - pos;
            if (len <= 0)
                return "";
            try
            {
                // Strict decoding throws on any invalid sequence, so text saved in a single-byte
                // code page, such as an 0xE9 "é", falls back to Code Page 1252.
                return StrictUtf8.GetString(buf, pos, len).Trim();
            }
            catch (System.Text.DecoderFallbackException)
            {
                return Cp1252.GetString(buf, pos, len).Trim();
            }
        }
    }
}
