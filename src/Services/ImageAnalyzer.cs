using System.Linq;
using JALVOTRO.AstroPM;

namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// Analyzes the star data detected by StarDetector for optical issues: tilt, vignetting, collimation and exposure.
/// Divides the image into a 3×3 grid and computes per-zone statistics.
/// </summary>
public static partial class ImageAnalyzer
{
    /// <summary>
    /// Row-major order: index is row * 3 + col, matching BinStarsIntoZones and the gx/gy grid
    /// coordinates used in the tilt fit.
    /// </summary>
    private static readonly string[] ZoneNames =
    {
        "Top-Left",    "Top-Center",    "Top-Right",
        "Mid-Left",    "Center",        "Mid-Right",
        "Bot-Left",    "Bot-Center",    "Bot-Right"
    };

    /// <summary>
    /// Each ring covers a fifth of the normalised radius, where 1.0 is the half-diagonal, so the
    /// corner pixels fall in the Edge ring.
    /// </summary>
    private static readonly string[] RingNames =
    {
        "Center (0-20%)", "Inner (20-40%)", "Mid (40-60%)",
        "Outer (60-80%)", "Edge (80-100%)"
    };

    // ── Tilt Analysis ────────────────────────────────────────────────────

    /// <summary>
    /// Detects optical tilt by fitting a linear plane through the per-zone
    /// median HFR of the 3×3 grid. Also computes per-zone elongation vectors
    /// (eccentricity-weighted mean of cos(2·(θ−φ)) per zone).
    /// The tilt score is the plane's corner peak-to-valley as a percentage of
    /// the global median HFR; the worst zone is the corner where the plane is highest.
    /// </summary>
    public static TiltResult AnalyzeTilt(IReadOnlyList<StarMeasurement> stars, int width, int height)
    {
        var zones = BinStarsIntoZones(stars, width, height);

        var zoneHFR = new double[9];
        var zoneCounts = new int[9];
        var elongationVectorMag = new double[9];

        double cx = width / 2.0;
        double cy = height / 2.0;

        for (int i = 0; i < 9; i++)
        {
            zoneCounts[i] = zones[i].Count;
            // Zones with fewer than two stars get HFR 0, and the plane fit and
            // InterpolateTiltSurface both treat a value of 0 or below as "no data".
            if (zones[i].Count < 2)
            {
                zoneHFR[i] = 0;
                continue;
            }

            zoneHFR[i] = Median(zones[i].Select(s => (double)s.HFR));

            // Per-zone elongation vector for quiver plot visualization
            if (zones[i].Count >= 3)
            {
                double sumCos2 = 0, sumW = 0;
                foreach (var s in zones[i])
                {
                    // Nearly round stars have no meaningful elongation angle, so they are skipped.
                    // cos(2·Δ) is +1 for radial elongation and −1 for tangential, and doubling the
                    // angle makes θ and θ+180° count the same.
                    if (s.Eccentricity < 0.15) continue;
                    double rPhi  = Math.Atan2(s.CentroidY - cy, s.CentroidX - cx);
                    double delta = s.ElongationAngle - rPhi;
                    double c2    = Math.Cos(2 * delta);
                    double w     = s.Eccentricity;
                    sumCos2 += c2 * w;
                    sumW    += w;
                }
                // The result lies in [−1, 1]. A zone where every star was skipped stays 0.
                elongationVectorMag[i] = sumW > 0 ? sumCos2 / sumW : 0;
            }
        }

        // ── Linear tilt plane fit ───────────────────────────────────────────
        // Model HFR = a + b·x + d·y with grid coordinates x,y ∈ {-1,0,+1}:
        // left→right gives x, top→bottom gives y. Zones without a valid
        // HFR are left out of the fit.
        var gx = new double[] { -1,  0, +1, -1, 0, +1, -1, 0, +1 };
        var gy = new double[] { -1, -1, -1,  0, 0,  0, +1, +1, +1 };

        double sumX = 0, sumY = 0, sumXY = 0, sumX2 = 0, sumY2 = 0;
        double sumz = 0, sumXz = 0, sumYz = 0;
        int n = 0;
        for (int i = 0; i < 9; i++)
        {
            if (zoneHFR[i] <= 0) continue;
            sumX  += gx[i];
            sumY  += gy[i];
            sumXY += gx[i] * gy[i];
            sumX2 += gx[i] * gx[i];
            sumY2 += gy[i] * gy[i];
            sumXz += gx[i] * zoneHFR[i];
            sumYz += gy[i] * zoneHFR[i];
            sumz  += zoneHFR[i];
            n++;
        }

        // Slopes solve the centred normal equations; with a full grid this reduces to Σxz/Σx².
        // Example with a full grid: columns of 2, 3 and 4 give Σxz = 3·(4−2) = 6
        // and Σx² = 6, so b = 1 HFR per grid unit.
        double sxx = n > 0 ? sumX2 - sumX * sumX / n : 0;
        double syy = n > 0 ? sumY2 - sumY * sumY / n : 0;
        double sxy = n > 0 ? sumXY - sumX * sumY / n : 0;
        double sxz = n > 0 ? sumXz - sumX * sumz / n : 0;
        double syz = n > 0 ? sumYz - sumY * sumz / n : 0;
        double det = sxx * syy - sxy * sxy;
        // Zones on one line, such as a single row or column, leave the plane open, so only one
        // slope is fitted and the other is 0.
        double b  = det > 1e-9 ? (sxz * syy - syz * sxy) / det : sxx > 1e-9 ? sxz / sxx : 0;  // ∂HFR/∂x (px HFR per unit)
        double d  = det > 1e-9 ? (syz * sxx - sxz * sxy) / det : sxx <= 1e-9 && syy > 1e-9 ? syz / syy : 0;  // ∂HFR/∂y
        // With no valid zones the intercept falls back to 1, so the corner plane stays flat at 1
        // and the tilt score depends only on the global median.
        double a  = n > 0 ? (sumz - b * sumX - d * sumY) / n : 1;   // intercept at the grid centre

        // Plane evaluated at each corner (x,y = ±1)
        var planeCorner = new double[]
        {
            a + b * -1 + d * -1,   // TL
            a + b * +1 + d * -1,   // TR
            a + b * -1 + d * +1,   // BL
            a + b * +1 + d * +1    // BR
        };

        // Plane evaluated at each edge midpoint
        var planeEdge = new double[]
        {
            a + d * -1,   // Top
            a + b * +1,   // Right
            a + d * +1,   // Bottom
            a + b * -1    // Left
        };

        // Maps the planeCorner order (TL, TR, BL, BR) onto zone indices, so both arrays must keep
        // the same corner order.
        var corners = new[] { 0, 2, 6, 8 }; // top-left, top-right, bottom-left, bottom-right
        double planeCornerMax = System.Linq.Enumerable.Max(planeCorner);
        double planeCornerMin = System.Linq.Enumerable.Min(planeCorner);
        // IndexOf returns the first match, so on a flat plane every corner ties and Top-Left is
        // reported.
        int worstCornerIdx = Array.IndexOf(planeCorner, planeCornerMax);
        int worstZone = corners[worstCornerIdx];

        double globalMedianHFR = Median(stars.Select(s => (double)s.HFR));
        // Example: plane corners ranging from 2.0 to 2.6 with a global median HFR of 2.0 give (0.6
        // / 2.0)·100 = 30.
        double tiltScore = globalMedianHFR > 0
            ? (planeCornerMax - planeCornerMin) / globalMedianHFR * 100
            : 0;

        return new TiltResult(
            zoneHFR,
            zoneCounts,
            tiltScore,
            ZoneNames[worstZone],
            ZoneNames,
            elongationVectorMag,
            planeCorner,
            planeEdge,
            b,
            d,
            a);
    }

