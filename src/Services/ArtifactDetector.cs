namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// Detects secondary optical artifacts in astrophotography images:
/// - Dust motes: out-of-focus circular shadows from dust particles on the sensor/filter
/// - Reflection rings: temporary hazy rings around bright stars from internal optical reflections
///
/// Algorithm:
/// 1. Build 2D smooth background model (tile-based median, removes stars + vignetting)
/// 2. Compute residual = image - background
/// 3. Multi-scale Difference-of-Gaussian (DoG) blob detection on residual (now clean, no star halos)
/// 4. Validate candidates for circularity and radial depth profile
/// 5. Frame-centered radial profile analysis to find large reflection rings
/// 6. Deduplicate overlapping detections
/// </summary>
public static class ArtifactDetector
{
    // ── Detection parameters ──
    private static readonly int[] Scales = new[] { 8, 16, 32, 64, 100, 150, 200, 300 };
    private const int BackgroundTileSize = 64;
    private const double DarkThresholdSigma = 2.5;
    private const double BrightThresholdSigma = 3.0;
    private const double MinCircularity = 0.65;
    private const int MinDiameterPx = 20;
    private const int MaxDiameterPx = 5000;

    /// <summary>
    /// Run artifact detection on a loaded pixel buffer.
    /// </summary>
    public static ArtifactDetectionResult Detect(float[] pixels, int width, int height)
    {
        // Step 1: Build 2D background model and get global robust sigma
        var (bgModel, bgMedian, bgSigma) = BuildResidualMap(pixels, width, height);
        // bgModel now contains residual values (image - background)

        var allCandidates = new List<ArtifactCandidate>();

        // Step 2: Multi-scale DoG on background-subtracted residuals
        foreach (int sigma in Scales)
        {
            // For very large scales, work on a binned version to save time
            float[] workBuffer = bgModel;
            int workW = width;
            int workH = height;
            int binFactor = 1;

            // Binning happens only from sigma 100 upward in Scales and only for frames wider than
            // 2000 px; smaller frames run every scale at full resolution.
            if (sigma >= 80 && width > 2000)
            {
                binFactor = 2;
                (workBuffer, workW, workH) = Downsample2x(bgModel, width, height);
            }

            // Sigma is expressed in binned pixels; ExtractCandidates multiplies centres and scale
            // back by binFactor so candidates stay in full-resolution coordinates.
            int scaledSigma = sigma / binFactor;
            // Scales below 3 px would make the box blur degenerate; with the current Scales table
            // this never triggers.
            if (scaledSigma < 3) continue;

            // Compute DoG: Gaussian(sigma) - Gaussian(1.6 * sigma)
            float[] dog = ComputeDoG(workBuffer, workW, workH, scaledSigma);

            // Compute threshold using MAD
            double dogSigma = ComputeRobustSigma(dog, workW * workH);
            // A flat DoG response has no usable threshold, so that scale is skipped.
            if (dogSigma < 1e-10) continue;

            // Detect dark blobs (dust motes = shadows = negative residual)
            var darkCandidates = ExtractCandidates(dog, workW, workH, dogSigma, scaledSigma,
                isDark: true, binFactor);
            allCandidates.AddRange(darkCandidates);

            // Detect bright blobs (reflection ring halos = positive residual)
            var brightCandidates = ExtractCandidates(dog, workW, workH, dogSigma, scaledSigma,
                isDark: false, binFactor);
            allCandidates.AddRange(brightCandidates);
        }

        // Step 3: Validate all candidates, measure sub-pixel centers and properties
        var validated = new List<ArtifactMeasurement>();
        foreach (var candidate in allCandidates)
        {
            // Validation always runs on the full-resolution residual, even for candidates found on
            // the binned buffer.
            var measurement = ValidateCandidate(candidate, bgModel, width, height, bgSigma);
            if (measurement != null)
                validated.Add(measurement.Value);
        }

        // Step 3.5: Extended ring-only detection
        // The DoG may miss very low-contrast or very large reflection rings.
        // Do an additional radial profile analysis around the frame center.
        var ringsFromResiduals = DetectLargeReflectionRings(pixels, bgModel, width, height, bgSigma);
        // Frame-centred rings bypass ValidateCandidate and are merged before deduplication, so
        // they compete with DoG detections on confidence.
        validated.AddRange(ringsFromResiduals);

        // Step 4: Deduplicate overlapping detections
        var deduplicated = Deduplicate(validated);

        int dustCount = deduplicated.Count(a => a.Type == ArtifactType.DustMote);
        int ringCount = deduplicated.Count(a => a.Type == ArtifactType.ReflectionRing);

        // Counts are taken after deduplication, so they match the returned list.
        return new ArtifactDetectionResult(dustCount, ringCount, deduplicated,
            bgMedian, bgSigma);
    }

    /// <summary>
    /// Estimate dust mote distance from sensor plane.
    /// distance = diameter_px × pixel_size_µm / 1000 × F_number
    /// </summary>
    public static double EstimateDustDistanceMm(double diameterPx, double pixelSizeUm, double fRatio)
    {
        // Example: a 40 px shadow with 3.76 µm pixels at f/5 gives 40 × 3.76 / 1000 × 5 ≈ 0.75 mm.
        return diameterPx * pixelSizeUm / 1000.0 * fRatio;
    }

    // ════════════════════════════════════════════════════════
    // LARGE RING DETECTION (frame-centered radial profile)
    // ════════════════════════════════════════════════════════

