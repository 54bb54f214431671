/*
 * Splits a file into variable-length chunks and hashes each chunk and the whole file in a single
 * read pass. Init must run before Scan, because it sets the size limits, the boundary mask and the
 * gear table that Scan reads. Scan rolls a gear hash from Min bytes into each chunk and cuts where
 * the hash's top bits are all zero, or else at Max bytes. An empty file yields no chunks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

// Content-defined chunking: chunk boundaries come from a gear rolling hash that is
// reset at the start of each chunk. The gear table comes from SplitMix64(seed).
internal static class ContentChunker {
    private static ulong[] Gear;
    private static int Min, Max;
    private static ulong Mask;
    private static string Key;

    public static void Init(int min, int max, int bits, ulong seed) {
        Min = min; Max = max;
        // Mask keeps the top bits of the hash: with bits = 3 it is 7 shifted left by 61, so a cut
        // happens when the top three bits of h are zero.
        Mask = (((ulong)1 << bits) - 1) << (64 - bits);
        // Equal settings applied to equal content give equal chunk boundaries.
        Key = min + "/" + max + "/" + bits + "/" + seed;
        Gear = new ulong[256];
        ulong x = seed;
        for (int i = 0; i < 256; i++) {
            x += 0x9E3779B97F4A7C15UL;
            ulong z = x; z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            Gear[i] = z ^ (z >> 31);
        }
    }
    public static string Params { get { return Key; } }

    public static List<Chunk> Scan(string path, out string fileSha, Action<long> progress) {
        var outp = new List<Chunk>();
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
        using (SHA256 whole = SHA256.Create()) using (SHA256 cs = SHA256.Create()) {
            long fileLen = fs.Length;
            // Own read buffer of twice the maximum chunk size, refilled whenever
            // less than one maximum chunk remains in it.
            long left = 0, bas = 0; int fill = 0;
            byte[] win = new byte[Max * 2];
            while (left < fileLen) {
                int lhs = (int)(left - bas);
                // When fewer than Max bytes remain past the chunk start and the file isn't fully
                // read, the unread tail slides to the front and the buffer is refilled, so a full
                // chunk fits.
                if (fill - lhs < Max && bas + fill < fileLen) {
                    int keep = fill - lhs;
                    Buffer.BlockCopy(win, lhs, win, 0, keep);
                    bas = left; fill = keep; lhs = 0;
                    while (fill < win.Length) { int r = fs.Read(win, fill, win.Length - fill); if (r <= 0) break; fill += r; }
                }
                // The chunk's end limit as a buffer position is Max bytes past left, or the file
                // end if that comes first.
                int rem = (int)((left + Max < fileLen ? left + Max : fileLen) - bas);
                // Hashing starts Min bytes in, so a found cut gives a chunk longer than Min. If no
                // cut is found the chunk runs to rem, which at the file end may be shorter than
                // Min.
                int cut = rem; ulong h = 0; int s = lhs + Min;
                for (; s < rem; s++) { h = (h << 1) + Gear[win[s]]; if ((h & Mask) == 0) { cut = s + 1; break; } }
                int len = cut - lhs;
                whole.TransformBlock(win, lhs, len, null, 0);
                outp.Add(new Chunk { Hash = Hex(cs.ComputeHash(win, lhs, len)), Len = len, Off = left });
                left += len;
                // Reports this chunk's length, not a running total.
                if (progress != null) progress(len);
            }
            whole.TransformFinalBlock(new byte[0], 0, 0);
            fileSha = Hex(whole.Hash);
        }
        return outp;
    }
    public static string Hex(byte[] b) { var s = new StringBuilder(b.Length * 2); foreach (byte x in b) s.Append(x.ToString("x2")); return s.ToString(); }
}

internal class Chunk { public string Hash; public int Len, GzLen; public long Off; }
internal class MFile { public string Path; public long Size; public string FileHash; public List<Chunk> Blocks; }
internal class Src { public string File; public long Off; public int Len; }
