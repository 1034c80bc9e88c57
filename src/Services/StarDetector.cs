using System;
using System.Collections.Generic;
using System.Linq;

namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// Finds stars in a single image and reports per-star measurements plus median HFR, FWHM,
/// eccentricity and fit quality. Positions and sizes are scaled back to full-resolution pixels by
/// subsampleStep.
/// </summary>
public static class StarDetector
{
    private const double DetectionSigma = 3.5;
    private const int MinStarPixels = 3;
    private const int MaxStarPixels = 500;
    private const double MaxStarEccentricity = 0.85;
    private const int BorderMargin = 5;
    private const int MaxStarsReturned = 5000;

    public static StarDetectionResult Detect(ImageData imageData, int subsampleStep,
        double detectionSigma = DetectionSigma)
    {
        var pixels = imageData.Pixels;
        int width = imageData.Width;
        int height = imageData.Height;
        int total = width * height;

        // Returns an empty result when the image is empty or the buffer is shorter than
        // Width*Height, so no index below can run past the end of the array.
        if (total == 0 || pixels.Length < total)
            return new StarDetectionResult();

        // Normalize pixels to 0.0-1.0 range.
        // Data already in 0-1 is kept as is. Other ranges (TIFF 16-bit, FITS floats)
        // are rescaled by their min/max. NaN/Infinity sanitized to 0.
        var norm = NormalizePixels(pixels, total);

        // Compute robust background using median + MAD
        ComputeBackgroundStats(norm, total, out double median, out double sigma);

        double threshold = median + detectionSigma * sigma;
        // Normalized data never exceeds 1.0, so a threshold at or above it would leave the mask
        // empty anyway.
        if (threshold >= 1.0)
            return new StarDetectionResult(); // nothing above saturation

        // Binary mask: pixels above detection threshold
        var mask = new bool[total];
        for (int i = 0; i < total; i++)
            mask[i] = norm[i] > threshold;

        // Connected component labeling (8-connectivity)
        var components = FindConnectedComponents(mask, width, height);

        // Measure each component that passes size filter
        var stars = new List<StarMeasurement>();

        foreach (var component in components)
        {
            // Components smaller than 3 pixels are treated as noise, and those larger than 500 as
            // extended objects or saturated blobs.
            if (component.Count < MinStarPixels || component.Count > MaxStarPixels)
                continue;

            // Compute background-subtracted weighted centroid
            double totalWeight = 0;
            double cx = 0, cy = 0;
            double peakFlux = 0;
            foreach (var (px, py) in component)
            {
                double val = norm[py * width + px] - median;
                // Only pixels above the background add weight, so the centroid is pulled toward
                // the bright core. A component whose pixels are all at or below the median is
                // dropped at the next check.
                if (val <= 0) continue;
                totalWeight += val;
                cx += val * px;
                cy += val * py;
                peakFlux = Math.Max(peakFlux, val);
            }
            if (totalWeight <= 0) continue;

            cx /= totalWeight;
            cy /= totalWeight;

            // Border exclusion
            if (cx < BorderMargin || cx >= width - BorderMargin ||
                cy < BorderMargin || cy >= height - BorderMargin)
                continue;

            // Compute HFR: half the total flux within radial distance
            var radialProfile = new List<(double dist, double flux)>(component.Count);
            foreach (var (px, py) in component)
            {
                double val = Math.Max(0, norm[py * width + px] - median);
                double dx = px - cx, dy = py - cy;
                radialProfile.Add((Math.Sqrt(dx * dx + dy * dy), val));
            }
            // The sort is needed because the cumulative scan below takes HFR as the first distance
            // at which the running flux reaches half the total.
            radialProfile.Sort((a, b) => a.dist.CompareTo(b.dist));

            double totalFlux = 0;
            foreach (var (_, flux) in radialProfile)
                totalFlux += flux;
            double halfFlux = totalFlux / 2;

            double cumFlux = 0;
            double hfr = 0;
            foreach (var (dist, flux) in radialProfile)
            {
                cumFlux += flux;
                if (cumFlux >= halfFlux)
                {
                    hfr = dist;
                    break;
                }
            }

            // FWHM estimate from intensity-weighted RMS radius
            double radialWeight = 0, radialSum = 0;
            foreach (var (px, py) in component)
            {
                double val = Math.Max(0, norm[py * width + px] - median);
                double dx = px - cx, dy = py - cy;
                radialWeight += val;
                radialSum += val * (dx * dx + dy * dy);
            }
            // For a circular Gaussian the mean squared radius is 2σ², so σ is the RMS radius over
            // √2, and 2.355 is the FWHM/σ ratio. For an RMS radius of 1.5 px the FWHM is about
            // 2.50 px.
            double fwhm = (radialWeight > 0 ? Math.Sqrt(radialSum / radialWeight / 2.0) : 0) * 2.355;

            // Eccentricity from intensity-weighted second moments
            double mu20 = 0, mu02 = 0, mu11 = 0;
            foreach (var (px, py) in component)
            {
                double val = Math.Max(0, norm[py * width + px] - median);
                double dx = px - cx, dy = py - cy;
                mu20 += val * dx * dx;
                mu02 += val * dy * dy;
                mu11 += val * dx * dy;
            }
            mu20 /= totalWeight;
            mu02 /= totalWeight;
            mu11 /= totalWeight;

            // Eigenvalues of second-moment matrix
            double trace = mu20 + mu02;
            double det = mu20 * mu02 - mu11 * mu11;
            // Clamping at zero absorbs tiny negative rounding errors for near-circular stars,
            // where the discriminant is almost zero.
            double discriminant = Math.Sqrt(Math.Max(0, (trace * trace / 4.0) - det));
            double eigenA = trace / 2.0 + discriminant; // major axis variance
            double eigenB = trace / 2.0 - discriminant; // minor axis variance

            double sigmaA = Math.Sqrt(Math.Max(eigenA, 0));
            double sigmaB = Math.Sqrt(Math.Max(eigenB, 0));
            // e = sqrt(1 - b²/a²). For sigmaA = 2 and sigmaB = 1, e is about 0.866, which is above
            // the 0.85 limit, so the star is rejected.
            double eccentricity = sigmaA > 1e-10
                ? Math.Sqrt(Math.Max(0, 1 - (sigmaB * sigmaB) / (sigmaA * sigmaA)))
                : 0;

            // Elongation angle from principal eigenvector
            double elongationAngle = 0.5 * Math.Atan2(2 * mu11, mu20 - mu02);

            // Reject very elongated (trailed/cosmic ray) or very small objects
            if (eccentricity > MaxStarEccentricity || hfr < 0.3 || fwhm < 0.5)
                continue;

            // Fit quality of a 2D Gaussian (major/minor axes + rotation angle)
            double fitQuality = ComputeGaussianR2(component, norm, width,
                median, cx, cy, peakFlux, sigmaA, sigmaB, elongationAngle);

            stars.Add(new StarMeasurement
            {
                CentroidX = cx * subsampleStep,
                CentroidY = cy * subsampleStep,
                HFR = hfr * subsampleStep,
                FWHM = fwhm * subsampleStep,
                Eccentricity = eccentricity,
                ElongationAngle = elongationAngle,
                Peak = peakFlux,
                PixelCount = component.Count,
                FitQuality = fitQuality,
            });
        }

        if (stars.Count == 0)
            return new StarDetectionResult { StarCount = 0 };

        // Keep only the brightest stars if too many were detected
        if (stars.Count > MaxStarsReturned)
        {
            // When the list is trimmed, the brightest peaks are kept, so the medians are biased
            // toward bright stars.
            stars = stars.OrderByDescending(s => s.Peak).Take(MaxStarsReturned).ToList();
        }

        // Compute per-sub medians
        return new StarDetectionResult
        {
            StarCount = stars.Count,
            MedianHFR = MedianOf(stars.Select(s => s.HFR)),
            MedianFWHM = MedianOf(stars.Select(s => s.FWHM)),
            MedianEccentricity = MedianOf(stars.Select(s => s.Eccentricity)),
            MedianFitQuality = MedianOf(stars.Select(s => s.FitQuality)),
            Stars = stars
        };
    }

