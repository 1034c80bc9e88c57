using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Text;

namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// Reads the primary image of a FITS file (BITPIX 8, 16, 32, −32, −64, with BZERO/BSCALE),
/// subsampled to a maximum dimension the way <see cref="XisfReader"/> does. Integer samples are
/// normalised to [0, 1] over their full range (unsigned when BZERO shifts them so, as for 16-bit
/// camera frames); floating-point samples are kept as stored. Header cards are kept as
/// keyword → value, with string quotes and comments removed.
/// </summary>
public static class FitsReader
{
    private const int BlockSize = 2880;
    private const int CardSize = 80;

    public static ImageData? ReadThumbnail(string path, int maxDimension)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var card = new byte[CardSize];
        bool end = false, first = true;
        while (!end)
        {
            for (int c = 0; c < BlockSize / CardSize; c++)
            {
                if (fs.Read(card, 0, CardSize) < CardSize) return null;
                string text = Encoding.ASCII.GetString(card);
                string key = text[..8].Trim();
                if (first && key != "SIMPLE") return null;
                first = false;
                if (key == "END") { end = true; continue; }
                if (end || text.Length < 10 || text[8] != '=') continue;
                headers[key] = ParseValue(text[10..]);
            }
        }
        long dataStart = fs.Position;

        int bitpix = Int(headers, "BITPIX");
        int naxis = Int(headers, "NAXIS");
        int width = Int(headers, "NAXIS1"), height = Int(headers, "NAXIS2");
        int channels = naxis >= 3 ? Math.Max(1, Int(headers, "NAXIS3")) : 1;
        if (naxis < 2 || width <= 0 || height <= 0 || bitpix is not (8 or 16 or 32 or -32 or -64)) return null;
        double bzero = Num(headers, "BZERO", 0), bscale = Num(headers, "BSCALE", 1);
        int bytes = Math.Abs(bitpix) / 8;

        // Integer data: divide by the full range of the stored type, unsigned when BZERO shifts
        // the signed samples to start at 0 (BZERO 32768 for 16 bits, 2^31 for 32 bits).
        double range = bitpix switch
        {
            8 => 255.0,
            16 => bzero >= 32768 ? 65535.0 : 32767.0,
            32 => bzero >= 2147483648.0 ? 4294967295.0 : 2147483647.0,
            _ => 1.0,
        };

        int step = Math.Max(1, Math.Max(width, height) / Math.Max(1, maxDimension));
        int thumbW = (width + step - 1) / step, thumbH = (height + step - 1) / step;
        var pixels = new float[thumbW * thumbH];
        var row = new byte[(long)width * bytes];
        for (int ty = 0; ty < thumbH; ty++)
        {
            fs.Seek(dataStart + (long)ty * step * width * bytes, SeekOrigin.Begin);
            if (fs.Read(row, 0, row.Length) < row.Length) return null;
            for (int tx = 0; tx < thumbW; tx++)
            {
                var span = row.AsSpan(tx * step * bytes, bytes);
                double raw = bitpix switch
                {
                    8 => span[0],
                    16 => BinaryPrimitives.ReadInt16BigEndian(span),
                    32 => BinaryPrimitives.ReadInt32BigEndian(span),
                    -32 => BinaryPrimitives.ReadSingleBigEndian(span),
                    _ => BinaryPrimitives.ReadDoubleBigEndian(span),
                };
                double physical = bzero + bscale * raw;
                pixels[ty * thumbW + tx] = (float)(bitpix > 0 ? physical / range : physical);
            }
        }

        return new ImageData
        {
            Pixels = pixels,
            Width = thumbW,
            Height = thumbH,
            OriginalWidth = width,
            OriginalHeight = height,
            Channels = channels,
            Headers = headers,
        };
    }

    /// <summary>The value part of a card: a quoted string without its quotes (and '' as '), or the text before the comment.</summary>
    internal static string ParseValue(string field)
    {
        var t = field.TrimStart();
        if (t.StartsWith('\''))
        {
            var sb = new StringBuilder();
            for (int i = 1; i < t.Length; i++)
            {
                if (t[i] == '\'')
                {
                    if (i + 1 < t.Length && t[i + 1] == '\'') { sb.Append('\''); i++; continue; }
                    break;
                }
                sb.Append(t[i]);
            }
            return sb.ToString().Trim();
        }
        int slash = t.IndexOf('/');
        return (slash >= 0 ? t[..slash] : t).Trim();
    }

    private static int Int(Dictionary<string, string> h, string key) =>
        h.TryGetValue(key, out var v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0;

    private static double Num(Dictionary<string, string> h, string key, double fallback) =>
        h.TryGetValue(key, out var v) && double.TryParse(v.Replace('D', 'E'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : fallback;
}