    // ── Vignetting Analysis ──────────────────────────────────────────────

    /// <summary>
    /// Detects vignetting by comparing background faintness at center vs edges.
    /// Builds a background faintness map across 5 concentric rings.
    /// </summary>
    public static VignetteResult AnalyzeVignetting(float[] pixels, int width, int height)
    {
        double cx = width / 2.0;
        double cy = height / 2.0;
        // The half-diagonal, which makes r reach exactly 1.0 only at the image corners.
        double maxRadius = Math.Sqrt(cx * cx + cy * cy);

        // Sample background pixels in concentric rings
        var ringPixels = new List<double>[5];
        for (int i = 0; i < 5; i++)
            ringPixels[i] = new List<double>();

        // Sample every 4th pixel for speed
        for (int y = 0; y < height; y += 4)
        {
            for (int x = 0; x < width; x += 4)
            {
                double dx = x - cx, dy = y - cy;
                double r = Math.Sqrt(dx * dx + dy * dy) / maxRadius;
                // The clamp puts r = 1.0 (the corner) into ring 4 instead of an out-of-range ring
                // 5.
                int ringIdx = Math.Min((int)(r * 5), 4);
                ringPixels[ringIdx].Add(pixels[y * width + x]);
            }
        }

        var ringMedians = new double[5];
        var ringCounts = new int[5];
        for (int i = 0; i < 5; i++)
        {
            ringCounts[i] = ringPixels[i].Count;
            // Rings with fewer than two samples keep a background of 0, which the score below
            // treats as missing.
            if (ringPixels[i].Count < 2) continue;

            // Use 25th percentile as a robust background estimate
            ringPixels[i].Sort();
            // Example: 100 sorted samples give index 25. The low quartile stays below star light
            // that a median could pick up.
            int q25idx = ringPixels[i].Count / 4;
            ringMedians[i] = ringPixels[i][q25idx];
        }

        // Vignetting score: how much darker are the corners vs center?
        double centerBg = ringMedians[0] > 0 ? ringMedians[0] : ringMedians.Where(v => v > 0).DefaultIfEmpty(1).Max();
        // A missing edge ring counts as 0, which gives a score of 100 when centerBg is positive.
        // The Max keeps the score at 0 or above when the edge is brighter than the centre.
        double edgeBg = ringMedians[4] > 0 ? ringMedians[4] : 0;
        double vignetteScore = centerBg > 0
            ? Math.Max(0, (1.0 - edgeBg / centerBg) * 100)
            : 0;

        // Build pixel profiles through center for charting
        int profileBins = 30;
        var horizontalProfile = BuildPixelProfile(pixels, width, height, profileBins, true);
        var verticalProfile = BuildPixelProfile(pixels, width, height, profileBins, false);

        return new VignetteResult(
            RingBgMedians: ringMedians,
            RingCounts: ringCounts,
            VignetteScore: vignetteScore,
            HasVignetting: vignetteScore > 15,
            HorizontalProfile: horizontalProfile,
            VerticalProfile: verticalProfile);
    }