    /// <summary>
    /// Normalizes pixel values to the 0.0-1.0 range.
    /// Data already within 0-1 is kept unchanged. Other ranges (e.g. TIFF 16-bit 0-65535,
    /// FITS floats) are rescaled using their min/max.
    /// </summary>
    private static float[] NormalizePixels(float[] pixels, int count)
    {
        float min = float.MaxValue, max = float.MinValue;

        for (int i = 0; i < count; i++)
        {
            float v = pixels[i];
            if (float.IsNaN(v) || float.IsInfinity(v)) continue;
            if (v < min) min = v;
            if (v > max) max = v;
        }

        // If already 0-1 range, just copy
        bool alreadyNormalized = min >= -0.01f && max <= 1.01f;

        float offset, scale;
        if (alreadyNormalized)
        {
            offset = 0f;
            scale = 1f;
        }
        else
        {
            // Different data range (TIFF 16-bit: 0-65535, FITS: arbitrary)
            offset = min;
            scale = max - min;
            // This guards against a constant image, where max-min would be zero and the division
            // would produce NaN.
            if (scale < 1e-10f) scale = 1f;
        }

        var result = new float[count];
        for (int i = 0; i < count; i++)
        {
            float v = pixels[i];
            if (float.IsNaN(v) || float.IsInfinity(v))
                result[i] = 0;
            else
                result[i] = alreadyNormalized ? v : (v - offset) / scale;
        }

        return result;
    }

