/*
 * Makes synthetic star frames and writes them to disk for the image-analysis tests. Stars fills
 * every pixel with background plus Gaussian noise, then adds each star's Gaussian profile. Grid
 * gives it an evenly spaced star list. WriteFits builds 80-character header cards, pads them to
 * 2880-byte blocks and appends big-endian samples. WriteXisf writes a signature, a length, an XML
 * header and little-endian 16-bit samples at the offset the header names.
 */
using System.Buffers.Binary;
using System.Text;
using JALVOTRO.AstroPM.Services;

namespace JALVOTRO.AstroPM.Tests;

/// <summary>Synthetic frames for the image-analysis tests: Gaussian stars on a noisy background, and FITS/XISF writers.</summary>
internal static class SyntheticFrames
{
    /// <summary>A frame in [0, 1] with a background, Gaussian noise and the given stars (x, y, sigma, amplitude).</summary>
    public static float[] Stars(int w, int h, IEnumerable<(double X, double Y, double Sigma, double Amp)> stars,
                                double background = 0.1, double noise = 0.002, int seed = 1, Func<int, int, double>? backgroundAt = null)
    {
        var rng = new Random(seed);
        var px = new float[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // This is the Box–Muller transform: two uniform draws give one standard normal
                // sample. Using 1 - NextDouble keeps the log argument in (0, 1], which avoids
                // log(0).
                double g = Math.Sqrt(-2 * Math.Log(1 - rng.NextDouble())) * Math.Cos(2 * Math.PI * rng.NextDouble());
                // When backgroundAt is given, it replaces the constant background for each pixel.
                px[y * w + x] = (float)((backgroundAt?.Invoke(x, y) ?? background) + noise * g);
            }
        foreach (var (sx, sy, sigma, amp) in stars)
        {
            // Beyond 5 sigma the profile factor is below e^-12.5, so only a box of that radius is
            // drawn. For example, sigma 1.2 gives r = 6.
            int r = (int)Math.Ceiling(sigma * 5);
            // The box is clamped to the frame, so a star near an edge is cut off instead of
            // indexing outside the array. Adding stars can push pixels above the background range.
            for (int y = Math.Max(0, (int)sy - r); y <= Math.Min(h - 1, (int)sy + r); y++)
                for (int x = Math.Max(0, (int)sx - r); x <= Math.Min(w - 1, (int)sx + r); x++)
                    px[y * w + x] += (float)(amp * Math.Exp(-((x - sx) * (x - sx) + (y - sy) * (y - sy)) / (2 * sigma * sigma)));
        }
        return px;
    }

    /// <summary>A grid of stars over the frame with the sigma a function of position.</summary>
    public static List<(double X, double Y, double Sigma, double Amp)> Grid(int w, int h, int nx, int ny, Func<double, double, double> sigmaAt)
    {
        var list = new List<(double, double, double, double)>();
        for (int j = 0; j < ny; j++)
            for (int i = 0; i < nx; i++)
            {
                // Each star sits in the centre of its cell, shifted by 0.3 and 0.6 pixels. For
                // example, w = 100 and nx = 4 give x = 12.8, 37.8, 62.8 and 87.8.
                double x = (i + 0.5) * w / nx + 0.3, y = (j + 0.5) * h / ny + 0.6;
                list.Add((x, y, sigmaAt(x, y), 0.5));
            }
        return list;
    }

    public static ImageData ToImage(float[] px, int w, int h) =>
        new() { Pixels = px, Width = w, Height = h, OriginalWidth = w, OriginalHeight = h };

    private static byte[] Cards(IEnumerable<string> cards)
    {
        // END closes the header, and every card is padded to 80 characters.
        var all = cards.Append("END").Select(c => c.PadRight(80)).ToList();
        var text = string.Concat(all);
        // The text is rounded up to whole 2880-byte blocks; for example, 8 cards (640 characters)
        // become 2880.
        int padded = (text.Length + 2879) / 2880 * 2880;
        return Encoding.ASCII.GetBytes(text.PadRight(padded));
    }