    // ── Collimation Analysis ─────────────────────────────────────────────

    /// <summary>
    /// Analyzes collimation from opposing-zone eccentricity asymmetry and from
    /// the offset of a quality-weighted star centroid against the image centre.
    /// Stars are weighted by sharpness (1/HFR), roundness (1/eccentricity)
    /// and peak brightness.
    /// </summary>
    public static CollimationResult AnalyzeCollimation(
        IReadOnlyList<StarMeasurement> stars, int width, int height)
    {
        var zones = BinStarsIntoZones(stars, width, height);

        var zoneEcc = new double[9];
        var zoneCounts = new int[9];

        for (int i = 0; i < 9; i++)
        {
            zoneCounts[i] = zones[i].Count;
            // Zones with fewer than two stars report eccentricity 0; pairs with such a zone are
            // left out of the asymmetries below.
            zoneEcc[i] = zones[i].Count >= 2
                ? Median(zones[i].Select(s => (double)s.Eccentricity))
                : 0;
        }

        // Opposing corner asymmetry
        double Asym(int a, int b) => zoneCounts[a] >= 2 && zoneCounts[b] >= 2 ? Math.Abs(zoneEcc[a] - zoneEcc[b]) : 0;
        double diag1 = Asym(0, 8); // TL vs BR
        double diag2 = Asym(2, 6); // TR vs BL
        double horiz = Asym(3, 5); // ML vs MR
        double vert = Asym(1, 7); // Top vs Bot
        double maxAsymmetry = new[] { diag1, diag2, horiz, vert }.Max();

        // Zone with the highest eccentricity
        int worstZone = 0;
        // Strictly greater, so on ties the lowest zone index wins, and Top-Left wins when all
        // values are 0.
        for (int i = 1; i < 9; i++)
            if (zoneEcc[i] > zoneEcc[worstZone]) worstZone = i;

        // ── Weighted optical centre ─────────────────────────────────────
        double imgCX = width / 2.0;
        double imgCY = height / 2.0;
        double opticalCX = imgCX;
        double opticalCY = imgCY;
        double offsetPx = 0;
        double offsetPct = 0;
        string offsetDirection = "Centered";
        double totalWeight = 0, sumWX = 0, sumWY = 0;

        foreach (var s in stars)
        {
            // The floors keep each factor finite for zero HFR, eccentricity or peak. Example: HFR
            // 2, eccentricity 0.1 and peak 1000 give 0.5·10·1000 = 5000.
            double sharpness = 1.0 / Math.Max(s.HFR, 0.1);
            double roundness = 1.0 / Math.Max(s.Eccentricity, 0.01);
            double brightness = Math.Max(s.Peak, 0.001);
            double weight = sharpness * roundness * brightness;
            sumWX += weight * s.CentroidX;
            sumWY += weight * s.CentroidY;
            totalWeight += weight;
        }

        // With no stars the optical centre stays at the image centre and the direction stays
        // "Centered".
        if (totalWeight > 0)
        {
            opticalCX = sumWX / totalWeight;
            opticalCY = sumWY / totalWeight;
            double dx = opticalCX - imgCX;
            double dy = opticalCY - imgCY;
            offsetPx = Math.Sqrt(dx * dx + dy * dy);
            double halfDiag = Math.Sqrt(imgCX * imgCX + imgCY * imgCY);
            offsetPct = halfDiag > 0 ? offsetPx / halfDiag * 100 : 0;

            // Compass angle with up = N (image y axis points down)
            double angleDeg = Math.Atan2(-dy, dx) * 180.0 / Math.PI;
            if (angleDeg < 0) angleDeg += 360;

            string direction;
            // Eight 45° sectors, each centred on its compass point. The E sector wraps across 0°.
            if (angleDeg >= 337.5 || angleDeg < 22.5) direction = "E";
            else if (angleDeg < 67.5) direction = "NE";
            else if (angleDeg < 112.5) direction = "N";
            else if (angleDeg < 157.5) direction = "NW";
            else if (angleDeg < 202.5) direction = "W";
            else if (angleDeg < 247.5) direction = "SW";
            else if (angleDeg < 292.5) direction = "S";
            else direction = "SE";

            offsetDirection = direction;
            // Offsets under 0.5 % of the half-diagonal are reported as centred. Example: for
            // 6000×4000 the half-diagonal is about 3606 px, so the limit is about 18 px.
            if (offsetPct < 0.5)
                offsetDirection = "Centered";
        }

        return new CollimationResult(
            zoneEcc,
            zoneCounts,
            maxAsymmetry,
            ZoneNames[worstZone],
            ZoneNames,
            opticalCX,
            opticalCY,
            imgCX,
            imgCY,
            offsetPx,
            offsetPct,
            offsetDirection);
    }