    /// <summary>
    /// Estimates background median and noise sigma using MAD (Median Absolute Deviation).
    /// Uses a 16-bit histogram for O(n) median and MAD computation instead of sorting.
    /// </summary>
    private static void ComputeBackgroundStats(float[] pixels, int count,
        out double median, out double sigma)
    {
        // Values are quantized to 65536 levels, so the median and MAD have a resolution of
        // 1/65535.
        const int bins = 65536;
        var histogram = new int[bins];

        // Build 16-bit quantized histogram
        int validCount = 0;
        for (int i = 0; i < count; i++)
        {
            float v = pixels[i];
            if (float.IsNaN(v) || float.IsInfinity(v)) continue;
            int bin = Math.Clamp((int)(v * 65535f), 0, 65535);
            histogram[bin]++;
            validCount++;
        }

        if (validCount == 0)
        {
            // These fallback statistics are used when no finite pixels exist. With them the
            // threshold is 0.85 at sigma 3.5.
            median = 0.5;
            sigma = 0.1;
            return;
        }

        // Find median from CDF
        int cumHalf = validCount / 2;
        int cumSum = 0;
        int medianBin = 0;
        for (int i = 0; i < bins; i++)
        {
            cumSum += histogram[i];
            // The median is taken as the first bin whose cumulative count reaches half of the
            // finite pixels.
            if (cumSum >= cumHalf) { medianBin = i; break; }
        }
        median = medianBin / 65535.0;

        // Build histogram of absolute deviations from the median
        var madHistogram = new int[bins];
        for (int i = 0; i < bins; i++)
        {
            if (histogram[i] == 0) continue;
            // Deviations are measured from bin values, not raw pixels, so the MAD inherits the
            // same quantization.
            double value = i / 65535.0;
            double dist = Math.Abs(value - median);
            int bin = Math.Clamp((int)(dist * 65535), 0, 65535);
            madHistogram[bin] += histogram[i];
        }

        // Find MAD from its CDF
        cumSum = 0;
        int madBin = 0;
        for (int i = 0; i < bins; i++)
        {
            cumSum += madHistogram[i];
            if (cumSum >= cumHalf) { madBin = i; break; }
        }
        double mad = madBin / 65535.0;

        // 1.4826 converts MAD to sigma for Gaussian noise. For example, a MAD of 0.002 gives a
        // sigma of about 0.00297.
        sigma = mad * 1.4826; // scale MAD to estimate standard deviation
        // A MAD of zero, as in flat or heavily clipped backgrounds, would put the threshold at the
        // median itself. The 0.01 floor avoids that.
        if (sigma < 1e-10) sigma = 0.01;
    }