    /// <summary>
    /// Detect large-scale azimuthally-symmetric ring structures centered on the frame
    /// using a simple radial profile analysis of the raw pixels. This catches reflection
    /// rings that may have been missed by the DoG detector due to low contrast or very large size.
    /// </summary>
    private static List<ArtifactMeasurement> DetectLargeReflectionRings(
        float[] pixels, float[] residual, int width, int height, double bgSigma)
    {
        var results = new List<ArtifactMeasurement>();

        double cx = width / 2.0;
        double cy = height / 2.0;

        // Build radial profile using concentric annuli centered on frame center
        int maxRadius = (int)(Math.Min(width, height) / 2.0);
        // Frames under 100 px on the short side have too few radial bins for the ±10-bin margin
        // and smoothing windows.
        if (maxRadius < 50) return results;

        var profile = new double[maxRadius];
        var pixelCount = new int[maxRadius];

        // Sample every Nth pixel for speed (large images)
        int sampleStep = Math.Max(1, (width * height) / 2000000);

        for (int y = 0; y < height; y += sampleStep)
        {
            for (int x = 0; x < width; x += sampleStep)
            {
                double dx = x - cx, dy = y - cy;
                // Radius is truncated, so each bin holds the 1-px annulus [r, r+1).
                int r = (int)Math.Sqrt(dx * dx + dy * dy);
                if (r < maxRadius)
                {
                    profile[r] += pixels[y * width + x];
                    pixelCount[r]++;
                }
            }
        }

        for (int i = 0; i < maxRadius; i++)
            if (pixelCount[i] > 0) profile[i] /= pixelCount[i];

        // Background-subtract the profile: use a large moving average
        int bgKernel = Math.Max(MinDiameterPx, maxRadius / MinDiameterPx);
        var profileBg = SmoothArray(profile, maxRadius, bgKernel);
        var profileResidual = new double[maxRadius];
        for (int i = 0; i < maxRadius; i++)
            profileResidual[i] = profile[i] - profileBg[i];

        // Compute robust sigma of the residual profile
        var absResiduals = new double[maxRadius];
        for (int i = 0; i < maxRadius; i++)
            absResiduals[i] = Math.Abs(profileResidual[i]);
        Array.Sort(absResiduals);
        // MAD of the residual profile; the median of |residual| times 1.4826 gives a
        // normal-equivalent sigma.
        double profileSigma = absResiduals[maxRadius / 2] * 1.4826;
        // A flat profile would otherwise make every bump infinitely significant; this ties the
        // floor to the 2D noise level.
        if (profileSigma < 1e-10) profileSigma = bgSigma * 0.01;

        // Find local extrema in the background-subtracted profile
        var smoothProfile = SmoothArray(profileResidual, maxRadius, Math.Max(3, maxRadius / 200));

        var peaks = new List<(int bin, double depth, bool isBrighterThanBg)>();
        double minSignificance = profileSigma * 1.5;

        // The first and last 10 bins are skipped, where the moving averages are one-sided and the
        // centre annuli hold few pixels.
        for (int i = 10; i < maxRadius - 10; i++)
        {
            double val = smoothProfile[i];
            double absVal = Math.Abs(val);
            if (absVal < minSignificance) continue;

            bool isPeak = true;
            int searchWin = Math.Max(5, maxRadius / 100);
            for (int j = Math.Max(0, i - searchWin); j <= Math.Min(maxRadius - 1, i + searchWin); j++)
            {
                if (j == i) continue;
                // A bin is a peak only if nothing within ±searchWin has a larger absolute value;
                // ties keep it as a peak.
                if (Math.Abs(smoothProfile[j]) > absVal) { isPeak = false; break; }
            }

            if (isPeak)
            {
                peaks.Add((i, absVal, val > 0));
                // After a peak the scan jumps past its window so one broad ring is not reported
                // several times.
                i += searchWin;
            }
        }

        foreach (var (bin, depth, isBright) in peaks)
        {
            // Peaks in the outer 5% of the radius are discarded because the annuli there are cut
            // by the frame edge.
            if (bin > maxRadius * 0.95) continue;

            double halfMax = depth / 2.0;
            int leftBin = bin, rightBin = bin;
            // Walks outward from the peak until |profile| drops below half of it; if it never
            // does, the edge stays at the peak bin and the width shrinks toward zero.
            for (int i = bin; i >= 0; i--)
                if (Math.Abs(smoothProfile[i]) < halfMax) { leftBin = i; break; }
            for (int i = bin; i < maxRadius; i++)
                if (Math.Abs(smoothProfile[i]) < halfMax) { rightBin = i; break; }

            double ringWidth = rightBin - leftBin;
            // The reported radius is the peak bin; the half-maximum edges give only the width.
            double ringRadius = bin;
            double estDiameter = ringRadius * 2.0;

            // Frame-centred rings must be at least 100 px across; smaller structures are left to
            // the DoG path.
            if (estDiameter < 100) continue;

            double circularity = MeasureRingCircularity(
                residual, width, height, cx, cy, ringRadius, ringWidth, profileBg, bin);

            if (circularity < 0.5) continue;

            double snr = depth / profileSigma;
            // Confidence reaches 1 at five profile sigmas and has a floor of 0.1, then is scaled
            // by circularity.
            double confidence = Math.Clamp(depth / (profileSigma * 5.0), 0.1, 1) * circularity;

            results.Add(new ArtifactMeasurement
            {
                CenterX = cx,
                CenterY = cy,
                DiameterPx = estDiameter,
                Confidence = confidence,
                Type = ArtifactType.ReflectionRing,
                ContrastDepth = snr,
                Circularity = circularity,
                RingWidth = ringWidth
            });
        }

        return results;
    }