    // ── Fine grid surface (20×20 = 400 points) ─────────────────────────────

    /// <summary>
    /// Builds a grid surface (default 20×20) for HFR and elongation alignment
    /// using Gaussian-weighted kernel averaging. Each grid point's value is the
    /// gaussian-weighted average of all stars: closer stars contribute more.
    ///
    /// Kernel: G(x,y) = exp(−((x−gx)² + (y−gy)²) / (2·σ²)) with distances
    /// normalised to the image width and height and σ = 1.2 / resolution.
    /// Stars with weight &lt; 0.001 are skipped.
    ///
    /// Elongation alignment per star is cos(2·(θ−φ)) weighted by eccentricity,
    /// where θ is the elongation angle and φ the radial angle from the image
    /// centre. Stars with eccentricity below 0.15 add no elongation.
    /// </summary>
    public static (double[,] HFR, double[,] Elong) BuildFineSurface(
        IReadOnlyList<StarMeasurement> stars, int width, int height, int resolution = 20)
    {
        var hfrGrid = new double[resolution, resolution];
        var elongGrid = new double[resolution, resolution];
        double globalCx = width / 2.0, globalCy = height / 2.0;
        // σ in normalised image units
        double sigma = 1.2 / resolution;
        // Distances are divided by width and height separately, so the kernel is round in
        // normalised units and stretched on non-square images.
        double sigma2 = sigma * sigma;

        for (int gy = 0; gy < resolution; gy++)
        {
            for (int gx = 0; gx < resolution; gx++)
            {
                double pointCX = (gx + 0.5) / resolution * width; // grid-point image centre
                double pointCY = (gy + 0.5) / resolution * height;

                double weightedHFR = 0, weightedElong = 0, totalWeight = 0;
                foreach (var s in stars)
                {
                    double dx = (s.CentroidX - pointCX) / width;
                    double dy = (s.CentroidY - pointCY) / height;
                    double d2 = dx * dx + dy * dy;
                    double w = Math.Exp(-d2 / (2.0 * sigma2));
                    // The cut-off applies where d² > 2σ²·ln(1000) ≈ 13.8σ², at a distance of about
                    // 3.7σ. At resolution 20, σ = 0.06, which gives about 0.22 of the image.
                    if (w < 0.001) continue; // skip faint contributions

                    weightedHFR += s.HFR * w;

                    if (s.Eccentricity >= 0.15)
                    {
                        double rPhi = Math.Atan2(s.CentroidY - globalCy, s.CentroidX - globalCx);
                        double delta = s.ElongationAngle - rPhi;
                        // This is added only for eccentric stars, but the division below uses
                        // every star's weight, so round stars pull the elongation value toward 0.
                        weightedElong += Math.Cos(2 * delta) * s.Eccentricity * w;
                    }
                    totalWeight += w;
                }

                // Grid points with no star within the cut-off stay at 0 in both grids.
                if (totalWeight > 0)
                {
                    hfrGrid[gy, gx] = weightedHFR / totalWeight;
                    elongGrid[gy, gx] = weightedElong / totalWeight;
                }
            }
        }

        return (hfrGrid, elongGrid);
    }

    // ── Interpolated tilt surface ────────────────────────────────────────────

