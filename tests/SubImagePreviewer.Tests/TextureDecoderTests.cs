using System.Drawing;
using Xunit;

namespace SubImagePreviewer.Tests;

public class TextureDecoderTests : IDisposable
{
    private static readonly Color A = Color.FromArgb(128, 10, 20, 30), B = Color.FromArgb(255, 40, 50, 60);
    private readonly TestFiles files = new();

    public void Dispose() => files.Dispose();

    [Theory]
    [InlineData(2, 24, 0)]
    [InlineData(2, 32, 0x20)]
    [InlineData(10, 24, 0x20)]
    [InlineData(10, 32, 0)]
    public void Tga_ReadsRawAndRleInEitherRowOrder(byte type, byte depth, byte descriptor)
    {
        Color[] rows = { A, A, A, B };
        var stored = descriptor == 0x20 ? rows : rows.Skip(2).Concat(rows.Take(2)).ToArray();
        var data = type == 2 ? stored.SelectMany(c => TestFiles.Bgra(c, depth)) : Rle(stored, depth);
        using var bitmap = Load("a.tga", TestFiles.Tga(type, depth, descriptor, 2, 2, data));
        Assert.Equal(rows.Select(c => depth == 24 ? Color.FromArgb(255, c) : c).Select(c => c.ToArgb()), Row(bitmap, 0, 2).Concat(Row(bitmap, 1, 2)));
    }

    [Fact]
    public void Dxt1_DecodesFourAndThreeColourBlocksAndCutsEdgeBlocks()
    {
        byte[] blocks = { 0x00, 0xF8, 0x1F, 0x00, 0xE4, 0, 0, 0, 0x1F, 0x00, 0x00, 0xF8, 0x03, 0x02, 0, 0 };
        using var bitmap = Load("a.dds", TestFiles.Dds(5, 3, "DXT1", 0, new uint[4], blocks));
        Assert.Equal(new Size(5, 3), bitmap.Size);
        Assert.Equal(new[] { Argb(255, 255, 0, 0), Argb(255, 0, 0, 255), Argb(255, 170, 0, 85), Argb(255, 85, 0, 170) }, Row(bitmap, 0, 4));
        Assert.Equal(0, bitmap.GetPixel(4, 0).A);
        Assert.Equal(Argb(255, 127, 0, 127), bitmap.GetPixel(4, 1).ToArgb());
        Assert.Equal(Argb(255, 0, 0, 255), bitmap.GetPixel(4, 2).ToArgb());
    }

    [Fact]
    public void Dxt3_ReadsFourBitAlphaAndAlwaysFourColours()
    {
        byte[] block = { 0xF0, 0x08, 0, 0, 0, 0, 0, 0, 0x1F, 0x00, 0x00, 0xF8, 0x34, 0, 0, 0 };
        using var bitmap = Load("a.dds", TestFiles.Dds(4, 4, "DXT3", 0, new uint[4], block));
        Assert.Equal(new[] { Argb(0, 0, 0, 255), Argb(255, 255, 0, 0), Argb(136, 170, 0, 85) }, Row(bitmap, 0, 3));
    }

    [Fact]
    public void Dxt5_InterpolatesAlphaInEightAndSixValueModes()
    {
        byte[] blocks =
        {
            210, 0, 0x88, 0x0E, 0, 0, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0, 0, 0, 0,
            50, 100, 0xAA, 0x0F, 0, 0, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0, 0, 0, 0,
        };
        using var bitmap = Load("a.dds", TestFiles.Dds(8, 4, "DXT5", 0, new uint[4], blocks));
        Assert.Equal(new[] { 210, 0, 180, 30, 60, 90, 0, 255 }, Enumerable.Range(0, 8).Select(x => (int)bitmap.GetPixel(x, 0).A));
    }

    [Theory]
    [InlineData(32, 0xFF000000u, new byte[] { 0x30, 0x20, 0x10, 0x80 }, 128)]
    [InlineData(24, 0u, new byte[] { 0x30, 0x20, 0x10 }, 255)]
    public void Masked_ExtractsChannelsByMask(int bits, uint alphaMask, byte[] pixel, int alpha)
    {
        using var bitmap = Load("a.dds", TestFiles.Dds(1, 1, "", bits, new[] { 0xFF0000u, 0xFF00u, 0xFFu, alphaMask }, pixel));
        Assert.Equal(Argb(alpha, 0x10, 0x20, 0x30), bitmap.GetPixel(0, 0).ToArgb());
    }

    [Fact]
    public void Load_RejectsBadHeadersFormatsAndShortData()
    {
        var dxt1 = TestFiles.Dds(5, 3, "DXT1", 0, new uint[4], new byte[8]);
        void Rejects<T>(string name, byte[] bytes, int at = 0, byte value = 0) where T : Exception
        {
            bytes = bytes.ToArray();
            if (at > 0)
                bytes[at] = value;
            Assert.Throws<T>(() => Load(name, bytes));
        }

        Rejects<NotSupportedException>("a.png", TestFiles.Gradient(2, 2));
        Rejects<NotSupportedException>("a.tga", TestFiles.Tga(2, 16, 0, 1, 1, new byte[2]));
        Rejects<InvalidDataException>("a.tga", TestFiles.Tga(2, 32, 0, 65535, 65535, new byte[4]));
        Rejects<InvalidDataException>("a.dds", dxt1, 3, (byte)'X');
        Rejects<InvalidDataException>("a.dds", dxt1, 4, 123);
        Rejects<InvalidDataException>("a.dds", dxt1, 76, 31);
        Rejects<NotSupportedException>("a.dds", dxt1, 87, (byte)'2');
        Rejects<NotSupportedException>("a.dds", TestFiles.Dds(1, 1, "", 16, new uint[4], new byte[2]));
        Rejects<EndOfStreamException>("a.dds", dxt1);
    }

    private Bitmap Load(string name, byte[] bytes) => TextureDecoder.Load(files.Write(name, bytes));

    private static int Argb(int a, int r, int g, int b) => Color.FromArgb(a, r, g, b).ToArgb();

    private static IEnumerable<int> Row(Bitmap bitmap, int y, int count) => Enumerable.Range(0, count).Select(x => bitmap.GetPixel(x, y).ToArgb());

    /// <summary>
    /// Equal neighbours become one run packet, every other pixel a raw packet of its own.
    /// </summary>
    private static IEnumerable<byte> Rle(Color[] pixels, int depth)
    {
        for (var i = 0; i < pixels.Length;)
        {
            var count = 1;
            while (i + count < pixels.Length && pixels[i + count] == pixels[i])
                count++;
            foreach (var value in new[] { (byte)(count > 1 ? 0x80 | count - 1 : 0) }.Concat(TestFiles.Bgra(pixels[i], depth)))
                yield return value;
            i += count;
        }
    }
}