    /// <summary>
    /// Measure circularity of a candidate ring by checking how symmetric it is around the center.
    /// Sample at multiple angles and compare brightness/darkness at the expected ring radius.
    /// </summary>
    private static double MeasureRingCircularity(float[] pixels, int width, int height,
        double cx, double cy, double radius, double ringWidth, double[] smoothProfile, int profileBin)
    {
        // Sample completely around the ring at 8 angles (every 45°)
        // Check that the brightness/darkness profile is consistent
        int numSectors = 8;
        var sectorProfiles = new double[numSectors];
        var sectorCounts = new int[numSectors];

        // For each angle, sample along the radial direction within the ring band
        double bandHalfWidth = Math.Max(ringWidth / 2, 3);
        double innerR = radius - bandHalfWidth;
        double outerR = radius + bandHalfWidth;

        // Steps of 0.02 rad give about 315 angles, roughly 39 per 45° sector.
        for (double angle = 0; angle < 2 * Math.PI; angle += 0.02)
        {
            int sector = (int)((angle / (2 * Math.PI)) * numSectors);
            // Guards the last step, whose angle can round to exactly 2π and index past the final
            // sector.
            if (sector >= numSectors) sector = numSectors - 1;

            for (double r = innerR; r <= outerR; r += 1.0)
            {
                int px = (int)(cx + r * Math.Cos(angle));
                int py = (int)(cy + r * Math.Sin(angle));
                if (px < 0 || px >= width || py < 0 || py >= height) continue;

                sectorProfiles[sector] += pixels[py * width + px];
                sectorCounts[sector]++;
            }
        }

        // Normalize
        int validSectors = 0;
        for (int i = 0; i < numSectors; i++)
        {
            if (sectorCounts[i] > 0)
            {
                sectorProfiles[i] /= sectorCounts[i];
                validSectors++;
            }
        }

        // At least 6 of 8 sectors must have in-frame samples; rings extending well beyond the
        // frame score 0.
        if (validSectors < 6) return 0; // Not enough data to assess circularity

        // Circularity = how uniform the profile is around the ring
        // Compute coefficient of variation across sectors
        double[] validProfiles = sectorProfiles.Where((_, i) => sectorCounts[i] > 0).ToArray();
        double mean = validProfiles.Average();

        // A residual mean near zero (no ring) would blow up the coefficient of variation.
        if (Math.Abs(mean) < 1e-10) return 0;

        double std = Math.Sqrt(validProfiles.Average(v => (v - mean) * (v - mean)));
        double cv = std / Math.Abs(mean);

        // Low CV = high circularity
        // CV < 0.05 = very circular, CV >= 0.1 = not circular at all
        double circularity = Math.Clamp(1.0 - (cv * 10), 0, 1);

        return circularity;
    }

    /// <summary>
    /// Apply 1D moving average smoothing to an array.
    /// </summary>
    private static double[] SmoothArray(double[] input, int length, int kernel)
    {
        var output = new double[length];
        // The window spans half bins on each side and is truncated at the ends, so edge outputs
        // average fewer samples rather than padding.
        int half = kernel / 2;
        double sum = 0;
        int count = 0;

        // Initial window
        for (int i = 0; i <= Math.Min(half, length - 1); i++)
        {
            sum += input[i];
            count++;
        }

        for (int i = 0; i < length; i++)
        {
            output[i] = sum / count;

            // Slide window
            int addIdx = i + half + 1;
            if (addIdx < length) { sum += input[addIdx]; count++; }
            int removeIdx = i - half;
            // Removes index i − half after output i is written, so output i+1 covers [i+1−half,
            // i+1+half].
            if (removeIdx >= 0) { sum -= input[removeIdx]; count--; }
        }

        return output;
    }

    // ════════════════════════════════════════════════════════
    // STEP 1: Build 2D background model and residual map
    // ════════════════════════════════════════════════════════