    /// <summary>
    /// Builds a smooth tilt surface by bilinear interpolation between the nine
    /// zone HFR values, placed at the zone centres (1/6, 1/2 and 5/6 of each axis).
    /// Positions outside the outer zone centres take the edge zone values.
    /// Zones without a valid HFR are filled with the mean of the valid zones.
    /// </summary>
    public static double[,] InterpolateTiltSurface(double[] zoneHFR, int resolution = 25)
    {
        var centresX = new double[] { 1.0 / 6, 0.5, 5.0 / 6 };
        var centresY = new double[] { 1.0 / 6, 0.5, 5.0 / 6 };

        // Copy zones and fill invalid with the mean of all valid zones
        var z = new double[9];
        Array.Copy(zoneHFR, z, 9);
        // With no valid zones every cell becomes 1, which gives a flat surface.
        double validMean = z.Where(v => v > 0).DefaultIfEmpty(1).Average();
        for (int i = 0; i < 9; i++) if (z[i] <= 0) z[i] = validMean;

        var grid = new double[3, 3];
        for (int row = 0; row < 3; row++)
            for (int col = 0; col < 3; col++)
                grid[row, col] = z[row * 3 + col];

        var surface = new double[resolution, resolution];
        for (int y = 0; y < resolution; y++)
        {
            // resolution must be at least 2. At 1 this is 0/0, which gives NaN.
            double py = (double)y / (resolution - 1);
            // The lower segment (rows 0–1) is used up to the middle centre, and the upper segment
            // (rows 1–2) beyond it.
            int row0 = py > centresY[1] ? 1 : 0;
            int row1 = row0 + 1;
            double ty = (py - centresY[row0]) / (centresY[row1] - centresY[row0]);
            // Clamping holds the edge zone value between the image border and the outer zone
            // centre. Example: py = 0 gives ty = (0 − 1/6)/(1/3) = −0.5, which is clamped to 0.
            ty = Math.Clamp(ty, 0, 1);

            for (int x = 0; x < resolution; x++)
            {
                double px = (double)x / (resolution - 1);
                int col0 = px > centresX[1] ? 1 : 0;
                int col1 = col0 + 1;
                double tx = (px - centresX[col0]) / (centresX[col1] - centresX[col0]);
                tx = Math.Clamp(tx, 0, 1);

                double top = grid[row0, col0] * (1 - tx) + grid[row0, col1] * tx;
                double bottom = grid[row1, col0] * (1 - tx) + grid[row1, col1] * tx;
                surface[y, x] = top * (1 - ty) + bottom * ty;
            }
        }
        return surface;
    }

    // ── Helpers ──────────────────────────────────────────────────────────

    private static List<StarMeasurement>[] BinStarsIntoZones(
        IReadOnlyList<StarMeasurement> stars, int width, int height)
    {
        var zones = new List<StarMeasurement>[9];
        for (int i = 0; i < 9; i++)
            zones[i] = new List<StarMeasurement>();

        double sectionW = width / 3.0;
        double sectionH = height / 3.0;

        foreach (var star in stars)
        {
            // The Min catches a centroid lying exactly on the right or bottom border, where the
            // division gives 3.
            int col = Math.Min((int)(star.CentroidX / sectionW), 2);
            int row = Math.Min((int)(star.CentroidY / sectionH), 2);
            zones[row * 3 + col].Add(star);
        }

        return zones;
    }

    private static double[] BuildPixelProfile(float[] pixels, int width, int height,
        int bins, bool horizontal)
    {
        var bgPixels = new List<float>[bins];
        for (int i = 0; i < bins; i++) bgPixels[i] = new List<float>();

        if (horizontal)
        {
            double binWidth = (double)width / bins;
            for (int y = 0; y < height; y += 3)
                for (int x = 0; x < width; x += 3)
                {
                    // The clamp catches rounding that would give bin == bins at the last column.
                    int bin = Math.Min((int)(x / binWidth), bins - 1);
                    bgPixels[bin].Add(pixels[y * width + x]);
                }
        }
        else
        {
            double binHeight = (double)height / bins;
            for (int y = 0; y < height; y += 3)
            {
                int bin = Math.Min((int)(y / binHeight), bins - 1);
                for (int x = 0; x < width; x += 3)
                    bgPixels[bin].Add(pixels[y * width + x]);
            }
        }

        var profile = new double[bins];
        for (int i = 0; i < bins; i++)
        {
            // Empty bins stay 0 and are still averaged into their neighbours during smoothing.
            if (bgPixels[i].Count == 0) continue;
            bgPixels[i].Sort();
            int q25 = bgPixels[i].Count / 4;
            profile[i] = bgPixels[i][q25];
        }

        // Smooth with 5-point moving average
        for (int pass = 0; pass < 3; pass++)
        {
            var smoothed = new double[bins];
            for (int i = 0; i < bins; i++)
            {
                int lo = Math.Max(0, i - 2);
                int hi = Math.Min(bins - 1, i + 2);
                double sum = 0;
                int count = 0;
                for (int j = lo; j <= hi; j++) { sum += profile[j]; count++; }
                smoothed[i] = sum / count;
            }
            profile = smoothed;
        }

        // Normalize to 0-1 range
        double max = profile.Max();
        if (max > 0)
            for (int i = 0; i < bins; i++)
                profile[i] /= max;

        return profile;
    }

