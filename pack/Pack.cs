using System;
using System.IO;

internal static class Program
{
    /// <summary>
    /// Packs a translation the way Setup embeds it: Pack &lt;folder&gt; &lt;output file&gt;.
    /// </summary>
    static void Main(string[] args)
    {
        if (args.Length != 2) { Console.Error.WriteLine("Pack <folder> <output file>"); Environment.Exit(2); }
        File.WriteAllBytes(args[1], Lzms.Pack(Lzms.Bundle(args[0])));
    }
}