    /// <summary>
    /// Compute a 2D smooth background model (tile medians → bilinear upsample)
    /// then subtract it from the raw pixels to produce a residual map.
    /// Star halos, vignetting, light pollution gradients are all removed.
    /// Returns the residual map as a new float[] (same pixel count), and the
    /// robust sigma computed on the residual (for threshold detection).
    /// </summary>
    private static (float[] residual, double bgMedian, double bgSigma) BuildResidualMap(
        float[] pixels, int width, int height)
    {
        int tilesX = (width + BackgroundTileSize - 1) / BackgroundTileSize;
        int tilesY = (height + BackgroundTileSize - 1) / BackgroundTileSize;
        var tileMedians = new double[tilesX * tilesY];

        // Compute median per tile using histogram
        for (int ty = 0; ty < tilesY; ty++)
        {
            for (int tx = 0; tx < tilesX; tx++)
            {
                int x0 = tx * BackgroundTileSize, y0 = ty * BackgroundTileSize;
                int x1 = Math.Min(x0 + BackgroundTileSize, width);
                int y1 = Math.Min(y0 + BackgroundTileSize, height);
                tileMedians[ty * tilesX + tx] = TileMedian(pixels, width, x0, y0, x1, y1);
            }
        }

        // Global median from tile medians
        double globalMedian = MedianOfArray(tileMedians);

        // Build full-res 2D background model via bilinear interpolation of tile medians
        var residual = new float[width * height];

        for (int y = 0; y < height; y++)
        {
            // Maps a pixel centre to continuous tile coordinates, with tile centres at whole
            // numbers; y = 32 gives fy = 0.0078, almost exactly tile 0's centre.
            double fy = (y + 0.5) / BackgroundTileSize - 0.5;
            // Pixels before the first tile centre have negative fy; clamping to tile 0 with the
            // weight clamped to 0 holds the first tile's median flat out to the edge.
            int ty0 = Math.Max(0, (int)fy);
            // At the last tile row ty1 equals ty0, so both interpolation rows read the same tile
            // and the model is flat past the last tile centre.
            int ty1 = Math.Min(tilesY - 1, ty0 + 1);
            double wy = fy - ty0;
            wy = Math.Clamp(wy, 0, 1);

            for (int x = 0; x < width; x++)
            {
                double fx = (x + 0.5) / BackgroundTileSize - 0.5;
                int tx0 = Math.Max(0, (int)fx);
                int tx1 = Math.Min(tilesX - 1, tx0 + 1);
                double wx = fx - tx0;
                wx = Math.Clamp(wx, 0, 1);

                // Bilinear interpolation of tile medians
                double bg = tileMedians[ty0 * tilesX + tx0] * (1 - wx) * (1 - wy)
                          + tileMedians[ty0 * tilesX + tx1] * wx * (1 - wy)
                          + tileMedians[ty1 * tilesX + tx0] * (1 - wx) * wy
                          + tileMedians[ty1 * tilesX + tx1] * wx * wy;

                // The residual is signed: dust shadows come out negative and halos positive, which
                // ExtractCandidates and the validators rely on.
                residual[y * width + x] = pixels[y * width + x] - (float)bg;
            }
        }

        // Compute robust sigma on the residual
        double bgSigma = ComputeRobustSigma(residual, width * height);

        // If the sigma computation failed (degenerate residual), fall back
        // to a small fixed value.
        if (bgSigma < 1e-10)
        {
            // Keeps later divisions by bgSigma (contrast, SNR, thresholds) finite.
            bgSigma = 0.01; // Arbitrary small value; the DoG adapts per-scale anyway
        }

        return (residual, globalMedian, bgSigma);
    }

    private static double TileMedian(float[] pixels, int stride, int x0, int y0, int x1, int y1)
    {
        int binCount = 4096;
        var hist = new int[binCount];
        int total = 0;

        for (int y = y0; y < y1; y++)
        {
            int rowBase = y * stride;
            for (int x = x0; x < x1; x++)
            {
                float v = pixels[rowBase + x];
                if (float.IsNaN(v) || float.IsInfinity(v)) continue;
                // Bins assume pixel values normalised to [0, 1]; anything outside is clamped into
                // the first or last bin, so the median saturates at 0 or 1 for unnormalised data.
                int bin = Math.Clamp((int)(v * (binCount - 1)), 0, binCount - 1);
                hist[bin]++;
                total++;
            }
        }

        // A tile made only of NaN or infinite values falls back to mid-scale 0.5 so the
        // interpolation still has a value for it.
        if (total == 0) return 0.5;

        int half = total / 2, accum = 0;
        for (int i = 0; i < binCount; i++)
        {
            accum += hist[i];
            // Returns the lower edge of the median bin, so the tile median is quantised to steps
            // of 1/4095.
            if (accum >= half) return (double)i / (binCount - 1);
        }

        return 0.5;
    }

    // ════════════════════════════════════════════════════════
    // STEP 2: Multi-scale DoG detection (runs on residual map)
    // ════════════════════════════════════════════════════════

    /// <summary>
    /// Compute Difference-of-Gaussian: G(sigma) - G(1.6*sigma).
    /// Uses box-blur approximation of Gaussian for speed.
    /// Runs on the background-subtracted residual map.
    /// </summary>
    private static float[] ComputeDoG(float[] input, int width, int height, int scale)
    {
        var blurFine = ApproximateGaussianBlur(input, width, height, scale);
        // The coarse scale is truncated to an integer; scale 8 gives 12, not 12.8.
        int scale2 = (int)(scale * 1.6);
        var blurCoarse = ApproximateGaussianBlur(input, width, height, scale2);

        var dog = new float[width * height];
        for (int i = 0; i < dog.Length; i++)
            dog[i] = blurFine[i] - blurCoarse[i];

        return dog;
    }

    /// <summary>
    /// 3-pass box blur ≈ Gaussian blur. Very fast approximation.
    /// </summary>
    private static float[] ApproximateGaussianBlur(float[] input, int width, int height, int radius)
    {
        // Box blur radius ≈ 0.6 × Gaussian scale
        int boxR = Math.Max(1, (int)Math.Round(radius * 0.6));

        var temp = new float[width * height];
        var temp2 = new float[width * height];

        // Horizontal pass
        BoxBlurHorizontal(input, temp2, width, height, boxR);
        // Vertical pass
        BoxBlurVertical(temp2, temp, width, height, boxR);

        // Second pass
        BoxBlurHorizontal(temp, temp2, width, height, boxR);
        BoxBlurVertical(temp2, temp, width, height, boxR);

        // Third pass
        BoxBlurHorizontal(temp, temp2, width, height, boxR);
        BoxBlurVertical(temp2, temp, width, height, boxR);

        // temp holds the result of the third vertical pass; temp2 is scratch reused between
        // passes.
        return temp;
    }