    /// <summary>
    /// Build a pixel brightness profile along the horizontal or vertical
    /// axis at a FIXED perpendicular position. This avoids the artifact
    /// where stars at the image center inflate the vertical profile when
    /// averaging across the full Y range.
    /// </summary>
    public static double[] BuildPixelProfileAt(float[] pixels, int width, int height,
        int bins, bool horizontal, int fixedPosition, int bandWidth = 100)
    {
        var bgPixels = new List<float>[bins];
        for (int i = 0; i < bins; i++) bgPixels[i] = new List<float>();

        // Example: bandWidth 100 samples rows from fixedPosition−50 to fixedPosition+50, clipped
        // to the image.
        int halfBand = bandWidth / 2;

        if (horizontal)
        {
            // Sample pixels in a horizontal band around fixedY
            int yStart = Math.Max(0, fixedPosition - halfBand);
            int yEnd = Math.Min(height - 1, fixedPosition + halfBand);
            double binWidth = (double)width / bins;

            for (int y = yStart; y <= yEnd; y += 3)
                for (int x = 0; x < width; x += 3)
                {
                    int bin = Math.Min((int)(x / binWidth), bins - 1);
                    bgPixels[bin].Add(pixels[y * width + x]);
                }
        }
        else
        {
            // Sample pixels in a vertical band around fixedX
            int xStart = Math.Max(0, fixedPosition - halfBand);
            int xEnd = Math.Min(width - 1, fixedPosition + halfBand);
            double binHeight = (double)height / bins;

            for (int y = 0; y < height; y += 3)
            {
                int bin = Math.Min((int)(y / binHeight), bins - 1);
                for (int x = xStart; x <= xEnd; x += 3)
                    bgPixels[bin].Add(pixels[y * width + x]);
            }
        }

        var profile = new double[bins];
        for (int i = 0; i < bins; i++)
        {
            if (bgPixels[i].Count == 0) continue;
            bgPixels[i].Sort();
            int q25 = bgPixels[i].Count / 4;
            profile[i] = bgPixels[i][q25];
        }

        // Smooth with 5-point moving average
        for (int pass = 0; pass < 3; pass++)
        {
            var smoothed = new double[bins];
            for (int i = 0; i < bins; i++)
            {
                int lo = Math.Max(0, i - 2);
                int hi = Math.Min(bins - 1, i + 2);
                double sum = 0;
                int count = 0;
                for (int j = lo; j <= hi; j++) { sum += profile[j]; count++; }
                smoothed[i] = sum / count;
            }
            profile = smoothed;
        }

        // Normalize to 0-1 range
        double max = profile.Max();
        if (max > 0)
            for (int i = 0; i < bins; i++)
                profile[i] /= max;

        return profile;
    }

    private static double Median(IEnumerable<double> values)
    {
        var sorted = values.OrderBy(v => v).ToArray();
        // An empty input returns 0, which callers read as "no data".
        if (sorted.Length == 0) return 0;
        int mid = sorted.Length / 2;
        return sorted.Length % 2 == 0
            ? (sorted[mid - 1] + sorted[mid]) / 2.0
            : sorted[mid];
    }

    // ── Exposure / Saturation Analysis ─────────────────────────────────

