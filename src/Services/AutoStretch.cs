using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// Screen stretch for linear astro images: shadows clipped 2.8 MAD below the median and a
/// midtones transfer that brings the median to a target background (0.25 × the stretch factor).
/// </summary>
public static class AutoStretch
{
    /// <summary>An 8-bit greyscale bitmap of the image, stretched for display.</summary>
    public static BitmapSource CreateStretchedBitmap(ImageData data, double stretchFactor)
    {
        var px = data.Pixels;
        int n = Math.Min(px.Length, data.Width * data.Height);
        var sample = new float[Math.Min(n, 200_000)];
        int stride = Math.Max(1, n / Math.Max(1, sample.Length));
        int count = 0;
        float min = float.MaxValue, max = float.MinValue;
        for (int i = 0; i < n; i++)
        {
            float v = px[i];
            if (float.IsNaN(v) || float.IsInfinity(v)) continue;
            min = Math.Min(min, v); max = Math.Max(max, v);
            if (i % stride == 0 && count < sample.Length) sample[count++] = v;
        }
        if (count == 0 || max <= min) { min = 0; max = 1; }
        Array.Sort(sample, 0, count);
        double range = max - min;
        double median = count > 0 ? (sample[count / 2] - min) / range : 0.5;
        var dev = new double[count];
        for (int i = 0; i < count; i++) dev[i] = Math.Abs((sample[i] - min) / range - median);
        Array.Sort(dev);
        double mad = count > 0 ? dev[count / 2] * 1.4826 : 0;

        double shadows = Math.Clamp(median - 2.8 * mad, 0, 1);
        double target = Math.Clamp(0.25 * stretchFactor, 0.01, 0.99);
        double m = Mtf(target, Math.Clamp(median - shadows, 1e-6, 1));

        var bytes = new byte[data.Width * data.Height];
        for (int i = 0; i < n; i++)
        {
            double v = float.IsFinite(px[i]) ? (px[i] - min) / range : 0;
            v = Math.Clamp((v - shadows) / (1 - shadows), 0, 1);
            bytes[i] = (byte)Math.Round(Mtf(m, v) * 255);
        }
        var bmp = BitmapSource.Create(data.Width, data.Height, 96, 96, PixelFormats.Gray8, null, bytes, data.Width);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>Midtones transfer function: maps <paramref name="x"/> so that the midtone <paramref name="m"/> goes to 0.5.</summary>
    private static double Mtf(double m, double x) =>
        x <= 0 ? 0 : x >= 1 ? 1 : x == m ? 0.5 : (m - 1) * x / ((2 * m - 1) * x - m);
}
