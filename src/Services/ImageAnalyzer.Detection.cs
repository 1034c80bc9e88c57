namespace JALVOTRO.AstroPM.Services;

/// <summary>The star profile a detection is refitted with; Auto keeps the detector's moment measurements.</summary>
public enum FitModel { Auto, Gaussian, Moffat4 }

/// <summary>Settings of a star extraction: the detection threshold in background sigmas and the profile fit.</summary>
public sealed record StarExtractorParams
{
    /// <summary>3.5σ detection with no profile refit.</summary>
    public static StarExtractorParams Defaults { get; } = new();

    public double Sigma { get; init; } = 3.5;
    public FitModel FitModel { get; init; } = FitModel.Auto;
}

public partial class StarDetectionResult
{
    /// <summary>Why no usable stars came out, or null when the detection succeeded.</summary>
    public string? FailReason { get; init; }
}

/// <summary>
/// The image analysis panel's entry points onto star detection. They all run
/// <see cref="StarDetector.Detect"/> on the working image (coordinates in its pixels) and may
/// refit each star with a Gaussian or a Moffat (β = 4) profile by least squares, which gives
/// FWHM and HFR from the fitted profile and R² as the fit quality.
/// </summary>
public static partial class ImageAnalyzer
{
    /// <summary>Detects stars at the given threshold (in background sigmas).</summary>
    public static StarDetectionResult DetectStars(ImageData data, double sigma)
    {
        var result = StarDetector.Detect(data, 1, sigma);
        return result.StarCount > 0 ? result : Summarize(new List<StarMeasurement>(), $"No stars found above {sigma:F1}σ.");
    }

    /// <summary>Refits the stars of a detection with the Moffat (β = 4) profile, keeping those with R² ≥ minR2.</summary>
    public static StarDetectionResult RefineStarsMoffat4(ImageData data, StarDetectionResult result, double minR2) =>
        Refit(data, result.Stars, FitModel.Moffat4, minR2);

    /// <summary>
    /// Detection with the given settings, keeping the brightest <paramref name="maxStars"/>; with
    /// <paramref name="refitOnly"/> the <paramref name="seedStars"/> are refitted instead of detecting again.
    /// </summary>
    public static StarDetectionResult DetectStarsVendor(ImageData data, StarExtractorParams parameters, int maxStars,
        IReadOnlyList<StarMeasurement>? seedStars = null, double minR2 = 0, bool refitOnly = false)
    {
        IReadOnlyList<StarMeasurement> stars;
        if (refitOnly && seedStars != null) stars = seedStars;
        else
        {
            var detected = DetectStars(data, parameters.Sigma);
            if (detected.StarCount == 0) return detected;
            stars = detected.Stars;
        }
        var brightest = stars.OrderByDescending(s => s.Peak).Take(Math.Max(1, maxStars)).ToList();
        return parameters.FitModel == FitModel.Auto ? Summarize(brightest, null) : Refit(data, brightest, parameters.FitModel, minR2);
    }

    /// <summary>Detection at <paramref name="detThreshSigma"/> with the fit model named as in the panel ("Auto", "Gaussian", "Moffat4").</summary>
    public static StarDetectionResult RunStarDetection(ImageData data, float detThreshSigma, string fitModel, float psfR2)
    {
        var model = Enum.TryParse<FitModel>(fitModel, true, out var m) ? m : FitModel.Auto;
        return DetectStarsVendor(data, StarExtractorParams.Defaults with { Sigma = detThreshSigma, FitModel = model },
            int.MaxValue, minR2: model == FitModel.Auto ? 0 : psfR2);
    }

    private static StarDetectionResult Summarize(List<StarMeasurement> stars, string? failReason) => new()
    {
        Stars = stars,
        StarCount = stars.Count,
        MedianHFR = Median(stars.Select(s => s.HFR)),
        MedianFWHM = Median(stars.Select(s => s.FWHM)),
        MedianEccentricity = Median(stars.Select(s => s.Eccentricity)),
        MedianFitQuality = Median(stars.Select(s => s.FitQuality)),
        FailReason = failReason,
    };

    // ── Profile fit ──

    private static StarDetectionResult Refit(ImageData data, IReadOnlyList<StarMeasurement> stars, FitModel model, double minR2)
    {
        var fitted = new List<StarMeasurement>();
        foreach (var s in stars)
        {
            var fit = FitProfile(data, s, model);
            if (fit is not { } f || f.R2 < minR2) continue;
            fitted.Add(s with { CentroidX = f.X, CentroidY = f.Y, FWHM = f.Fwhm, HFR = f.Hfr, FitQuality = f.R2 });
        }
        return fitted.Count > 0 ? Summarize(fitted, null)
            : Summarize(fitted, $"No star fitted the {model} profile with R² ≥ {minR2:F2}.");
    }