    /// <summary>
    /// Analyzes exposure characteristics: saturation detection, background
    /// level, and bit depth inference. Returns a snapshot of how well the
    /// image uses the sensor's dynamic range.
    /// </summary>
    public static ExposureResult AnalyzeExposure(ImageData imageData, IReadOnlyList<StarMeasurement> stars)
    {
        float[] pixels = imageData.Pixels;
        int width = imageData.Width, height = imageData.Height;

        // Step 1: infer bit depth from max pixel value
        float maxPixel = float.MinValue;
        for (int i = 0; i < pixels.Length; i++)
        {
            float v = pixels[i];
            // NaN and infinite pixels are ignored. If every pixel is one of these, maxPixel stays
            // at float.MinValue and the bit depth is inferred as 32.
            if (!float.IsNaN(v) && !float.IsInfinity(v) && v > maxPixel)
                maxPixel = v;
        }

        int bitDepth = InferBitDepth(maxPixel, imageData.Headers);
        double saturationThreshold;
        switch (bitDepth)
        {
            case 8:  saturationThreshold = 255;   break;
            case 12: saturationThreshold = 4095;  break;
            case 14: saturationThreshold = 16383; break;
            case 16: saturationThreshold = 65535; break;
            // A bit depth of 32 means data normalised to 0–1, so saturation is 1.0 rather than an
            // integer ADU value.
            case 32: saturationThreshold = 1.0;   break;  // normalized float
            default: saturationThreshold = 65535;  break;
        }

        // Step 2: Build star exclusion mask (dilated by HFR radius * 2)
        var starMask = new bool[width * height];
        var starInfo = new List<ExposureStarInfo>(stars.Count);
        double minStarPeak = double.MaxValue;
        double maxStarPeak = double.MinValue;

        foreach (var star in stars)
        {
            double peak = star.Peak;
            if (peak < minStarPeak) minStarPeak = peak;
            if (peak > maxStarPeak) maxStarPeak = peak;

            // The radius is at least 3 px. Example: HFR 2.4 gives ceil(4.8) = 5.
            int radius = Math.Max(3, (int)Math.Ceiling(star.HFR * 2.0));
            int xc = (int)star.CentroidX;
            int yc = (int)star.CentroidY;
            int xMin = Math.Max(0, xc - radius);
            int xMax = Math.Min(width - 1, xc + radius);
            int yMin = Math.Max(0, yc - radius);
            int yMax = Math.Min(height - 1, yc + radius);

            for (int y = yMin; y <= yMax; y++)
            for (int x = xMin; x <= xMax; x++)
                starMask[y * width + x] = true;

            // NormalizedPeak needs the faintest star peak, so it is filled in below.
            starInfo.Add(new ExposureStarInfo(
                star.CentroidX, star.CentroidY, star.HFR, peak, 0));
        }

        // Resolve any infinite bounds
        if (minStarPeak == double.MaxValue) minStarPeak = 0;
        // With no stars the peak range defaults to 0 through 1.
        if (maxStarPeak == double.MinValue) maxStarPeak = 1;

        // Assign NormalizedPeak between the faintest star peak and the saturation level
        double normFloor = minStarPeak;
        double normCeil = saturationThreshold;
        double normRange = normCeil - normFloor;
        // This stops division by zero when the faintest star already sits at the saturation level.
        if (normRange < 1e-10) normRange = 1;

        int totalStars = stars.Count;
        for (int i = 0; i < starInfo.Count; i++)
        {
            // Example: with a floor of 500 and a ceiling of 65535, a peak of 33017.5 gives 0.5.
            // Values outside the range are clamped to 0 or 1.
            double np = (starInfo[i].PeakADU - normFloor) / normRange;
            starInfo[i] = starInfo[i] with { NormalizedPeak = Math.Clamp(np, 0, 1) };
        }

        // Step 3: Build saturation mask (pixels at or above 99% of the saturation level)
        float satThreshFloat = (float)(saturationThreshold * 0.99);
        var satMask = new bool[width * height];
        for (int idx = 0; idx < pixels.Length; idx++)
            satMask[idx] = pixels[idx] >= satThreshFloat;

        // Step 4: Find saturated regions via connected-component labeling
        var saturatedRegions = FindSaturatedRegions(satMask, width, height,
            subsampleStep: 1);

        // Exclude saturated pixels from the background as well
        for (int i = 0; i < pixels.Length; i++)
            if (satMask[i]) starMask[i] = true;

        // Step 5: Compute background statistics (exclude star areas AND saturated pixels)
        double bgMean = 0;
        int bgCount = 0;
        double bgMin = double.MaxValue, bgMax = double.MinValue;
        var bgPixelsList = new List<float>();

        for (int i = 0; i < pixels.Length; i++)
        {
            if (starMask[i]) continue;
            float v = pixels[i];
            if (float.IsNaN(v) || float.IsInfinity(v)) continue;

            bgMean += v;
            bgCount++;
            if (v < bgMin) bgMin = v;
            if (v > bgMax) bgMax = v;
            bgPixelsList.Add(v);
        }

        // With no background pixels left, the mean and median are 0 and min and max are reset to 0
        // below.
        double bgMean2 = bgCount > 0 ? bgMean / bgCount : 0;

        // Background median
        double bgMedian = 0;
        if (bgPixelsList.Count > 0)
        {
            bgPixelsList.Sort();
            int mid = bgPixelsList.Count / 2;
            bgMedian = bgPixelsList.Count % 2 == 0
                ? (bgPixelsList[mid - 1] + bgPixelsList[mid]) / 2.0
                : bgPixelsList[mid];
        }

        if (bgMin == double.MaxValue) bgMin = 0;
        if (bgMax == double.MinValue) bgMax = 0;

        return new ExposureResult(
            Stars: starInfo,
            SaturatedRegions: saturatedRegions,
            BackgroundMean: bgMean2,
            BackgroundMedian: bgMedian,
            BackgroundMin: bgMin,
            BackgroundMax: bgMax,
            SaturationLevel: saturationThreshold,
            MinStarPeak: minStarPeak,
            MaxStarPeak: maxStarPeak,
            DetectedBitDepth: bitDepth,
            TotalStarsAnalyzed: totalStars);
    }

    /// <summary>
    /// Public wrapper for InferBitDepth.
    /// </summary>
    public static int InferBitDepthPublic(float maxPixel, Dictionary<string, string> headers)
        => InferBitDepth(maxPixel, headers);