    private static void BoxBlurHorizontal(float[] src, float[] dst, int width, int height, int radius)
    {
        for (int y = 0; y < height; y++)
        {
            int rowBase = y * width;
            double sum = 0;
            int count = 0;

            // Initial window
            for (int x = 0; x <= Math.Min(radius, width - 1); x++)
            {
                sum += src[rowBase + x];
                count++;
            }

            for (int x = 0; x < width; x++)
            {
                // Edge pixels average a truncated window rather than padded values, so there is no
                // darkening at the borders.
                dst[rowBase + x] = (float)(sum / count);

                int addIdx = x + radius + 1;
                if (addIdx < width) { sum += src[rowBase + addIdx]; count++; }
                int removeIdx = x - radius;
                if (removeIdx >= 0) { sum -= src[rowBase + removeIdx]; count--; }
            }
        }
    }

    private static void BoxBlurVertical(float[] src, float[] dst, int width, int height, int radius)
    {
        for (int x = 0; x < width; x++)
        {
            double sum = 0;
            int count = 0;

            for (int y = 0; y <= Math.Min(radius, height - 1); y++)
            {
                sum += src[y * width + x];
                count++;
            }

            for (int y = 0; y < height; y++)
            {
                dst[y * width + x] = (float)(sum / count);

                int addIdx = y + radius + 1;
                if (addIdx < height) { sum += src[addIdx * width + x]; count++; }
                int removeIdx = y - radius;
                if (removeIdx >= 0) { sum -= src[removeIdx * width + x]; count--; }
            }
        }
    }

    // ════════════════════════════════════════════════════════
    // STEP 3: Candidate extraction at multiple scales
    // ════════════════════════════════════════════════════════

    /// <summary>
    /// Downsample by 2x2 averaging for speed on large-scale analysis.
    /// </summary>
    private static (float[] buffer, int newWidth, int newHeight) Downsample2x(float[] src, int width, int height)
    {
        // Odd widths or heights drop the last column or row.
        int newWidth = width / 2;
        int newHeight = height / 2;
        var dst = new float[newWidth * newHeight];

        for (int y = 0; y < newHeight; y++)
        {
            int sy = y * 2;
            for (int x = 0; x < newWidth; x++)
            {
                int sx = x * 2;
                dst[y * newWidth + x] = (
                    src[sy * width + sx] +
                    src[sy * width + sx + 1] +
                    src[(sy + 1) * width + sx] +
                    src[(sy + 1) * width + sx + 1]
                ) * 0.25f;
            }
        }

        return (dst, newWidth, newHeight);
    }

    /// <summary>
    /// Extract blob candidates from a DoG image by thresholding and finding local maxima.
    /// </summary>
    private static List<ArtifactCandidate> ExtractCandidates(
        float[] dog, int width, int height, double dogSigma, int scale,
        bool isDark, int downsampleFactor)
    {
        var candidates = new List<ArtifactCandidate>();
        double threshold = isDark
            ? -DarkThresholdSigma * dogSigma
            : BrightThresholdSigma * dogSigma;

        // Create mask of pixels exceeding threshold
        var mask = new bool[width * height];
        for (int i = 0; i < mask.Length; i++)
            mask[i] = isDark ? dog[i] < threshold : dog[i] > threshold;

        // Connected component labeling on mask
        var labels = FindConnectedComponents(mask, width, height);

        // Expected blob area for this scale
        double expectedArea = Math.PI * scale * scale;

        foreach (var component in labels)
        {
            // Components must be between 5% and 800% of the area of a circle of radius scale;
            // scale 16 accepts about 40 to 6434 pixels.
            if (component.Count < expectedArea * 0.05 || component.Count > expectedArea * 8)
                continue;

            // Compute weighted centroid
            double sumX = 0, sumY = 0, sumW = 0, peakVal = 0;
            foreach (var (px, py) in component)
            {
                // Weights use |DoG| so the same centroid formula works for dark and bright blobs.
                double w = Math.Abs(dog[py * width + px]);
                sumX += px * w;
                sumY += py * w;
                sumW += w;
                peakVal = Math.Max(peakVal, w);
            }

            if (sumW < 1e-10) continue;

            // Scales binned coordinates back to full resolution; the half-pixel offset from 2×2
            // averaging is not corrected.
            double cx = sumX / sumW * downsampleFactor;
            double cy = sumY / sumW * downsampleFactor;

            candidates.Add(new ArtifactCandidate
            {
                CenterX = cx,
                CenterY = cy,
                ApproxScale = scale * downsampleFactor,
                IsDark = isDark,
                PeakResponse = peakVal / dogSigma
            });
        }

        return candidates;
    }