    /// <summary>
    /// Finds all connected components in a binary mask using BFS with 8-connectivity.
    /// </summary>
    private static List<List<(int x, int y)>> FindConnectedComponents(
        bool[] mask, int width, int height)
    {
        var labels = new int[width * height];
        var components = new List<List<(int, int)>>();
        var queue = new Queue<int>();

        for (int i = 0; i < mask.Length; i++)
        {
            if (!mask[i] || labels[i] != 0)
                continue;

            var component = new List<(int, int)>();
            queue.Enqueue(i);
            // Pixels are labeled when they are enqueued rather than when dequeued, so each pixel
            // enters the queue only once.
            labels[i] = components.Count + 1;

            while (queue.Count > 0)
            {
                int idx = queue.Dequeue();
                int x = idx % width;
                int y = idx / width;
                component.Add((x, y));

                // Check 8 neighbors
                for (int dy = -1; dy <= 1; dy++)
                {
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        if (dx == 0 && dy == 0) continue;
                        int nx = x + dx, ny = y + dy;
                        if (nx < 0 || nx >= width || ny < 0 || ny >= height) continue;
                        int nIdx = ny * width + nx;
                        if (mask[nIdx] && labels[nIdx] == 0)
                        {
                            // The label only marks a pixel as visited. Its value is never read
                            // back beyond being compared with zero.
                            labels[nIdx] = components.Count + 1;
                            queue.Enqueue(nIdx);
                        }
                    }
                }
            }

            components.Add(component);
        }

        return components;
    }

    /// <summary>
    /// Fits a 2D elliptical Gaussian to the star region and returns the R-squared
    /// goodness-of-fit. Supports rotation angle for accurate fitting of tilted stars.
    /// </summary>
    private static double ComputeGaussianR2(List<(int x, int y)> component, float[] norm,
        int width, double background, double centX, double centY,
        double peakFlux, double sigmaA, double sigmaB, double angle)
    {
        // Tiny sigmas would make invSig huge and the model a spike, so they are widened to 0.5 px.
        if (sigmaA < 0.1) sigmaA = 0.5;
        if (sigmaB < 0.1) sigmaB = 0.5;

        int height = norm.Length / width;
        double cosA = Math.Cos(angle);
        double sinA = Math.Sin(angle);
        double invSigA2 = 1.0 / (2.0 * sigmaA * sigmaA);
        double invSigB2 = 1.0 / (2.0 * sigmaB * sigmaB);

        // Use a generous window around the star for model evaluation
        int halfWin = Math.Max(3, (int)Math.Ceiling(Math.Max(sigmaA, sigmaB) * 3));
        int winX0 = Math.Max(0, (int)Math.Floor(centX) - halfWin);
        int winY0 = Math.Max(0, (int)Math.Floor(centY) - halfWin);
        int winX1 = Math.Min(width - 1, (int)Math.Ceiling(centX) + halfWin);
        int winY1 = Math.Min(height - 1, (int)Math.Ceiling(centY) + halfWin);

        double totalFlux = 0;
        int count = 0;

        // First pass: compute mean flux in the window for variance
        for (int y = winY0; y <= winY1; y++)
        {
            for (int x = winX0; x <= winX1; x++)
            {
                totalFlux += norm[y * width + x];
                count++;
            }
        }
        // Fewer than five pixels means the window was clipped too heavily for R² to mean anything.
        if (count < 5) return 0;

        double meanFlux = totalFlux / count;

        // Second pass: compute residual sum of squares and total sum of squares
        double ssResidual = 0;
        double ssTotal = 0;
        for (int y = winY0; y <= winY1; y++)
        {
            for (int x = winX0; x <= winX1; x++)
            {
                double obs = norm[y * width + x];
                double dx = x - centX;
                double dy = y - centY;
                // Rotate into star's principal axes
                double u = dx * cosA + dy * sinA;
                double v = -dx * sinA + dy * cosA;
                // The model uses the background-subtracted peak above the median, which matches
                // the way peakFlux was computed.
                double model = background + peakFlux * Math.Exp(-(u * u * invSigA2 + v * v * invSigB2));
                double residual = obs - model;
                ssResidual += residual * residual;
                ssTotal += (obs - meanFlux) * (obs - meanFlux);
            }
        }

        // A uniform window has no variance to explain, and it is scored as a perfect fit.
        if (ssTotal < 1e-20) return 1.0;
        return Math.Clamp(1.0 - ssResidual / ssTotal, 0, 1);
    }

    private static double MedianOf(IEnumerable<double> values)
    {
        var sorted = values.OrderBy(v => v).ToArray();
        if (sorted.Length == 0) return 0;
        int mid = sorted.Length / 2;
        // An even-length list is averaged over its two middle values.
        return sorted.Length % 2 != 0 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2.0;
    }
}