    /// <summary>
    /// Infer the camera sensor bit depth by combining the maximum observed
    /// pixel value with the file's BITPIX header.
    /// </summary>
    private static int InferBitDepth(float maxPixel, Dictionary<string, string> headers)
    {
        // Check BITPIX header first (more reliable)
        if (headers.TryGetValue("BITPIX", out var bitpix) && int.TryParse(bitpix, out int bp))
        {
            // A negative BITPIX means floating-point data. Positive values other than 8 fall
            // through to the value-based guess, so BITPIX 16 with a maximum of 4000 reports 12.
            if (bp < 0) return 32;  // IEEE float
            if (bp == 8)  return 8; // 8-bit JPEG/PNG
        }

        // Infer from max observed value
        if (maxPixel <= 1.01f) return 32;    // normalized float (DNG, FITS image)
        if (maxPixel <= 255)    return 8;
        if (maxPixel <= 4095)   return 12;
        if (maxPixel <= 16383)  return 14;

        return 16;
    }

    /// <summary>
    /// Find connected regions of saturated pixels using a flood-fill algorithm
    /// on the saturation mask (which has NOT had star dilation applied).
    /// Each region must have at least 3 pixels to avoid noise.
    /// </summary>
    private static List<SaturatedRegion> FindSaturatedRegions(
        bool[] satMask, int width, int height, int subsampleStep)
    {
        var visited = new bool[width * height];
        var regions = new List<SaturatedRegion>();

        for (int startIdx = 0; startIdx < satMask.Length; startIdx++)
        {
            if (!satMask[startIdx] || visited[startIdx]) continue;

            // Flood fill from this pixel
            var queue = new Queue<int>();
            queue.Enqueue(startIdx);
            // Pixels are marked visited when they are queued, so no pixel enters the queue twice
            // and each belongs to exactly one region.
            visited[startIdx] = true;

            double sumX = 0, sumY = 0;
            int pixelCount = 0;
            // Start values are inverted so the first pixel sets all four bounds.
            int minX = width, maxX = 0, minY = height, maxY = 0;

            while (queue.Count > 0)
            {
                int idx = queue.Dequeue();
                int px = idx % width;
                int py = idx / width;

                sumX += px;
                sumY += py;
                pixelCount++;
                if (px < minX) minX = px;
                if (px > maxX) maxX = px;
                if (py < minY) minY = py;
                if (py > maxY) maxY = py;

                // 4-connected neighbors
                int[] neighbors =
                {
                    py > 0          ? idx - width : -1,
                    py < height - 1 ? idx + width : -1,
                    px > 0          ? idx - 1 : -1,
                    px < width - 1  ? idx + 1 : -1
                };

                foreach (int nIdx in neighbors)
                {
                    if (nIdx >= 0 && satMask[nIdx] && !visited[nIdx])
                    {
                        visited[nIdx] = true;
                        queue.Enqueue(nIdx);
                    }
                }
            }

            // Smaller blobs are dropped, but their pixels stay visited and are never examined
            // again.
            if (pixelCount >= 3)  // minimum region size
            {
                double cx = (sumX / pixelCount) * subsampleStep;
                double cy = (sumY / pixelCount) * subsampleStep;
                // The radius is half of the larger bounding-box extent. Example: a 3-pixel
                // horizontal run has extent 2, so r = 1, which the next line raises to
                // 2·subsampleStep.
                double r = (Math.Max(maxX - minX, maxY - minY) / 2.0) * subsampleStep;
                r = Math.Max(r, 2 * subsampleStep); // minimum radius for visibility

                regions.Add(new SaturatedRegion(cx, cy, r, pixelCount));
            }
        }

        return regions;
    }

    // ── Exposure / Saturation Data Records ──────────────────────────────

    public record ExposureStarInfo(
        double CentroidX,
        double CentroidY,
        /// <summary>HFR of this star (pixels).</summary>
        double HFR,
        /// <summary>Background-subtracted peak of this star, on the reader's 0–1 scale.</summary>
        double PeakADU,
        /// <summary>Peak ADU normalized between the faintest star peak and the saturation level (0-1).</summary>
        double NormalizedPeak);

    public record SaturatedRegion(
        double CentroidX,
        double CentroidY,
        double Radius,
        int PixelCount);

    public record ExposureResult(
        IReadOnlyList<ExposureStarInfo> Stars,
        IReadOnlyList<SaturatedRegion> SaturatedRegions,
        /// <summary>Mean background pixel value (star pixels excluded).</summary>
        double BackgroundMean,
        /// <summary>Median background pixel value.</summary>
        double BackgroundMedian,
        /// <summary>Minimum background pixel value.</summary>
        double BackgroundMin,
        /// <summary>Maximum background pixel value (non-saturated).</summary>
        double BackgroundMax,
        /// <summary>The detected saturation ceiling (e.g. 65535 for 16-bit, 1.0 for 32-bit float).</summary>
        double SaturationLevel,
        /// <summary>Peak ADU of the faintest star.</summary>
        double MinStarPeak,
        /// <summary>Peak ADU of the brightest star.</summary>
        double MaxStarPeak,
        /// <summary>Inferred bit depth (8, 12, 14, 16, or 32 for float).</summary>
        int DetectedBitDepth,
        int TotalStarsAnalyzed);

}