    /// <summary>
    /// Least-squares fit (Levenberg–Marquardt) of amplitude, centre and width of a circular
    /// profile over a window around the star, on the window's border median as background.
    /// </summary>
    private static (double X, double Y, double Fwhm, double Hfr, double R2)? FitProfile(ImageData data, StarMeasurement star, FitModel model)
    {
        int w = data.Width, h = data.Height;
        int half = Math.Clamp((int)Math.Ceiling(Math.Max(star.FWHM, 2) * 2), 4, 25);
        int x0 = (int)Math.Round(star.CentroidX) - half, y0 = (int)Math.Round(star.CentroidY) - half;
        if (x0 < 0 || y0 < 0 || x0 + 2 * half >= w || y0 + 2 * half >= h) return null;
        int n = 2 * half + 1;
        var obs = new double[n * n];
        var border = new List<double>();
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
            {
                obs[j * n + i] = data.Pixels[(y0 + j) * w + x0 + i];
                if (i == 0 || j == 0 || i == n - 1 || j == n - 1) border.Add(obs[j * n + i]);
            }
        double bg = Median(border);
        double peak = obs.Max() - bg;
        if (peak <= 0) return null;

        // Parameters: amplitude, centre x, centre y (window pixels), width (σ or α).
        double width0 = Math.Max(0.5, star.FWHM / (model == FitModel.Moffat4 ? 2 * Math.Sqrt(Math.Pow(2, 0.25) - 1) : 2.3548));
        var p = new[] { peak, star.CentroidX - x0, star.CentroidY - y0, width0 };
        double Model(double[] q, int i, int j)
        {
            double r2 = ((i - q[1]) * (i - q[1]) + (j - q[2]) * (j - q[2])) / (q[3] * q[3]);
            return q[0] * (model == FitModel.Moffat4 ? Math.Pow(1 + r2, -4) : Math.Exp(-0.5 * r2));
        }
        double Cost(double[] q)
        {
            double c = 0;
            for (int j = 0; j < n; j++) for (int i = 0; i < n; i++) { double d = obs[j * n + i] - bg - Model(q, i, j); c += d * d; }
            return c;
        }

        double lambda = 1e-3, cost = Cost(p);
        for (int iter = 0; iter < 50; iter++)
        {
            var jtj = new double[4, 4];
            var jtr = new double[4];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    double f = Model(p, i, j), res = obs[j * n + i] - bg - f;
                    var grad = new double[4];
                    for (int k = 0; k < 4; k++)
                    {
                        double step = Math.Max(1e-6, Math.Abs(p[k]) * 1e-6);
                        var q = (double[])p.Clone();
                        q[k] += step;
                        grad[k] = (Model(q, i, j) - f) / step;
                    }
                    for (int a = 0; a < 4; a++)
                    {
                        jtr[a] += grad[a] * res;
                        for (int b = 0; b < 4; b++) jtj[a, b] += grad[a] * grad[b];
                    }
                }
            bool improved = false, converged = false;
            while (lambda < 1e8)
            {
                var m = (double[,])jtj.Clone();
                for (int a = 0; a < 4; a++) m[a, a] *= 1 + lambda;
                var delta = Solve4(m, jtr);
                if (delta == null) break;
                var q = new double[4];
                for (int k = 0; k < 4; k++) q[k] = p[k] + delta[k];
                q[3] = Math.Abs(q[3]);
                double c = q[3] > 0.1 ? Cost(q) : double.MaxValue;
                if (c < cost)
                {
                    converged = cost - c < 1e-12 * Math.Max(1, cost);
                    p = q; cost = c; lambda *= 0.3; improved = true;
                    break;
                }
                lambda *= 10;
            }
            if (!improved || converged) break;
        }

        double mean = obs.Average(), ssTot = obs.Sum(v => (v - mean) * (v - mean));
        double r2Fit = ssTot > 0 ? Math.Clamp(1 - cost / ssTot, 0, 1) : 0;
        double fwhm = model == FitModel.Moffat4 ? 2 * p[3] * Math.Sqrt(Math.Pow(2, 0.25) - 1) : 2.3548 * p[3];
        double hfr = model == FitModel.Moffat4 ? p[3] * Math.Sqrt(Math.Pow(2, 1.0 / 3) - 1) : 1.1774 * p[3];
        if (p[1] < 0 || p[1] > n - 1 || p[2] < 0 || p[2] > n - 1) return null;
        return (p[1] + x0, p[2] + y0, fwhm, hfr, r2Fit);
    }

    /// <summary>Solves a 4×4 linear system by Gaussian elimination with partial pivoting; null when singular.</summary>
    private static double[]? Solve4(double[,] a, double[] b)
    {
        var m = (double[,])a.Clone();
        var x = (double[])b.Clone();
        for (int c = 0; c < 4; c++)
        {
            int pivot = c;
            for (int r = c + 1; r < 4; r++) if (Math.Abs(m[r, c]) > Math.Abs(m[pivot, c])) pivot = r;
            if (Math.Abs(m[pivot, c]) < 1e-300) return null;
            for (int k = 0; k < 4; k++) (m[c, k], m[pivot, k]) = (m[pivot, k], m[c, k]);
            (x[c], x[pivot]) = (x[pivot], x[c]);
            for (int r = c + 1; r < 4; r++)
            {
                double f = m[r, c] / m[c, c];
                for (int k = c; k < 4; k++) m[r, k] -= f * m[c, k];
                x[r] -= f * x[c];
            }
        }
        for (int r = 3; r >= 0; r--)
        {
            for (int k = r + 1; k < 4; k++) x[r] -= m[r, k] * x[k];
            x[r] /= m[r, r];
        }
        return x;
    }
}
