/*
 * Wraps the Windows Compression API in cabinet.dll, using the algorithm id held in LZMS, to
 * compress a byte array behind a 4-byte length prefix and to restore it. It also flattens a
 * directory tree into one byte array and splits it back. Bundle and Unbundle share one layout: an
 * Int32 file count, then for each file a UInt16 name length, the UTF-8 relative path, an Int32
 * data length and the data. Unpack's output feeds Unbundle, mirroring Pack applied to Bundle's
 * output. Each compressor or decompressor handle is created and closed within a single call, so no
 * state carries between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

public static class Lzms
{
    const uint LZMS = 5;
    [DllImport("cabinet.dll", SetLastError = true)] static extern bool CreateCompressor(uint alg, IntPtr ar, out IntPtr h);
    [DllImport("cabinet.dll", SetLastError = true)] static extern bool Compress(IntPtr h, byte[] src, UIntPtr srcLen, byte[] dst, UIntPtr dstLen, out UIntPtr outLen);
    [DllImport("cabinet.dll")] static extern bool CloseCompressor(IntPtr h);
    [DllImport("cabinet.dll", SetLastError = true)] static extern bool CreateDecompressor(uint alg, IntPtr ar, out IntPtr h);
    [DllImport("cabinet.dll", SetLastError = true)] static extern bool Decompress(IntPtr h, byte[] src, UIntPtr srcLen, byte[] dst, UIntPtr dstLen, out UIntPtr outLen);
    [DllImport("cabinet.dll")] static extern bool CloseDecompressor(IntPtr h);

    public static byte[] Pack(byte[] data)
    {
        IntPtr h;
        if (!CreateCompressor(LZMS, IntPtr.Zero, out h)) throw new Exception("compressor " + Marshal.GetLastWin32Error());
        try
        {
            // The output buffer is the input length plus 64 KiB of headroom, so data that does not
            // shrink still has room; if it is still too small, Compress returns false and an
            // exception carries the Win32 error code.
            byte[] dst = new byte[data.Length + 65536];
            UIntPtr n;
            if (!Compress(h, data, (UIntPtr)data.Length, dst, (UIntPtr)dst.Length, out n)) throw new Exception("compress " + Marshal.GetLastWin32Error());
            // The result is the original length in four bytes (BitConverter's byte order), then
            // the compressed bytes; e.g. 1000 bytes compressed to 300 give a 304-byte array whose
            // prefix holds 1000.
            byte[] res = new byte[(int)n + 4];
            Buffer.BlockCopy(BitConverter.GetBytes(data.Length), 0, res, 0, 4);
            Buffer.BlockCopy(dst, 0, res, 4, (int)n);
            return res;
        }
        finally { CloseCompressor(h); }
    }

    public static byte[] Unpack(byte[] packed)
    {
        // Reads the length prefix written by Pack to size the output exactly; everything after the
        // prefix is copied out as the compressed stream.
        int size = BitConverter.ToInt32(packed, 0);
        byte[] src = new byte[packed.Length - 4];
        Buffer.BlockCopy(packed, 4, src, 0, src.Length);
        IntPtr h;
        if (!CreateDecompressor(LZMS, IntPtr.Zero, out h)) throw new Exception("decompressor " + Marshal.GetLastWin32Error());
        try
        {
            byte[] dst = new byte[size];
            UIntPtr n;
            if (!Decompress(h, src, (UIntPtr)src.Length, dst, (UIntPtr)size, out n)) throw new Exception("decompress " + Marshal.GetLastWin32Error());
            return dst;
        }
        finally { CloseDecompressor(h); }
    }

    public static byte[] Bundle(string root)
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        // Lists every file under root recursively; the count is written first so Unbundle knows
        // how many entries follow.
        string[] files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
        w.Write(files.Length);
        foreach (string f in files)
        {
            // Names are stored relative to root by cutting the root prefix and any leading
            // backslashes, e.g. root C:\p and file C:\p\a\b.txt give a\b.txt.
            string rel = f.Substring(root.Length).TrimStart('\\');
            byte[] nm = Encoding.UTF8.GetBytes(rel);
            w.Write((ushort)nm.Length); w.Write(nm);
            byte[] b = File.ReadAllBytes(f);
            w.Write(b.Length); w.Write(b);
        }
        return ms.ToArray();
    }

    public static List<KeyValuePair<string, byte[]>> Unbundle(byte[] d)
    {
        List<KeyValuePair<string, byte[]>> list = new List<KeyValuePair<string, byte[]>>();
        BinaryReader r = new BinaryReader(new MemoryStream(d));
        // Reads fields in the same order Bundle writes them: count, then per entry name length,
        // name, data length, data.
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++)
        {
            string name = Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));
            byte[] b = r.ReadBytes(r.ReadInt32());
            list.Add(new KeyValuePair<string, byte[]>(name, b));
        }
        return list;
    }
}