    /// <summary>
    /// Simple BFS connected component labeling.
    /// Returns a list of components, each being a list of (x,y) coordinates.
    /// </summary>
    private static List<List<(int x, int y)>> FindConnectedComponents(
        bool[] mask, int width, int height)
    {
        var labels = new int[width * height];
        var components = new List<List<(int, int)>>();
        var queue = new Queue<int>();

        for (int i = 0; i < mask.Length; i++)
        {
            if (!mask[i] || labels[i] != 0) continue;

            var component = new List<(int, int)>();
            queue.Enqueue(i);
            // Labels start at 1 so 0 marks unvisited pixels.
            labels[i] = components.Count + 1;

            while (queue.Count > 0)
            {
                int idx = queue.Dequeue();
                int px = idx % width, py = idx / width;
                component.Add((px, py));

                // Speed limit: don't allow components larger than this
                if (component.Count > 500000) break;

                // 8-connectivity
                for (int dy = -1; dy <= 1; dy++)
                {
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        if (dx == 0 && dy == 0) continue;
                        int nx = px + dx, ny = py + dy;
                        if (nx < 0 || nx >= width || ny < 0 || ny >= height) continue;
                        int ni = ny * width + nx;
                        if (mask[ni] && labels[ni] == 0)
                        {
                            labels[ni] = components.Count + 1;
                            queue.Enqueue(ni);
                        }
                    }
                }
            }

            components.Add(component);
        }

