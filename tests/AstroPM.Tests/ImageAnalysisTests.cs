/*
 * Checks the image pipeline on synthetic frames whose true values are known. Pixels and header
 * cards written as FITS and XISF must read back. Placed Gaussian stars must be found at their
 * positions with FWHM ≈ 2.3548σ and HFR ≈ 1.1774σ. Fields built with a known blur gradient,
 * vignette, off-centre sharp zone, dust shadow or reflection ring must be reported as such. Last,
 * a star calibration fit must flag an outlying zero point and clear the flag once that star is
 * excluded.
 */
using JALVOTRO.AstroPM.Services;
using Xunit;

namespace JALVOTRO.AstroPM.Tests;

public class ImageAnalysisTests
{
    /// <summary>
    /// Frame size shared by most tests. Its 4:3 ratio lets a 60-pixel-wide thumbnail come out
    /// exactly 45 rows high.
    /// </summary>
    private const int W = 240, H = 180;

    [Fact]
    public void FitsAndXisf_ReadBackThePixelsAndHeaderValuesWritten()
    {
        var px = SyntheticFrames.Stars(W, H, new[] { (100.0, 80.0, 2.0, 0.6) });
        var dir = Directory.CreateTempSubdirectory("frames").FullName;
        try
        {
            // Each pass writes one encoding, 16-bit integer or 32-bit float, and also covers both
            // the .fits and .fit extensions. The 2e-5 tolerance for the integer file allows for a
            // 16-bit step of about 1.5e-5.
            foreach (var (name, float32) in new[] { ("u16.fits", false), ("f32.fit", true) })
            {
                var path = Path.Combine(dir, name);
                // Header values are given as raw card text, so the FILTER value is quoted and
                // blank-padded, and the reader must return it as plain "Ha".
                SyntheticFrames.WriteFits(path, px, W, H, float32, ("EXPTIME", "300."), ("FILTER", "'Ha      '"), ("GAIN", "100"));
                // A size limit of 1000 exceeds both sides, so the image comes back unscaled with
                // OriginalWidth and OriginalHeight equal to Width and Height.
                var img = FitsReader.ReadThumbnail(path, 1000)!;
                Assert.Equal((W, H, W, H), (img.Width, img.Height, img.OriginalWidth, img.OriginalHeight));
                // Every 997th pixel is compared. Since 997 is not a multiple of 240, the samples
                // move across columns as well as rows.
                for (int i = 0; i < px.Length; i += 997) Assert.Equal(px[i], img.Pixels[i], float32 ? 1e-6 : 2e-5);
                // The lookup for "filter" must find the FILTER card, so header keys are matched
                // without regard to case.
                Assert.Equal(("300.", "Ha", "100"), (img.Headers["EXPTIME"], img.Headers["filter"], img.Headers["GAIN"]));

                var thumb = FitsReader.ReadThumbnail(path, 60)!;
                // A 60-pixel width scales 240×180 down by 4, giving 45 rows.
                Assert.Equal((60, 45), (thumb.Width, thumb.Height));
                // Thumbnail pixel (1, 1) must carry the value of source pixel (4, 4), matching the
                // factor-of-4 scale.
                Assert.Equal(px[4 * W + 4], thumb.Pixels[thumb.Width + 1], float32 ? 1e-6 : 2e-5);
            }

            var xisf = Path.Combine(dir, "frame.xisf");
            SyntheticFrames.WriteXisf(xisf, px, W, H, ("EXPTIME", "120"), ("FILTER", "OIII"));
            var x = XisfReader.ReadThumbnail(xisf, 1000)!;
            Assert.Equal((W, H), (x.Width, x.Height));
            for (int i = 0; i < px.Length; i += 997) Assert.Equal(px[i], x.Pixels[i], 2e-5);
            Assert.Equal(("120", "OIII"), (x.Headers["EXPTIME"], x.Headers["FILTER"]));

            // A file with no FITS structure must give null rather than throw.
            File.WriteAllText(Path.Combine(dir, "bad.fits"), "not a fits file");
            Assert.Null(FitsReader.ReadThumbnail(Path.Combine(dir, "bad.fits"), 100));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void StarDetection_FindsThePlacedStarsWithTheirSize_AndAFlatFrameHasNone()
    {
        const double sigma = 1.8;
        // The grid holds 6×4 = 24 stars, all with σ 1.8. The expected FWHM is 2.3548·1.8 ≈ 4.24 px
        // and the expected HFR 1.1774·1.8 ≈ 2.12 px.
        var placed = SyntheticFrames.Grid(W, H, 6, 4, (_, _) => sigma);
        var image = SyntheticFrames.ToImage(SyntheticFrames.Stars(W, H, placed), W, H);

        // The same 5 is passed below as Sigma to DetectStarsVendor.
        var detected = ImageAnalyzer.DetectStars(image, 5);
        Assert.Null(detected.FailReason);
        Assert.Equal(placed.Count, detected.StarCount);
        foreach (var p in placed)
            Assert.Contains(detected.Stars, s => Math.Abs(s.CentroidX - p.X) < 0.3 && Math.Abs(s.CentroidY - p.Y) < 0.3);
        Assert.Equal(2.3548 * sigma, detected.MedianFWHM, 0.4);
        Assert.Equal(1.1774 * sigma, detected.MedianHFR, 0.4);

        foreach (var model in new[] { FitModel.Gaussian, FitModel.Moffat4 })
        {
            // Both fit models must keep all 24 stars at minR2 0.5. Widths are checked only for the
            // Gaussian model, which matches the profile drawn.
            var fitted = ImageAnalyzer.DetectStarsVendor(image, StarExtractorParams.Defaults with { Sigma = 5, FitModel = model }, 100, minR2: 0.5);
            Assert.Equal(placed.Count, fitted.StarCount);
            Assert.InRange(fitted.MedianFitQuality, 0.9, 1.0);
            if (model == FitModel.Gaussian)
            {
                Assert.Equal(2.3548 * sigma, fitted.MedianFWHM, 0.3);
                Assert.Equal(1.1774 * sigma, fitted.MedianHFR, 0.3);
            }
        }
        // Moffat refinement must keep every star, and its FWHM is allowed a wider 0.6 px
        // tolerance.
        var refined = ImageAnalyzer.RefineStarsMoffat4(image, detected, 0.5);
        Assert.Equal(placed.Count, refined.StarCount);
        Assert.Equal(2.3548 * sigma, refined.MedianFWHM, 0.6);

        // A frame with no stars must give a count of zero together with a FailReason.
        var flat = ImageAnalyzer.RunStarDetection(SyntheticFrames.ToImage(SyntheticFrames.Stars(W, H, []), W, H), 5, "Auto", 0);
        Assert.Equal(0, flat.StarCount);
        Assert.NotNull(flat.FailReason);
        // A minimum fit quality of 1.01 is above any possible R², so every star is rejected and a
        // FailReason is set.
        var unfit = ImageAnalyzer.RunStarDetection(image, 5, "Gaussian", 1.01f);
        Assert.Equal(0, unfit.StarCount);
        Assert.NotNull(unfit.FailReason);
    }

    [Fact]
    public void Tilt_ReportsTheCornerWhereStarsAreWider()
    {
        // Star σ grows from 1.4 at the top-left towards 1.4 + 1.6 = 3.0 at the bottom-right, so
        // the widest stars sit in that corner.
        var stars = SyntheticFrames.Grid(W, H, 9, 6, (x, y) => 1.4 + 1.6 * (x / W) * (y / H));
        var image = SyntheticFrames.ToImage(SyntheticFrames.Stars(W, H, stars), W, H);
        var detected = ImageAnalyzer.DetectStars(image, 5);
        var tilt = ImageAnalyzer.AnalyzeTilt(detected.Stars, W, H);
        Assert.Equal("Bot-Right", tilt.TiltDirection);
        Assert.True(tilt.TiltSeverity > 10);
        Assert.True(tilt.ZoneHFR[8] > tilt.ZoneHFR[0]);

        var even = ImageAnalyzer.AnalyzeTilt(ImageAnalyzer.DetectStars(SyntheticFrames.ToImage(
            SyntheticFrames.Stars(W, H, SyntheticFrames.Grid(W, H, 9, 6, (_, _) => 1.6)), W, H), 5).Stars, W, H);
        // A uniform σ 1.6 field must score below half the severity of the graded one.
        Assert.True(even.TiltSeverity < tilt.TiltSeverity / 2);

        // The same even field with no stars in its left third is still even.
        var leftEmpty = ImageAnalyzer.AnalyzeTilt(ImageAnalyzer.DetectStars(SyntheticFrames.ToImage(
            SyntheticFrames.Stars(W, H, SyntheticFrames.Grid(W, H, 9, 6, (_, _) => 1.6).Where(s => s.X > W / 3.0)), W, H), 5).Stars, W, H);
        // Dropping the left third of the stars must not make an even field look tilted, so a zone
        // with no stars must not drive the score.
        Assert.True(leftEmpty.TiltSeverity < tilt.TiltSeverity / 2);
    }

    [Fact]
    public void Vignetting_ReportsTheFalloffOfAFrameDarkenedToItsEdges()
    {
        double Bg(int x, int y)
        {
            // r is 0 at the centre and 1 at the corners. The corners sit at 0.2·(1 − 0.4) = 0.12,
            // which is 40 % below the centre's 0.2.
            double r = Math.Sqrt(Math.Pow((x - W / 2.0) / (W / 2.0), 2) + Math.Pow((y - H / 2.0) / (H / 2.0), 2)) / Math.Sqrt(2);
            return 0.2 * (1 - 0.4 * r * r);
        }
        // backgroundAt sets a background for each pixel, while background gives a constant one.
        var dark = ImageAnalyzer.AnalyzeVignetting(SyntheticFrames.Stars(W, H, [], backgroundAt: Bg), W, H);
        var flat = ImageAnalyzer.AnalyzeVignetting(SyntheticFrames.Stars(W, H, [], background: 0.2), W, H);
        Assert.True(dark.HasVignetting);
        // The range of 20–45 % brackets the 40 % corner drop, allowing for where the falloff is
        // measured.
        Assert.InRange(dark.FalloffPercent, 20, 45);
        Assert.False(flat.HasVignetting);
        // A flat frame must still read under 3 %.
        Assert.True(flat.FalloffPercent < 3);
    }

    [Fact]
    public void Collimation_ReportsTheOffsetOfAFrameWhoseSharpStarsAreShifted()
    {
        // The sharpest stars lie to the right of the centre, so the optical centre moves east of it.
        var stars = SyntheticFrames.Grid(W, H, 9, 6, (x, _) => 1.3 + 2.0 * Math.Abs(x - 0.75 * W) / W);
        // Star σ is 1.3 at x = 180, three quarters across, and rises to 2.8 at the left edge and
        // 1.8 at the right. This puts the sharp zone right of centre.
        var detected = ImageAnalyzer.DetectStars(SyntheticFrames.ToImage(SyntheticFrames.Stars(W, H, stars), W, H), 5);
        var result = ImageAnalyzer.AnalyzeCollimation(detected.Stars, W, H);
        Assert.True(result.OpticalCenterX > result.GeometricCenterX + 5);
        Assert.True(result.ShiftPercent > 2);
        Assert.Contains(result.ShiftDirection, new[] { "E", "NE", "SE" });
        // The geometric centre must equal W/2 = 120 when rounded to one decimal place.
        Assert.Equal(W / 2.0, result.GeometricCenterX, 1);

        // An even field reads about as even with its top-left zone empty: that zone is left out of the asymmetry.
        var even = SyntheticFrames.Grid(W, H, 12, 8, (_, _) => 1.6);
        var full = ImageAnalyzer.AnalyzeCollimation(ImageAnalyzer.DetectStars(SyntheticFrames.ToImage(SyntheticFrames.Stars(W, H, even), W, H), 5).Stars, W, H);
        // Stars with both X ≤ 80 and Y ≤ 60 are dropped, emptying the top-left zone, which
        // ZoneStarCount[0] must then show.
        var holed = ImageAnalyzer.AnalyzeCollimation(ImageAnalyzer.DetectStars(SyntheticFrames.ToImage(
            SyntheticFrames.Stars(W, H, even.Where(s => s.X > W / 3.0 || s.Y > H / 3.0)), W, H), 5).Stars, W, H);
        Assert.Equal(0, holed.ZoneStarCount[0]);
        // The message prints both scores on failure, and the 0.01 margin absorbs detection noise.
        Assert.True(holed.AsymmetryScore <= full.AsymmetryScore + 0.01, $"{holed.AsymmetryScore} vs {full.AsymmetryScore}");
    }

    [Fact]
    public void ArtifactDetector_FindsTheRingsPlacedOnTheFrame_ButNoArc()
    {
        // A larger frame than W×H leaves room for the 300-pixel ring below.
        const int w = 800, h = 600;
        // A dust shadow: a dark ring 6–30 px from (300, 250), 7 % below the background.
        double Bg(int x, int y) => Math.Abs(Math.Sqrt((x - 300) * (x - 300) + (y - 250) * (y - 250)) - 18) < 12 ? 0.28 : 0.3;
        // Noise of 0.001 puts the 0.02 dip at twenty times the pixel noise.
        var result = ArtifactDetector.Detect(SyntheticFrames.Stars(w, h, [], noise: 0.001, backgroundAt: Bg), w, h);
        Assert.Contains(result.Artifacts, a => a.Type == ArtifactType.DustMote && Math.Abs(a.CenterX - 300) < 8 && Math.Abs(a.CenterY - 250) < 8);
        Assert.True(result.DustCount >= 1);
        // An even background at the same noise must report no artifact at all.
        var clean = ArtifactDetector.Detect(SyntheticFrames.Stars(w, h, [], noise: 0.001, background: 0.3), w, h);
        Assert.Empty(clean.Artifacts);
        // Doubled noise with another seed must not produce a reflection ring from noise alone.
        var noise = ArtifactDetector.Detect(SyntheticFrames.Stars(w, h, [], noise: 0.002, background: 0.3, seed: 2), w, h);
        Assert.DoesNotContain(noise.Artifacts, a => a.Type == ArtifactType.ReflectionRing);

        // A faint ring of radius 150 px (σ 4 px) round the frame centre is reported at its true diameter.
        double Centred(int x, int y) { double d = Math.Sqrt((x - 400.0) * (x - 400.0) + (y - 300.0) * (y - 300.0)) - 150; return 0.3 + 0.02 * Math.Exp(-d * d / 32); }
        // The ring adds 0.02 over 0.3 with exp(−d²/32), which is σ = 4 px since 2σ² = 32.
        // DiameterPx must fall within 6 of 300.
        var centred = ArtifactDetector.Detect(SyntheticFrames.Stars(w, h, [], noise: 0.002, backgroundAt: Centred), w, h);
        Assert.Contains(centred.Artifacts, a => a.Type == ArtifactType.ReflectionRing && Math.Abs(a.DiameterPx - 300) < 6);

        // A bright ring 12–24 px from (300, 250) is a reflection ring; its right half alone is not round.
        bool InRing(int x, int y) => Math.Abs(Math.Sqrt((x - 300) * (x - 300) + (y - 250) * (y - 250)) - 18) < 6;
        // Pixels with |r − 18| < 6 lie 12–24 px from the centre and are lifted 10 % above the
        // background.
        var ring = ArtifactDetector.Detect(SyntheticFrames.Stars(w, h, [], noise: 0.001, backgroundAt: (x, y) => InRing(x, y) ? 0.33 : 0.3), w, h);
        Assert.Contains(ring.Artifacts, a => a.Type == ArtifactType.ReflectionRing && Math.Abs(a.CenterX - 300) < 8 && Math.Abs(a.CenterY - 250) < 8);
        // Only x > 300 is brightened, leaving a half ring, and nothing may be reported within 30
        // px of its centre.
        var arc = ArtifactDetector.Detect(SyntheticFrames.Stars(w, h, [], noise: 0.001, backgroundAt: (x, y) => x > 300 && InRing(x, y) ? 0.33 : 0.3), w, h);
        Assert.DoesNotContain(arc.Artifacts, a => Math.Abs(a.CenterX - 300) < 30 && Math.Abs(a.CenterY - 250) < 30);
    }

    [Fact]
    public void Calibration_FlagsTheOutlyingZeroPoint_AndDropsTheFlagOnceTheStarIsExcluded()
    {
        // Four zero points lie between 21.0 and 21.2, and one sits at 23.0. The fit must flag the
        // 23.0 star, keep four, and return (21.0 + 21.1 + 21.2 + 21.1)/4 = 21.1.
        var stars = new[] { 21.0, 21.1, 21.2, 21.1, 23.0 }.Select(zp => new CalStar { ZeroPoint = zp, EPerSec = 100 }).ToList();
        var (zp, _, count) = StarCalibration.Fit(stars);
        Assert.True(stars[4].IsOutlier);
        Assert.Equal(4, count);
        Assert.Equal(21.1, zp, 3);

        // After exclusion the next Fit clears IsOutlier, so the flag describes included stars
        // only.
        stars[4].Included = false;
        StarCalibration.Fit(stars);
        Assert.False(stars[4].IsOutlier);
    }
}