    /// <summary>
    /// The key is left-aligned in 8 columns, followed by "= ", and the value is right-aligned in 20
    /// characters, so it ends at column 30.
    /// </summary>
    private static string Card(string key, string value) => $"{key,-8}= {value,20}";

    /// <summary>Writes a FITS file: 16-bit unsigned (BZERO 32768) or 32-bit float, with extra header cards.</summary>
    public static void WriteFits(string path, float[] px, int w, int h, bool float32, params (string Key, string Value)[] extra)
    {
        var cards = new List<string> { Card("SIMPLE", "T"), Card("BITPIX", float32 ? "-32" : "16"), Card("NAXIS", "2"),
                                       Card("NAXIS1", w.ToString()), Card("NAXIS2", h.ToString()) };
        // Samples are stored as signed 16-bit values, and BZERO 32768 shifts them back to 0–65535.
        if (!float32) { cards.Add(Card("BZERO", "32768")); cards.Add(Card("BSCALE", "1")); }
        // Each extra card ends in a "/ comment" tail, so a reader must strip it to get the value.
        cards.AddRange(extra.Select(e => Card(e.Key, e.Value) + " / a comment"));
        using var fs = File.Create(path);
        fs.Write(Cards(cards));
        var data = new byte[px.Length * (float32 ? 4 : 2)];
        for (int i = 0; i < px.Length; i++)
        {
            if (float32) BinaryPrimitives.WriteSingleBigEndian(data.AsSpan(i * 4), px[i]);
            else BinaryPrimitives.WriteInt16BigEndian(data.AsSpan(i * 2), (short)(Math.Clamp((int)Math.Round(px[i] * 65535), 0, 65535) - 32768));
        }
        fs.Write(data);
        // The data is padded to a 2880-byte boundary. The outer % 2880 gives zero padding when the
        // data is already aligned.
        fs.Write(new byte[(2880 - data.Length % 2880) % 2880]);
    }

    /// <summary>Writes an uncompressed 16-bit monochrome XISF file with FITS keywords.</summary>
    public static void WriteXisf(string path, float[] px, int w, int h, params (string Key, string Value)[] keywords)
    {
        // The XML is a local function so it can be rendered twice, first to measure its length and
        // then with the real data offset.
        string Xml(long offset) =>
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><xisf version=\"1.0\" xmlns=\"http://www.pixinsight.com/xisf\">" +
            $"<Image geometry=\"{w}:{h}:1\" sampleFormat=\"UInt16\" colorSpace=\"Gray\" location=\"attachment:{offset}:{px.Length * 2}\">" +
            string.Concat(keywords.Select(k => $"<FITSKeyword name=\"{k.Key}\" value=\"{k.Value}\" comment=\"\"/>")) +
            "</Image></xisf>";
        // The length is measured with a six-digit placeholder offset plus 16 spare bytes. The real
        // offset (16 + headerLen) fits within that, and PadRight fills the header to exactly
        // headerLen, so the data begins where the location attribute says.
        int headerLen = Encoding.UTF8.GetByteCount(Xml(100000)) + 16;
        long offset = 16 + headerLen;
        var header = Encoding.UTF8.GetBytes(Xml(offset).PadRight(headerLen));
        using var fs = File.Create(path);
        // The 16 bytes before the XML are the 8-byte signature and an 8-byte length field.
        fs.Write("XISF0100"u8);
        var len = new byte[8];
        // The length takes the first 4 bytes of the field, and the other 4 stay zero.
        BinaryPrimitives.WriteUInt32LittleEndian(len, (uint)header.Length);
        fs.Write(len);
        fs.Write(header);
        var data = new byte[px.Length * 2];
        for (int i = 0; i < px.Length; i++)
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(i * 2), (ushort)Math.Clamp((int)Math.Round(px[i] * 65535), 0, 65535));
        fs.Write(data);
    }
}