        return components;
    }

    // ════════════════════════════════════════════════════════
    // STEP 4: Validation (circularity, contrast, radial profile)
    // ════════════════════════════════════════════════════════

    private struct ArtifactCandidate
    {
        public double CenterX, CenterY;
        public int ApproxScale;
        public bool IsDark;
        public double PeakResponse;
    }

    /// <summary>
    /// Validate a candidate: extract radial profile, check circularity,
    /// compute precise centroid, measure size from profile.
    /// </summary>
    private static ArtifactMeasurement? ValidateCandidate(
        ArtifactCandidate candidate, float[] residual, int width, int height, double globalSigma)
    {
        double cx = candidate.CenterX;
        double cy = candidate.CenterY;

        // Determine profile radius based on scale
        int profileRadius = candidate.ApproxScale * 2;
        // The profile radius is twice the candidate scale, capped at a third of the short side so
        // large scales still fit in the frame.
        profileRadius = Math.Min(profileRadius, Math.Min(width, height) / 3);

        // Candidates whose profile disc would leave the frame are rejected outright, so dust near
        // the edges is never reported.
        if (cx < profileRadius || cx >= width - profileRadius ||
            cy < profileRadius || cy >= height - profileRadius)
            return null;

        // Extract radial profile (40 bins)
        int numBins = 40;
        // Bins are binWidth wide in pixels; profile radius 64 gives 1.6 px per bin.
        double binWidth = (double)profileRadius / numBins;
        var profile = new double[numBins];
        var binCounts = new int[numBins];

        int x0 = (int)cx, y0 = (int)cy;
        for (int dy = -profileRadius; dy <= profileRadius; dy++)
        {
            int py = y0 + dy;
            if (py < 0 || py >= height) continue;
            for (int dx = -profileRadius; dx <= profileRadius; dx++)
            {
                int px = x0 + dx;
                if (px < 0 || px >= width) continue;
                double r = Math.Sqrt(dx * dx + dy * dy);
                int bin = (int)(r / binWidth);
                if (bin >= numBins) continue;
                profile[bin] += residual[py * width + px];
                binCounts[bin]++;
            }
        }

        for (int i = 0; i < numBins; i++)
            if (binCounts[i] > 0) profile[i] /= binCounts[i];

        // Check candidate type
        if (candidate.IsDark)
            return ValidateDustMote(candidate, profile, numBins, binWidth, residual, width, height, globalSigma);
        else
            return ValidateReflectionRing(candidate, profile, numBins, binWidth, residual, width, height, globalSigma);
    }

    /// <summary>
    /// Validate a dust mote: smooth circular shadow with bright → dark → bright profile.
    /// </summary>
    private static ArtifactMeasurement? ValidateDustMote(
        ArtifactCandidate candidate, double[] profile, int numBins, double binWidth,
        float[] residual, int width, int height, double globalSigma)
    {
        // Average the innermost bins (the shadow core)
        double coreSample = 0;
        // The innermost sixth of the bins forms the shadow core.
        int outerBins = Math.Max(1, numBins / 6);
        for (int i = 0; i < outerBins; i++) coreSample += profile[i];
        coreSample /= outerBins;

        // The core must be significantly below the background
        if (coreSample >= -globalSigma * 0.5) return null; // Not dark enough

        // Find the edge: where does the profile recover to 50% of the core depth?
        double halfDepth = coreSample * 0.5;
        int edgeBin = -1;
        for (int i = 1; i < numBins; i++)
        {
            if (profile[i] > halfDepth)
            {
                edgeBin = i;
                break;
            }
        }

        // An edge in bin 0 or 1, or none found, means no measurable core and rejects the
        // candidate.
        if (edgeBin < 2) return null;

        // Diameter = 2 × radius where profile recovers
        double radius = edgeBin * binWidth;
        double diameter = radius * 2;

        if (diameter < MinDiameterPx || diameter > MaxDiameterPx) return null;

        // Compute circularity: check ring of samples at the measured radius
        double circularity = MeasureCircularity(candidate, residual, width, height, radius, coreSample);
        if (circularity < MinCircularity) return null;

        // Compute contrast depth
        double contrast = Math.Abs(coreSample) / globalSigma;
        // Confidence saturates at 5σ core depth, then is scaled by circularity; below 0.15 the
        // mote is dropped.
        double confidence = Math.Clamp(contrast / 5.0, 0, 1) * circularity;

        if (confidence < 0.15) return null;

        return new ArtifactMeasurement
        {
            CenterX = candidate.CenterX,
            CenterY = candidate.CenterY,
            DiameterPx = diameter,
            Confidence = confidence,
            Type = ArtifactType.DustMote,
            ContrastDepth = contrast,
            Circularity = circularity
        };
    }

    /// <summary>
    /// Validate a reflection ring: positive halo in residual around a star position.
    /// </summary>
    private static ArtifactMeasurement? ValidateReflectionRing(
        ArtifactCandidate candidate, double[] profile, int numBins, double binWidth,
        float[] residual, int width, int height, double globalSigma)
    {
        // Find the ring: look for the MAXIMUM (brightest) radius in the profile
        int maxBin = 0;
        double maxVal = double.MinValue;
        for (int i = 1; i < numBins; i++)
        {
            if (profile[i] > maxVal) { maxVal = profile[i]; maxBin = i; }
        }

        // A positive bump of at least 1.5 σ is required before a dip is considered, so pure dips
        // without any bright bin are rejected.
        if (maxVal < globalSigma * 1.5) return null;

        // Also check for inverse (dip ring): the profile has a negative trough
        int minBin = 0;
        double minVal = double.MaxValue;
        for (int i = 1; i < numBins; i++)
        {
            if (profile[i] < minVal) { minVal = profile[i]; minBin = i; }
        }

        // Determine which signature is stronger
        bool isNegativeRing = Math.Abs(minVal) > maxVal && Math.Abs(minVal) > globalSigma * 1.5;

        // Use whichever signature is stronger
        if (isNegativeRing)
        {
            maxBin = minBin;
            maxVal = Math.Abs(minVal);
        }

        // The region inside the ring must be quieter than the ring itself
        double innerSample = 0;
        // The inner reference covers the bins inside half the ring radius; at least one bin is
        // always used.
        int outerBins = Math.Max(1, maxBin / 2);
        for (int i = 0; i < outerBins; i++) innerSample += Math.Abs(profile[i]);
        innerSample /= outerBins;

        // Rejects profiles whose interior is at least 60% as strong as the ring, where no distinct
        // ring stands out.
        if (innerSample > maxVal * 0.6) return null; // Ring too uniform, could be noise

        // Find ring radius: where the profile peaks
        int ringBin = maxBin;
        double ringRadius = ringBin * binWidth;
        double estimatedDiameter = ringRadius * 2; // Approximate

        if (estimatedDiameter < MinDiameterPx || estimatedDiameter > MaxDiameterPx)
            return null;

        // Measure ring width (FWHM of the bump) — thickness of the halo
        int leftBin = ringBin, rightBin = ringBin;
        double halfMax = maxVal * 0.5;
        for (int i = ringBin; i >= 0; i--)
            if (Math.Abs(profile[i]) < halfMax) { leftBin = i; break; }
        for (int i = ringBin; i < numBins; i++)
            if (Math.Abs(profile[i]) < halfMax) { rightBin = i; break; }

        // FWHM in pixels; it stays zero if the profile never drops below half maximum on a side.
        double ringWidth = (rightBin - leftBin) * binWidth;

        // Circularity: how uniform is this ring profile in all directions?
        double circularity = MeasureCircularity(candidate, residual, width, height,
            ringRadius, isNegativeRing ? minVal : maxVal, isRing: true);
        if (circularity < MinCircularity) return null;

        double contrast = maxVal / globalSigma;
        double confidence = Math.Clamp(contrast / 5.0, 0, 1) * circularity;

        if (confidence < 0.15) return null;

        return new ArtifactMeasurement
        {
            CenterX = candidate.CenterX,
            CenterY = candidate.CenterY,
            DiameterPx = estimatedDiameter,
            Confidence = confidence,
            Type = ArtifactType.ReflectionRing,
            ContrastDepth = contrast,
            Circularity = circularity,
            RingWidth = ringWidth
        };
    }

    /// <summary>
    /// Measure circularity by checking if the profile is roughly symmetric at the expected radius.
    /// Sample at 8 angles and compute the coefficient of variation of the measured radii.
    /// </summary>
    private static double MeasureCircularity(
        ArtifactCandidate candidate, float[] residual, int width, int height,
        double expectedRadius, double centerDepth, bool isRing = false)
    {
        double cx = candidate.CenterX;
        double cy = candidate.CenterY;
        int x0 = (int)cx, y0 = (int)cy;

        // Sample along 8 angles from center, find where edge crossing occurs
        var radiiMeasured = new double[8];
        double searchThreshold = centerDepth * 0.5; // 50% of center depth = edge crossing
        // Each ray searches out to twice the expected radius; rays with no crossing keep the
        // expected radius and so pull the result toward circular.
        int maxSearch = (int)(expectedRadius * 2);

        for (int a = 0; a < 8; a++)
        {
            double angle = a * Math.PI * 2 / 8;
            double dxStep = Math.Cos(angle), dyStep = Math.Sin(angle);
            radiiMeasured[a] = expectedRadius; // Default = expected

            for (int step = 1; step < maxSearch; step++)
            {
                // Steps truncate toward zero, so diagonal rays move in whole-pixel increments.
                int px = x0 + (int)(step * dxStep);
                int py = y0 + (int)(step * dyStep);
                if (px < 0 || px >= width || py < 0 || py >= height) break;

                double val = residual[py * width + px];

                // A disc with negative depth: find where value rises above threshold; otherwise
                // where it drops below. A ring's inside is quiet, so its rays search the other
                // way, for the ring itself.
                if ((centerDepth < 0) != isRing)
                {
                    if (val > searchThreshold)
                    {
                        radiiMeasured[a] = step;
                        break;
                    }
                }
                else
                {
                    if (val < searchThreshold)
                    {
                        radiiMeasured[a] = step;
                        break;
                    }
                }
            }
        }

        // Compute coefficient of variation of measured radii
        double meanR = radiiMeasured.Average();
        // A mean radius under 1 px cannot give a meaningful CV.
        if (meanR < 1) return 0;

        double std = Math.Sqrt(radiiMeasured.Average(r => (r - meanR) * (r - meanR)));
        double cv = std / meanR;

        // Circularity: 1 = perfect circle, 0 = highly irregular
        return Math.Clamp(1.0 - cv, 0, 1);
    }

    // ════════════════════════════════════════════════════════
    // STEP 6: Deduplication & utility functions
    // ════════════════════════════════════════════════════════

    /// <summary>
    /// Remove duplicate detections — keep highest confidence per overlapping cluster.
    /// </summary>
    private static List<ArtifactMeasurement> Deduplicate(List<ArtifactMeasurement> artifacts)
    {
        // Sorting by descending confidence means the first artifact kept in each cluster wins.
        var sorted = artifacts.OrderByDescending(a => a.Confidence).ToList();
        var kept = new List<ArtifactMeasurement>();

        foreach (var candidate in sorted)
        {
            bool isDuplicate = false;
            foreach (var existing in kept)
            {
                double dist = Math.Sqrt(
                    Math.Pow(candidate.CenterX - existing.CenterX, 2) +
                    Math.Pow(candidate.CenterY - existing.CenterY, 2));
                // The radius of the smaller artifact, so a small mote inside a large ring is
                // merged only if its centre is close to the ring's centre.
                double smallerRadius = Math.Min(candidate.DiameterPx, existing.DiameterPx) / 2;

                // If centers are within 70% of the smaller artifact's radius, it's a dup
                if (dist < smallerRadius * 0.7)
                {
                    isDuplicate = true;
                    break;
                }
            }

            if (!isDuplicate) kept.Add(candidate);
        }

        return kept;
    }

    /// <summary>
    /// Robust sigma via MAD (Median Absolute Deviation) with histogram approximation.
    /// </summary>
    private static double ComputeRobustSigma(float[] data, int count)
    {
        int binCount = 4096;
        var hist = new int[binCount];
        int totalCounted = 0;

        float minVal = float.MaxValue, maxVal = float.MinValue;
        // Sampling stride keeps at most about 500,000 samples; a 24-megapixel buffer uses step 48.
        // The same stride is used for min/max and for the histogram so both see the same samples.
        int step = Math.Max(1, count / 500000); // Skip pixels for large images
        for (int i = 0; i < count; i += step)
        {
            float v = data[i];
            if (float.IsNaN(v) || float.IsInfinity(v)) continue;
            if (v < minVal) minVal = v;
            if (v > maxVal) maxVal = v;
        }

        // A constant or all-NaN buffer leaves no range to bin, so a small fixed sigma is returned
        // instead of dividing by zero.
        if (maxVal <= minVal) return 0.01;

        double range = maxVal - minVal;
        for (int i = 0; i < count; i += step)
        {
            float v = data[i];
            if (float.IsNaN(v) || float.IsInfinity(v)) continue;
            // Values are mapped onto 4096 bins across [minVal, maxVal], so the median and MAD are
            // only as fine as range/4095; one extreme outlier widens every bin.
            int bin = Math.Clamp((int)((v - minVal) / range * (binCount - 1)), 0, binCount - 1);
            hist[bin]++;
            totalCounted++;
        }

        if (totalCounted == 0) return 0.01;

        // Compute global median
        int half = totalCounted / 2;
        int accum = 0, medianBin = 0;
        for (int i = 0; i < binCount; i++)
        {
            accum += hist[i];
            if (accum >= half) { medianBin = i; break; }
        }
        double median = minVal + (double)medianBin / (binCount - 1) * range;

        // Compute MAD from the value histogram
        var diffHist = new int[binCount];
        for (int i = 0; i < binCount; i++)
        {
            if (hist[i] == 0) continue;
            // Each bin is represented by its lower-edge value, so the absolute deviation is
            // quantised to the same bin width as the median.
            double absDiff = Math.Abs(minVal + i / (double)(binCount - 1) * range - median);
            int bin = Math.Clamp((int)(absDiff / range * (binCount - 1)), 0, binCount - 1);
            diffHist[bin] += hist[i];
        }

        accum = 0;
        int madBin = 0;
        for (int i = 0; i < binCount; i++)
        {
            accum += diffHist[i];
            if (accum >= half) { madBin = i; break; }
        }

        double mad = (double)madBin / (binCount - 1) * range;
        // 1.4826 scales a MAD to the standard deviation of a normal distribution; a MAD of 0.002
        // gives sigma ≈ 0.00297.
        return mad * 1.4826;
    }

    /// <summary>
    /// Simple median of a list of values.
    /// </summary>
    private static double MedianOfArray(double[] values)
    {
        if (values.Length == 0) return 0;
        var sorted = values.OrderBy(v => v).ToArray();
        int mid = sorted.Length / 2;
        // Even-length arrays average the two middle values.
        return sorted.Length % 2 == 0
            ? (sorted[mid - 1] + sorted[mid]) / 2.0
            : sorted[mid];
    }
}
