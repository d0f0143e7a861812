/*
 * Decodes TGA and DDS texture files into GDI+ bitmaps. Load picks a decoder by file extension.
 * Each decoder parses its header and fills a BGRA byte buffer sized by PixelBufferLength, four
 * bytes per pixel in row order. CreateBitmap then copies that buffer into a 32-bit ARGB Bitmap,
 * flipping rows for bottom-up TGA images. DDS block-compressed data goes through DecodeDxt, which
 * uses BuildColors, Mix and Dxt5Alpha to expand each 4x4 block.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
namespace SubImagePreviewer;

internal static class TextureDecoder
{
    public static Bitmap Load(string path)
    {
        // The extension is lowercased, so ".TGA" and ".Dds" are accepted too. The stream is
        // disposed when Load returns, which is fine because CreateBitmap copies the pixels into
        // the bitmap's own memory.
        string extension = Path.GetExtension(path).ToLowerInvariant();
        using FileStream stream = File.OpenRead(path);
        using BinaryReader reader = new(stream);
        return extension switch
        {
            ".tga" => LoadTga(reader),
            ".dds" => LoadDds(reader),
            _ => throw new NotSupportedException("Only .dds and .tga files are supported.")
        };
    }

    private static Bitmap LoadTga(BinaryReader r)
    {
        byte idLength = r.ReadByte();
        byte colorMap = r.ReadByte();
        byte imageType = r.ReadByte();
        // Skips the 5-byte color map specification and then the X and Y origin fields, which are
        // not needed to place pixels.
        r.ReadBytes(5);
        r.ReadUInt16();
        r.ReadUInt16();
        ushort width = r.ReadUInt16();
        ushort height = r.ReadUInt16();
        byte depth = r.ReadByte();
        byte descriptor = r.ReadByte();
        // Type 2 is uncompressed true-color and type 10 is run-length encoded true-color;
        // color-mapped images are rejected.
        if (colorMap != 0 || (imageType != 2 && imageType != 10) || depth != 24 && depth != 32)
        {
            throw new NotSupportedException("Supported TGA format: 24/32-bit true-color, uncompressed or RLE.");
        }

        // Skips the image ID field so the reader sits at the first pixel.
        r.ReadBytes(idLength);
        byte[] pixels = new byte[PixelBufferLength(width, height)];
        // TGA stores pixels as B, G, R(, A), which is already the byte order of Format32bppArgb in
        // memory, so bytes are copied straight through. 24-bit pixels get alpha 255.
        void ReadPixel(int target)
        {
            pixels[target] = r.ReadByte();
            pixels[target + 1] = r.ReadByte();
            pixels[target + 2] = r.ReadByte();
            pixels[target + 3] = depth == 32 ? r.ReadByte() : (byte)255;
        }

        int total = width * height;
        int index = 0;
        while (index < total)
        {
            if (imageType == 2)
            {
                ReadPixel(index++ * 4);
                continue;
            }

            byte packet = r.ReadByte();
            // The low seven bits hold the length minus one, so a packet covers 1 to 128 pixels;
            // for example 0x83 is a run of 4 copies of one pixel, and 0x03 is 4 raw pixels.
            int count = (packet & 0x7f) + 1;
            if ((packet & 0x80) != 0)
            {
                byte b = r.ReadByte();
                byte g = r.ReadByte();
                byte red = r.ReadByte();
                byte a = depth == 32 ? r.ReadByte() : (byte)255;
                // The index < total bound cuts off a packet that would run past the last pixel.
                for (int i = 0; i < count && index < total; i++, index++)
                {
                    int target = index * 4;
                    pixels[target] = b;
                    pixels[target + 1] = g;
                    pixels[target + 2] = red;
                    pixels[target + 3] = a;
                }
            }
            else
            {
                for (int i = 0; i < count && index < total; i++)
                {
                    ReadPixel(index++ * 4);
                }
            }
        }

        // Descriptor bit 0x20 marks a top-left origin. When it is clear, rows are stored bottom-up
        // and must be flipped.
        return CreateBitmap(width, height, pixels, (descriptor & 0x20) == 0);
    }

    private static Bitmap LoadDds(BinaryReader r)
    {
        if (new string(r.ReadChars(4)) != "DDS ")
        {
            throw new InvalidDataException("Antet DDS invalid.");
        }

        // The header-size field must be 124. The magic and the header together occupy 128 bytes,
        // and pixel data starts right after.
        if (r.ReadUInt32() != 124)
        {
            throw new InvalidDataException("Format DDS necunoscut.");
        }

        uint flags = r.ReadUInt32();
        int height = (int)r.ReadUInt32();
        int width = (int)r.ReadUInt32();
        // Skips pitch, depth and mipmap count, then the 44 reserved bytes, so that the next read
        // is the pixel-format block.
        r.ReadUInt32();
        r.ReadUInt32();
        r.ReadUInt32();
        r.ReadBytes(44);

        uint pixelSize = r.ReadUInt32();
        uint pixelFlags = r.ReadUInt32();
        string fourCc = new(r.ReadChars(4));
        int bits = (int)r.ReadUInt32();
        uint redMask = r.ReadUInt32();
        uint greenMask = r.ReadUInt32();
        uint blueMask = r.ReadUInt32();
        uint alphaMask = r.ReadUInt32();
        // Skips the four caps fields and the trailing reserved field, 20 bytes in all.
        r.ReadBytes(20);

        if (pixelSize != 32)
        {
            throw new InvalidDataException("Pixel format DDS invalid.");
        }

        // This runs before either branch, so the dimensions are validated even for compressed
        // data. A width or height above int.MaxValue turns negative in the casts above and is
        // rejected here.
        int bufferLength = PixelBufferLength(width, height);
        byte[] output;
        // Flag 0x4 means the FourCC field names a compression format instead of bit masks.
        if ((pixelFlags & 0x4) != 0)
        {
            if (fourCc is not ("DXT1" or "DXT3" or "DXT5"))
            {
                throw new NotSupportedException($"DDS compression '{fourCc}' is not supported.");
            }

            output = DecodeDxt(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position)), width, height, fourCc);
        }
        else if (bits == 24 || bits == 32)
        {
            int bytesPerPixel = bits / 8;
            output = new byte[bufferLength];
            for (int i = 0; i < width * height; i++)
            {
                // 24-bit pixels are assembled little-endian from three bytes, so the masks apply
                // the same way as for 32-bit pixels.
                uint packed = bytesPerPixel == 4 ? r.ReadUInt32() : (uint)(r.ReadByte() | r.ReadByte() << 8 | r.ReadByte() << 16);
                output[i * 4 + 2] = Extract(packed, redMask);
                output[i * 4 + 1] = Extract(packed, greenMask);
                output[i * 4] = Extract(packed, blueMask);
                output[i * 4 + 3] = alphaMask == 0 ? (byte)255 : Extract(packed, alphaMask);
            }
        }
        else
        {
            throw new NotSupportedException($"{bits}-bit RGB DDS is not supported.");
        }

        return CreateBitmap(width, height, output, false);
    }

    /// <summary>
    /// The parameters are long so that width * height * 4 cannot overflow. For example, 65535 x
    /// 65535 gives about 17 billion, which exceeds Array.MaxLength and throws.
    /// </summary>
    private static int PixelBufferLength(long width, long height)
    {
        if (width <= 0 || height <= 0 || width * height * 4 > Array.MaxLength)
        {
            throw new InvalidDataException($"Invalid image dimensions {width}x{height}.");
        }

        return (int)(width * height * 4);
    }

    private static byte Extract(uint value, uint mask)
    {
        if (mask == 0)
        {
            return 0;
        }

        // The shift is the position of the mask's lowest set bit, and max is the mask's full value
        // once shifted down. For mask 0x00FF0000 the shift is 16 and max is 255, so the byte
        // passes through unchanged. For a 5-bit mask 0xF800, a field value of 31 scales to 255.
        int shift = 0;
        while (((mask >> shift) & 1) == 0) shift++;
        uint max = mask >> shift;
        return (byte)(((value & mask) >> shift) * 255 / max);
    }

    private static byte[] DecodeDxt(byte[] data, int width, int height, string format)
    {
        byte[] output = new byte[width * height * 4];
        int offset = 0;
        int bytesPerBlock = format == "DXT1" ? 8 : 16;
        // Blocks cover 4x4 pixels in row order. DXT1 blocks are 8 bytes; DXT3 and DXT5 add 8 bytes
        // of alpha before the color part.
        for (int by = 0; by < height; by += 4)
        for (int bx = 0; bx < width; bx += 4)
        {
            if (offset + bytesPerBlock > data.Length)
            {
                throw new EndOfStreamException("Incomplete DDS data.");
            }

            ulong alphaBits = 0;
            byte alpha0 = 255, alpha1 = 255;
            int colorOffset = offset;
            if (format == "DXT3")
            {
                alphaBits = BitConverter.ToUInt64(data, offset);
                colorOffset += 8;
            }
            else if (format == "DXT5")
            {
                alpha0 = data[offset];
                alpha1 = data[offset + 1];
                // Packs the 48 bits of 3-bit DXT5 alpha codes little-endian, so pixel p uses bits
                // 3p to 3p+2.
                for (int i = 0; i < 6; i++) alphaBits |= ((ulong)data[offset + 2 + i] << 8 * i);
                colorOffset += 8;
            }

            ushort c0 = BitConverter.ToUInt16(data, colorOffset);
            ushort c1 = BitConverter.ToUInt16(data, colorOffset + 2);
            uint indices = BitConverter.ToUInt32(data, colorOffset + 4);
            // DXT3 and DXT5 always use four-color mode. For DXT1, the order of c0 and c1 decides
            // the mode.
            Color[] colors = BuildColors(c0, c1, format != "DXT1");
            for (int p = 0; p < 16; p++)
            {
                int x = bx + (p % 4), y = by + p / 4;
                // Skips pixels of edge blocks that fall outside an image whose size is not a
                // multiple of 4.
                if (x >= width || y >= height) continue;
                Color color = colors[(indices >> p * 2) & 3];
                int target = (y * width + x) * 4;
                output[target] = color.B;
                output[target + 1] = color.G;
                output[target + 2] = color.R;
                output[target + 3] = format switch
                {
                    "DXT3" => (byte)(((alphaBits >> p * 4) & 0xf) * 17),
                    "DXT5" => Dxt5Alpha(alpha0, alpha1, (int)((alphaBits >> p * 3) & 7)),
                    _ => color.A,
                };
            }

            offset += bytesPerBlock;
        }

        return output;
    }

    private static Color[] BuildColors(ushort c0, ushort c1, bool forceFour)
    {
        // Expands each 565 channel to 8 bits by scaling; for example, a red field of 16 becomes 16
        // * 255 / 31 = 131.
        Color FromRgb565(ushort c) => Color.FromArgb(255, (c >> 11 & 31) * 255 / 31, (c >> 5 & 63) * 255 / 63, (c & 31) * 255 / 31);
        Color a = FromRgb565(c0), b = FromRgb565(c1);
        Color[] colors = new Color[4];
        colors[0] = a;
        colors[1] = b;
        // Four-color mode adds the two points at one third and two thirds between the endpoints.
        // Otherwise index 2 is the midpoint and index 3 is transparent black.
        if (c0 > c1 || forceFour)
        {
            colors[2] = Mix(a, b, 2, 1, 3);
            colors[3] = Mix(a, b, 1, 2, 3);
        }
        else
        {
            colors[2] = Mix(a, b, 1, 1, 2);
            colors[3] = Color.Transparent;
        }

        return colors;
    }

    /// <summary>
    /// Each channel is a weighted average; for example, R values 255 and 0 with weights 2, 1 and
    /// divisor 3 give 170. Alpha is always 255.
    /// </summary>
    private static Color Mix(Color a, Color b, int wa, int wb, int d) => Color.FromArgb(255,
        (a.R * wa + b.R * wb) / d, (a.G * wa + b.G * wb) / d, (a.B * wa + b.B * wb) / d);

    private static byte Dxt5Alpha(byte a0, byte a1, int code)
    {
        if (code == 0) return a0;
        if (code == 1) return a1;
        // When a0 > a1, codes 2 to 7 give six evenly spaced values; with a0 = 255, a1 = 0 and code
        // 2 this is 6 * 255 / 7 = 218. Otherwise codes 2 to 5 give four values, and codes 6 and 7
        // are fixed at 0 and 255.
        if (a0 > a1) return (byte)(((8 - code) * a0 + (code - 1) * a1) / 7);
        if (code <= 5) return (byte)(((6 - code) * a0 + (code - 1) * a1) / 5);
        return code == 6 ? (byte)0 : (byte)255;
    }

    private static Bitmap CreateBitmap(int width, int height, byte[] bgra, bool flipVertical)
    {
        Bitmap bitmap = new(width, height, PixelFormat.Format32bppArgb);
        BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        // Rows are copied one at a time because Stride can be larger than width * 4. When
        // flipping, destination row y takes source row height - 1 - y.
        for (int y = 0; y < height; y++)
        {
            int row = flipVertical ? height - 1 - y : y;
            Marshal.Copy(bgra, row * width * 4, data.Scan0 + y * data.Stride, width * 4);
        }

        bitmap.UnlockBits(data);
        return bitmap;
    }
}
