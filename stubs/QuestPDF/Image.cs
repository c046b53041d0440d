// Stand-in for QuestPDF (not used here: paid licence), written from its callers in
// ElsaNix.Web.Application/src/Reporting; the pages are laid out with PDFsharp.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using PdfSharp.Drawing;

namespace QuestPDF.Infrastructure;

/// <summary>A raster image (PNG, JPEG or BMP) given as file bytes.</summary>
public sealed class Image
{
    private readonly byte[] data;
    private XImage? picture;

    private Image(byte[] data) => this.data = data;

    public static Image FromBinaryData(byte[] imageData) => new(imageData);

    internal XImage Picture => picture ??= XImage.FromStream(new MemoryStream(WidenGreyPng(data)));

    /// <summary>
    /// PDFsharp reads no grey PNG of fewer than 8 bits a pixel, which is what QRCoder writes; such an image
    /// (not interlaced) is rewritten with 8-bit greys. Any other file is returned as it is.
    /// </summary>
    private static byte[] WidenGreyPng(byte[] png)
    {
        if (png.Length < 33 || Encoding.ASCII.GetString(png, 12, 4) != "IHDR" || png[24] >= 8 || png[25] != 0 || png[28] != 0) return png;
        int width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)), depth = png[24];
        using var compressed = new MemoryStream();
        for (int at = 8; at + 8 <= png.Length; at += 12 + BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at)))
        {
            if (Encoding.ASCII.GetString(png, at + 4, 4) == "IDAT") compressed.Write(png, at + 8, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at)));
        }
        compressed.Position = 0;
        using var packed = new ZLibStream(compressed, CompressionMode.Decompress);
        int stride = (width * depth + 7) / 8, mask = (1 << depth) - 1;
        byte[] row = new byte[stride], previous = new byte[stride];
        using var pixels = new MemoryStream();
        using (var widened = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
        {
            for (int y = 0; y < height; y++)
            {
                int filter = packed.ReadByte();
                packed.ReadExactly(row);
                Unfilter(filter, row, previous);
                widened.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    int bit = x * depth;
                    widened.WriteByte((byte)(((row[bit / 8] >> (8 - depth - bit % 8)) & mask) * 255 / mask));
                }
                (row, previous) = (previous, row);
            }
        }
        byte[] header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        using var result = new MemoryStream();
        result.Write(png, 0, 8);
        WriteChunk(result, "IHDR", header);
        WriteChunk(result, "IDAT", pixels.ToArray());
        WriteChunk(result, "IEND", []);
        return result.ToArray();
    }

    /// <summary>Undoes a PNG row filter, with one byte a pixel as for depths under 8.</summary>
    private static void Unfilter(int filter, byte[] row, byte[] previous)
    {
        for (int i = 0; i < row.Length; i++)
        {
            int left = i > 0 ? row[i - 1] : 0, up = previous[i], upLeft = i > 0 ? previous[i - 1] : 0;
            int guess = left + up - upLeft;
            int paeth = Math.Abs(guess - left) <= Math.Abs(guess - up) && Math.Abs(guess - left) <= Math.Abs(guess - upLeft) ? left
                : Math.Abs(guess - up) <= Math.Abs(guess - upLeft) ? up : upLeft;
            row[i] += (byte)(filter switch { 1 => left, 2 => up, 3 => (left + up) / 2, 4 => paeth, _ => 0 });
        }
    }

    private static void WriteChunk(Stream output, string type, byte[] content)
    {
        byte[] typed = [.. Encoding.ASCII.GetBytes(type), .. content];
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, content.Length);
        output.Write(number);
        output.Write(typed);
        BinaryPrimitives.WriteUInt32BigEndian(number, Crc32(typed));
        output.Write(number);
    }

    private static uint Crc32(byte[] bytes)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in bytes)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        return ~crc;
    }
}
