// Stand-in for the game's own files, which can't be had here. It writes six fonts of the sizes
// that GameFontInstaller's table names, in the layout that MftDocument.LoadBytes reads, and a
// game folder whose vpks/depot_1633_000.vpk holds each of them at its offset from that table.
// The shapes are plain boxes, not the game's letters.
// Run: dotnet run stubs/StandInGame.cs -- DIR   (writes DIR/fonts and DIR/game)
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

internal static class StandInGame
{
    // name, offset in the archive, length, glyph height, bytes per row (the last three picked so
    // that the letters fit; the rest of the length goes to the header's block)
    private static readonly object[][] Fonts =
    {
        new object[] { "large", 66370783L, 9982, 16, 2 },
        new object[] { "medbold", 66380765L, 8839, 14, 2 },
        new object[] { "medium", 66389604L, 9616, 14, 2 },
        new object[] { "normal", 93010420L, 8240, 12, 2 },
        new object[] { "small", 93018660L, 7832, 10, 1 },
        new object[] { "vlarge", 93026492L, 13713, 22, 3 }
    };

    private static void Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: dotnet run stubs/StandInGame.cs -- DIR"); Environment.Exit(2); }
        Write(args[0]);
        Console.WriteLine("stand-in fonts in " + Path.Combine(args[0], "fonts") + ", game folder " + Path.Combine(args[0], "game"));
    }

    public static void Write(string directory)
    {
        string fonts = Path.Combine(directory, "fonts");
        string packs = Path.Combine(directory, "game", "vpks");
        Directory.CreateDirectory(fonts);
        Directory.CreateDirectory(packs);
        using (var pack = new FileStream(Path.Combine(packs, "depot_1633_000.vpk"), FileMode.Create))
        {
            foreach (object[] font in Fonts)
            {
                byte[] data = MakeFont((int)font[2], (int)font[3], (int)font[4]);
                File.WriteAllBytes(Path.Combine(fonts, font[0] + ".mft"), data);
                pack.Position = (long)font[1];
                pack.Write(data, 0, data.Length);
            }
        }
    }

    private static bool IsLetter(int slot)
    {
        return slot >= 0xC0 || slot == 0x69 || slot == 0x78;
    }

    private static bool IsSpare(int slot)
    {
        return slot >= 0x01 && slot <= 0x1F && slot != 0x03 && slot != 0x09 && slot != 0x0A && slot != 0x0D;
    }

    private static byte[] MakeFont(int length, int height, int bytesPerRow)
    {
        var glyphs = new List<byte>();
        for (int slot = 1; slot <= 0xFF; slot++)
        {
            // Letters get a box with a stem and a tail below the baseline, spare slots 4 blank
            // bytes each for the size rebalancing, every other slot a blank cell.
            int width = IsLetter(slot) ? Math.Min(bytesPerRow * 8, height - 2) : IsSpare(slot) ? 1 : Math.Min(8, height / 2);
            int rows = IsSpare(slot) ? 4 : height;
            int rowBytes = IsLetter(slot) ? bytesPerRow : 1;
            var bitmap = new byte[rows * rowBytes];
            int baseline = height - 3;
            if (IsLetter(slot))
            {
                int stem = (slot % (width - 2)) + 1;
                for (int y = 2; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        bool box = y <= baseline && (y == 2 || y == baseline || x == 0 || x == width - 1);
                        bool ink = box || (x == stem && y > 2 && (y < baseline || slot % 2 == 0));
                        if (ink) bitmap[y * rowBytes + x / 8] |= (byte)(0x80 >> (x & 7));
                    }
            }
            glyphs.Add(0);
            foreach (int value in new[] { width, rows, width + 1, rowBytes }) glyphs.AddRange(BitConverter.GetBytes((uint)value));
            glyphs.AddRange(bitmap);
        }
        int block = length - 12 - 13 - glyphs.Count;
        if (block < 0) throw new InvalidOperationException("glyphs do not fit in " + length + " bytes");
        var data = new List<byte>(Encoding.ASCII.GetBytes("MFT\0"));
        data.AddRange(new byte[4]);
        data.AddRange(BitConverter.GetBytes((uint)block));
        data.AddRange(new byte[block + 13]);
        data.AddRange(glyphs);
        return data.ToArray();
    }
}
