/*
 * Checks that Pack and Unpack round-trip byte arrays, that cut-off packed data makes Unpack fail,
 * and that Bundle and Unbundle turn a folder tree into relative names and bytes and back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class LzmsTests
{
    /// <summary>
    /// 5000 copies of a 21-character phrase, 105,000 bytes that compress well.
    /// </summary>
    static readonly byte[] Repetitive = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("Homeless translation ", 5000)));

    [Fact]
    public void PackedDataUnpacksToTheSameBytes()
    {
        var packed = Lzms.Pack(Repetitive);
        Assert.True(packed.Length < Repetitive.Length);
        Assert.Equal(Repetitive, Lzms.Unpack(packed));
        // Random data does not shrink, and still fits the room Pack leaves.
        var random = new byte[100000]; new Random(1).NextBytes(random);
        Assert.Equal(random, Lzms.Unpack(Lzms.Pack(random)));
    }

    [Fact]
    public void TruncatedDataThrows()
    {
        var packed = Lzms.Pack(Repetitive);
        // xUnit's Assert.Throws matches the exact type, so Unpack must throw Exception itself, not
        // a subclass.
        Assert.Throws<Exception>(() => Lzms.Unpack(packed.Take(packed.Length / 2).ToArray()));
    }

    [Fact]
    public void UnbundleGivesBackNamesAndBytes()
    {
        var dir = WindowTests.Temp();
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "a.txt"), "first");
        File.WriteAllBytes(Path.Combine(dir, "sub", "b.bin"), new byte[] { 0, 1, 2, 255 });
        // Keys are paths relative to the folder, and the sub directory adds no entry of its own.
        var files = Lzms.Unbundle(Lzms.Bundle(dir + Path.DirectorySeparatorChar)).ToDictionary(kv => kv.Key, kv => kv.Value);
        Assert.Equal(2, files.Count);
        Assert.Equal(Encoding.ASCII.GetBytes("first"), files["a.txt"]);
        Assert.Equal(new byte[] { 0, 1, 2, 255 }, files[Path.Combine("sub", "b.bin")]);
    }
}
