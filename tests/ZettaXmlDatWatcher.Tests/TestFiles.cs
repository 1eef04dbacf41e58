/*
 * Shared helpers for the tests. They make unique temp folders, find the repository by walking up
 * from the test output folder, and start programs under mono with every argument quoted. They also
 * build byte-exact WAV (RIFF with fmt, optional chunks, data), ID3 and FLAC files in memory. Every
 * format builder ends in Concat, which joins byte arrays in order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// Several tests change environment variables or start processes that inherit them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZettaXmlDatWatcher.Tests
{
    /// <summary>Builds audio files in memory and finds the built programs.</summary>
    internal static class TestFiles
    {
        public static string TempDir()
        {
            // Eight hex characters of a new GUID give each call its own folder.
            string dir = Path.Combine(Path.GetTempPath(), "zxdw-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string RepoPath(string relative)
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up until a folder holding a ZettaXmlDatWatcher subfolder is found. If no
            // ancestor has one, Parent becomes null at the root and the next FullName throws
            // NullReferenceException.
            while (!Directory.Exists(Path.Combine(dir.FullName, "ZettaXmlDatWatcher")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, relative);
        }

        public static string AppExe
        {
            // Points at the Debug net48 output, so the program must be built before these tests
            // run.
            get { return RepoPath("ZettaXmlDatWatcher/bin/Debug/net48/ZettaXmlDatWatcher.exe"); }
        }

        public static Process Start(string exe, params string[] args)
        {
            // Each argument is wrapped in double quotes so paths with spaces stay one argument,
            // and mono must be on the PATH.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            return Process.Start(psi);
        }

        // ------------------------------------------------------------ WAV

        /// <summary>A WAV of the given length (100 bytes a second) with the given chunks before its data.</summary>
        public static byte[] Wav(int seconds, params byte[][] chunks)
        {
            // The fmt body is PCM format 1, one channel, 100 Hz, byte rate 100, block align 1 and
            // 8 bits. That makes 100 bytes a second, so two seconds give 200 data bytes.
            byte[] fmt = new byte[16];
            BitConverter.GetBytes((short)1).CopyTo(fmt, 0);
            BitConverter.GetBytes((short)1).CopyTo(fmt, 2);
            BitConverter.GetBytes(100).CopyTo(fmt, 4);
            BitConverter.GetBytes(100).CopyTo(fmt, 8);
            BitConverter.GetBytes((short)1).CopyTo(fmt, 12);
            BitConverter.GetBytes((short)8).CopyTo(fmt, 14);
            List<byte> body = new List<byte>(Encoding.ASCII.GetBytes("WAVE"));
            body.AddRange(Chunk("fmt ", fmt));
            foreach (byte[] c in chunks)
            {
                body.AddRange(c);
            }
            body.AddRange(Chunk("data", new byte[seconds * 100]));
            // The RIFF size counts everything after itself, starting with "WAVE". BitConverter
            // writes in machine byte order, which is little-endian on usual hardware, as RIFF
            // needs.
            return Concat(Encoding.ASCII.GetBytes("RIFF"), BitConverter.GetBytes(body.Count), body.ToArray());
        }

        public static byte[] Chunk(string id, byte[] body)
        {
            // The size field keeps the unpadded length, while a pad byte follows odd bodies: a
            // 5-byte body becomes 8 + 5 + 1 = 14 bytes.
            return Concat(Encoding.ASCII.GetBytes(id), BitConverter.GetBytes(body.Length), body,
                new byte[body.Length & 1]);
        }

        /// <summary>LIST/INFO chunk from pairs of FOURCC and value.</summary>
        public static byte[] Info(params string[] pairs)
        {
            List<byte> body = new List<byte>(Encoding.ASCII.GetBytes("INFO"));
            // Even entries are FOURCCs and odd ones their values, each written as null-terminated
            // UTF-8. An odd count throws at pairs[i + 1].
            for (int i = 0; i < pairs.Length; i += 2)
            {
                body.AddRange(Chunk(pairs[i], Encoding.UTF8.GetBytes(pairs[i + 1] + "\0")));
            }
            return Chunk("LIST", body.ToArray());
        }

        public static byte[] Field(string text, int size)
        {
            byte[] field = new byte[size];
            // Zero-fills the rest of the field, and text longer than size makes CopyTo throw.
            Encoding.UTF8.GetBytes(text).CopyTo(field, 0);
            return field;
        }

        public static string WriteWav(string dir, string name, int seconds, params byte[][] chunks)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, Wav(seconds, chunks));
            return path;
        }

        // ------------------------------------------------------------ ID3 / FLAC

        public static byte[] Id3(int version, params byte[][] frames)
        {
            byte[] body = Concat(frames);
            // The header holds "ID3", the major version, revision 0 and flags 0, then the
            // synchsafe size of all frames: 300 bytes of frames give 0, 0, 2, 44.
            return Concat(new byte[] { (byte)'I', (byte)'D', (byte)'3', (byte)version, 0, 0 }, SynchSafe(body.Length), body);
        }

        public static byte[] Id3Frame(int version, string id, byte encoding, string text)
        {
            // Byte 1 selects UTF-16 little-endian with the FF FE byte order mark, byte 3 selects
            // UTF-8, and any other value selects code page 28591.
            Encoding enc = encoding == 1 ? Encoding.Unicode : encoding == 3 ? Encoding.UTF8 : Encoding.GetEncoding(28591);
            byte[] body = Concat(new[] { encoding }, encoding == 1 ? new byte[] { 0xFF, 0xFE } : new byte[0], enc.GetBytes(text));
            // Version 4 frame sizes are synchsafe, while older versions use a plain big-endian
            // 32-bit size from reversed little-endian bytes. Two zero flag bytes follow.
            byte[] size = version == 4 ? SynchSafe(body.Length) : BitConverter.GetBytes(body.Length).Reverse().ToArray();
            return Concat(Encoding.ASCII.GetBytes(id), size, new byte[2], body);
        }

        /// <summary>fLaC with a STREAMINFO block and a Vorbis comment block.</summary>
        public static byte[] Flac(int sampleRate, long samples, params string[] comments)
        {
            // STREAMINFO is 34 bytes: a 20-bit sample rate from byte 10 and a 36-bit sample count
            // from the low nibble of byte 13 through byte 17. For 44100 (0xAC44), bytes 10 to 12
            // become 0x0A, 0xC4 and 0x40.
            byte[] si = new byte[34];
            si[10] = (byte)(sampleRate >> 12);
            si[11] = (byte)(sampleRate >> 4);
            si[12] = (byte)((sampleRate & 0x0F) << 4);
            si[13] = (byte)((samples >> 32) & 0x0F);
            si[14] = (byte)(samples >> 24);
            si[15] = (byte)(samples >> 16);
            si[16] = (byte)(samples >> 8);
            si[17] = (byte)samples;
            // Vorbis comment lengths are little-endian: a vendor string "test" of length 4, a
            // comment count, then each comment prefixed with its UTF-8 byte length.
            List<byte> vc = new List<byte>(BitConverter.GetBytes(4));
            vc.AddRange(Encoding.ASCII.GetBytes("test"));
            vc.AddRange(BitConverter.GetBytes(comments.Length));
            foreach (string c in comments)
            {
                byte[] b = Encoding.UTF8.GetBytes(c);
                vc.AddRange(BitConverter.GetBytes(b.Length));
                vc.AddRange(b);
            }
            return Concat(Encoding.ASCII.GetBytes("fLaC"), FlacBlock(0, false, si), FlacBlock(4, true, vc.ToArray()));
        }

        private static byte[] FlacBlock(int type, bool last, byte[] body)
        {
            // The first byte holds the block type in its low bits and 0x80 on the last block,
            // followed by a 24-bit big-endian length. STREAMINFO is type 0, and the comment block
            // is type 4 and marked last.
            return Concat(new[] { (byte)(type | (last ? 0x80 : 0)), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length }, body);
        }

        private static byte[] SynchSafe(int n)
        {
            // Seven bits per byte with the top bit clear, so only sizes below 2^28 fit.
            return new[] { (byte)((n >> 21) & 0x7F), (byte)((n >> 14) & 0x7F), (byte)((n >> 7) & 0x7F), (byte)(n & 0x7F) };
        }

        public static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }
    }
}
