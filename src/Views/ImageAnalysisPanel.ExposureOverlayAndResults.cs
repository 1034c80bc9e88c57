/*
 * Draws the exposure overlay on OverlayCanvas from an exposure result and keeps the results
 * panel's rows in step with the analysis outputs. The overlay draws one circle per star, colored
 * by its normalized peak. It adds dashed circles over saturated regions, a summary badge at the
 * top, a background-ADU badge at the bottom, and a vertical color legend on the left. Every result
 * row goes through UpdateResultRow, which maps a Good/Warn/Bad/Idle state to a dot color, value
 * color and bar width. RunAutoAnalyses reads the shared _lastStarResult and _imageData, runs tilt,
 * curvature, vignetting, collimation and exposure in that order, and stores the exposure result in
 * _lastExposureResult.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using JALVOTRO.AstroPM.Services;

namespace JALVOTRO.AstroPM.Views
{
    public partial class ImageAnalysisPanel : UserControl
    {
        /// <summary>
        /// Needs _imageData to be set, since the image size scales every coordinate. ClearOverlay
        /// runs first and _activeOverlay is set before UpdateOverlayIndicators, so the indicators
        /// see "exposure" as the active overlay.
        /// </summary>
        private void DrawExposureOverlay(ImageAnalyzer.ExposureResult result)
        {
            ClearOverlay();
            _activeOverlay = "exposure";
            UpdateOverlayIndicators();

            Rect imageRect = GetImageRect();
            int imgW = _imageData.Width;
            int imgH = _imageData.Height;
            // Maps image pixel coordinates to canvas coordinates. For example, a 4000 px wide
            // image shown 800 px wide gives scaleX 0.2.
            double scaleX = imageRect.Width / imgW;
            double scaleY = imageRect.Height / imgH;
            // Crowded fields get smaller minimum circles, unless zoom makes pixels large. With
            // 1200 stars the base is 2.5; at scale 0.2 the zoom term is 0.3, so 2.5 wins; at scale
            // 4 the zoom term of 6 wins.
            double minCircleRadius = Math.Max(result.Stars.Count > 1000 ? 2.5 : result.Stars.Count > 500 ? 3.0 : 4.0,
                                              Math.Min(scaleX, scaleY) * 1.5);
            // Thinner strokes above 1000 stars keep dense fields readable.
            double strokeThickness = result.Stars.Count > 1000 ? 1.0 : 1.5;

            // Draw star circles with color gradient encoding intensity
            foreach (var star in result.Stars)
            {
                double x = imageRect.X + star.CentroidX * scaleX;
                double y = imageRect.Y + star.CentroidY * scaleY;
                // The radius is 1.5 × HFR in canvas units but never below the minimum. It uses
                // scaleX only, so the circles stay round even if the two axes scale differently.
                // HFR 3 px at scale 0.2 gives 0.9, which is raised to the minimum.
                double r = Math.Max(minCircleRadius, star.HFR * scaleX * 1.5);

                // Color gradient: blue (dim) → green → red (bright)
                Color gradeColor = ExposureGradientColor(star.NormalizedPeak);
                // Each star gets its own brush because its color depends on its peak; freezing
                // makes the brush unmodifiable, which WPF can render more cheaply.
                var brush = new SolidColorBrush(gradeColor);
                brush.Freeze();

                var ellipse = new Ellipse
                {
                    Width = r * 2,
                    Height = r * 2,
                    Stroke = brush,
                    StrokeThickness = strokeThickness,
                    Fill = null
                };
                // Offsetting by r centers the ellipse's bounding box on the star centroid.
                Canvas.SetLeft(ellipse, x - r);
                Canvas.SetTop(ellipse, y - r);
                OverlayCanvas.Children.Add(ellipse);
            }

            // Draw saturation regions on top
            var saturatedBrush = MakeBrush("#FF1744");

            foreach (var region in result.SaturatedRegions)
            {
                double x = imageRect.X + region.CentroidX * scaleX;
                double y = imageRect.Y + region.CentroidY * scaleY;
                // At least 2 px larger than the smallest star circle and 4 px beyond the region's
                // scaled radius, so the dashed ring sits outside any star circle at the same spot.
                double r = Math.Max(minCircleRadius + 2, region.Radius * scaleX + 4);
                var ellipse = new Ellipse
                {
                    Width = r * 2,
                    Height = r * 2,
                    Stroke = saturatedBrush,
                    StrokeDashArray = new DoubleCollection { 4, 3 },
                    StrokeThickness = 2.5,
                    Fill = null
                };
                Canvas.SetLeft(ellipse, x - r);
                Canvas.SetTop(ellipse, y - r);
                OverlayCanvas.Children.Add(ellipse);
            }

            // Summary badge
            int regionCount = result.SaturatedRegions.Count;
            // The plural suffix is dropped only for exactly one region, so 0 reads "regions".
            string summaryText = $"Exposure: {result.TotalStarsAnalyzed} stars, {regionCount} saturated region{(regionCount != 1 ? "s" : "")}";
            Color summaryColor = (Color)ColorConverter.ConvertFromString("#4FC3F7");
            AddOverlaySummaryBadge(imageRect, summaryText, summaryColor);

            // Update Exposure result row
            ResState exState = regionCount == 0 ? ResState.Good : regionCount <= 3 ? ResState.Warn : ResState.Bad;
            string exVal = $"{regionCount} sat";
            string exSub = regionCount == 0 ? "No saturated regions" : $"{regionCount} saturated region{(regionCount != 1 ? "s" : "")}";
            // The state set above is 0 regions Good, 1–3 Warn, 4 or more Bad, the same rule
            // RunAutoAnalyses applies, so the row reads the same whichever path updates it.
            UpdateResultExposure(exVal, exSub, exState);

            // ADU statistics badge at bottom of image
            var statsBadge = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(200, 20, 20, 20)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 5, 10, 5)
            };
            // A bit depth of 32 is treated as float data and shown with four decimals; other
            // depths are shown as whole ADU.
            var statsText = new TextBlock
            {
                Text = result.DetectedBitDepth == 32
                    ? $"Background ADU — Mean: {result.BackgroundMean:F4}  |  Median: {result.BackgroundMedian:F4}  |  Min: {result.BackgroundMin:F4}  |  Max: {result.BackgroundMax:F4}"
                    : $"Background ADU — Mean: {result.BackgroundMean:F0}  |  Median: {result.BackgroundMedian:F0}  |  Min: {result.BackgroundMin:F0}  |  Max: {result.BackgroundMax:F0}",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Consolas"),
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAAAAA"))
            };
            statsBadge.Child = statsText;
            // Measuring with unlimited space fills DesiredSize before the badge is on the canvas,
            // which the centering math below needs.
            statsBadge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double statsX = imageRect.X + (imageRect.Width - statsBadge.DesiredSize.Width) / 2;
            // Bottom edge sits 6 px above the image's bottom edge, horizontally centered.
            double statsY = imageRect.Y + imageRect.Height - statsBadge.DesiredSize.Height - 6;
            Canvas.SetLeft(statsBadge, statsX);
            Canvas.SetTop(statsBadge, statsY);
            OverlayCanvas.Children.Add(statsBadge);

            // Vertical luminance legend bar (left side)
            DrawExposureLegendBar(imageRect, result);
        }

        /// <summary>
        /// The legend bar is 70% of the displayed image height, capped at 300 px, placed 10 px in
        /// from the left and centered vertically. It uses the same gradient as the star circles, so
        /// colors can be read back as peak levels.
        /// </summary>
        private void DrawExposureLegendBar(Rect imageRect, ImageAnalyzer.ExposureResult result)
        {
            double barWidth = 18;
            double barHeight = Math.Min(imageRect.Height * 0.7, 300);
            double labelWidth = 48;
            double totalWidth = barWidth + labelWidth + 4;
            double startX = imageRect.X + 10;
            double startY = imageRect.Y + (imageRect.Height - barHeight) / 2;

            // Background behind bar region
            var bgRect = new Border
            {
                Width = totalWidth + 8,
                Height = barHeight + 36,
                Background = new SolidColorBrush(Color.FromArgb(180, 15, 15, 15)),
                CornerRadius = new CornerRadius(4)
            };
            // The backdrop starts 4 px left and 18 px above the bar, leaving room for the
            // bit-depth label drawn above the strip.
            Canvas.SetLeft(bgRect, startX - 4);
            Canvas.SetTop(bgRect, startY - 18);
            OverlayCanvas.Children.Add(bgRect);

            // Draw color strip row by row
            int steps = (int)barHeight;
            // One rectangle per pixel row of bar height, so at most 300 rows. Each row is 2 px
            // tall but placed 1 px apart, so neighbors overlap by one pixel.
            for (int i = 0; i < steps; i++)
            {
                // Row 0 gets t = 1 (bright, red) and the last row gets t = 0 (dim, blue), matching
                // the labels: saturation at the top, minimum peak at the bottom.
                double t = 1.0 - (double)i / (steps - 1); // top = bright (t=1), bottom = dim (t=0)
                var brush = new SolidColorBrush(ExposureGradientColor(t));
                brush.Freeze();
                var row = new Rectangle { Width = barWidth, Height = 2, Fill = brush };
                Canvas.SetLeft(row, startX);
                Canvas.SetTop(row, startY + i);
                OverlayCanvas.Children.Add(row);
            }

            // Border
            var borderRect = new Rectangle { Width = barWidth, Height = barHeight, Stroke = MakeBrush("#666666"), StrokeThickness = 1, Fill = null };
            Canvas.SetLeft(borderRect, startX);
            Canvas.SetTop(borderRect, startY);
            OverlayCanvas.Children.Add(borderRect);

            // Labels with ADU values
            double satLevel = result.SaturationLevel;
            double minPeak = result.MinStarPeak;
            // Midpoint between the dimmest star peak and saturation. For example, minPeak 1535
            // with saturation 65535 gives 33535.
            double midPeak = minPeak + (satLevel - minPeak) / 2.0;
            int bitDepth = result.DetectedBitDepth;

            // For float data the top label is fixed at "1.0" regardless of SaturationLevel, and
            // the lower labels use more decimals so small fractions stay visible.
            string highLabel = bitDepth == 32 ? "1.0" : $"{satLevel:F0}";
            string midLabel = bitDepth == 32 ? $"{midPeak:F2}" : $"{midPeak:F0}";
            string lowLabel = bitDepth == 32 ? $"{minPeak:F3}" : $"{minPeak:F0}";
            // Yields "Float" for 32-bit data, otherwise text such as "16-bit".
            string depthLabel = bitDepth == 32 ? "Float" : $"{bitDepth}-bit";

            var labelBrush = MakeBrush("#CCCCCC");
            var dimLabelBrush = MakeBrush("#888888");

            double labelX = startX + barWidth + 4;
            // Labels are shifted up 7 px so the text sits around the top, middle and bottom ticks
            // drawn below.
            AddLegendLabel(highLabel, labelX, startY - 7, labelBrush, 10);
            AddLegendLabel(midLabel,   labelX, startY + barHeight / 2 - 7, dimLabelBrush, 9);
            AddLegendLabel(lowLabel,   labelX, startY + barHeight - 7, labelBrush, 10);
            // Centered above the strip on the assumption that the label is about 30 px wide, in
            // the space reserved by the backdrop's 18 px top margin.
            AddLegendLabel(depthLabel, startX + (barWidth - 30) / 2, startY - 16, dimLabelBrush, 9);

            // Tick marks at top, middle, bottom
            var tickBrush = MakeBrush("#888888");
            // The three ticks match the heights of the high, middle and low labels.
            foreach (double tickY in new[] { startY, startY + barHeight / 2, startY + barHeight })
            {
                var tick = new Line { X1 = startX + barWidth, Y1 = tickY, X2 = startX + barWidth + 3, Y2 = tickY, Stroke = tickBrush, StrokeThickness = 1 };
                OverlayCanvas.Children.Add(tick);
            }
        }

        /// <summary>
        /// Shared text style for legend labels, placed by top-left corner on OverlayCanvas.
        /// </summary>
        private void AddLegendLabel(string text, double x, double y, SolidColorBrush brush, double fontSize)
        {
            var tb = new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                FontFamily = new FontFamily("Consolas"),
                FontWeight = FontWeights.SemiBold,
                Foreground = brush
            };
            Canvas.SetLeft(tb, x);
            Canvas.SetTop(tb, y);
            OverlayCanvas.Children.Add(tb);
        }

        /// <summary>
        /// Piecewise-linear ramp: t below 0.5 blends blue to green, t from 0.5 up blends green to
        /// red. Clamping keeps every channel inside 0–255 before the byte casts, which truncate.
        /// For example, t = 0.25 gives u = 0.5 and (71,170,162); t = 0.75 gives (160,121,67).
        /// </summary>
        private static Color ExposureGradientColor(double t)
        {
            t = Math.Clamp(t, 0, 1);
            // Two linear segments: blue → green → red
            byte r, g, b;
            if (t < 0.5)
            {
                double u = t * 2.0;
                // blue (66,165,245) → green (76,175,80)
                r = (byte)(66 + (10 * u));
                g = (byte)(165 + (10 * u));
                b = (byte)(245 + (-165 * u));
            }
            else
            {
                double u = (t - 0.5) * 2.0;
                // green (76,175,80) → red (244,67,54)
                r = (byte)(76 + (168 * u));
                g = (byte)(175 + (-108 * u));
                b = (byte)(80 + (-26 * u));
            }
            return Color.FromRgb(r, g, b);
        }

        /// <summary>
        /// Dark, semi-transparent badge centered horizontally, 6 px below the image's top edge. The
        /// text color is the caller's.
        /// </summary>
        private void AddOverlaySummaryBadge(Rect imageRect, string text, Color color)
        {
            var badge = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(200, 20, 20, 20)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 5, 10, 5)
            };
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(color)
            };
            badge.Child = tb;
            badge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            double badgeX = imageRect.X + (imageRect.Width - badge.DesiredSize.Width) / 2;
            double badgeY = imageRect.Y + 6;
            Canvas.SetLeft(badge, badgeX);
            Canvas.SetTop(badge, badgeY);
            OverlayCanvas.Children.Add(badge);
        }

        // ══════════════════════════════════════════
        // Results panel helpers
        // ══════════════════════════════════════════

        private static SolidColorBrush BrushForState(ResState s) => s switch
        {
            ResState.Good => _resGood,
            ResState.Warn => _resWarn,
            ResState.Bad  => _resBad,
            _             => _resIdle
        };

        /// <summary>
        /// Updates one results row. The dot always takes the state color. The subtitle changes only
        /// when both its block and subText are non-null, so passing null keeps the current
        /// subtitle. The bar collapses to width 0 for Idle or a missing fraction; otherwise it is
        /// ResBarMaxWidth × the fraction clamped to 0–1, so a fraction of 0.5 fills half the bar in
        /// the state color.
        /// </summary>
        private void UpdateResultRow(
            Ellipse dot, TextBlock valueBlock, TextBlock? subBlock,
            Border? bar,
            string valueText, string? subText, double? barFraction, ResState state)
        {
            var brush = BrushForState(state);
            dot.Fill = brush;
            valueBlock.Text = valueText;
            valueBlock.Foreground = state == ResState.Idle ? _resIdle : brush;
            if (subBlock != null && subText != null)
                subBlock.Text = subText;
            if (bar != null)
            {
                if (state == ResState.Idle || !barFraction.HasValue)
                {
                    bar.Width = 0;
                }
                else
                {
                    double fraction = Math.Clamp(barFraction.Value, 0, 1);
                    bar.Width = ResBarMaxWidth * fraction;
                    bar.Background = brush;
                }
            }
        }

        /// <summary>
        /// Returns all twelve rows to Idle with a dash value, their default subtitles and empty
        /// bars, and shows the results hint again.
        /// </summary>
        private void ResetAllResults()
        {
            UpdateResultRow(DotResHFR, ValResHFR, SubResHFR, BarResHFR, "—", "Half-flux radius (px)", null, ResState.Idle);
            UpdateResultRow(DotResFWHM, ValResFWHM, SubResFWHM, BarResFWHM, "—", "Full-width half-max (px)", null, ResState.Idle);
            UpdateResultRow(DotResEcc, ValResEcc, SubResEcc, BarResEcc, "—", "0 = round, 1 = elongated", null, ResState.Idle);
            UpdateResultRow(DotResStars, ValResStars, SubResStars, null, "—", "Stars detected", null, ResState.Idle);
            UpdateResultRow(DotResTilt, ValResTilt, SubResTilt, BarResTilt, "—", "Not run", null, ResState.Idle);
            UpdateResultRow(DotResCurv, ValResCurv, SubResCurv, BarResCurv, "—", "Not run", null, ResState.Idle);
            UpdateResultRow(DotResVignette, ValResVignette, SubResVignette, BarResVignette, "—", "Not run", null, ResState.Idle);
            UpdateResultRow(DotResColl, ValResColl, SubResColl, BarResColl, "—", "Not run", null, ResState.Idle);
            UpdateResultRow(DotResDust, ValResDust, SubResDust, null, "—", "Not run", null, ResState.Idle);
            UpdateResultRow(DotResMean, ValResMean, SubResMean, BarResMean, "—", "Background brightness", null, ResState.Idle);
            UpdateResultRow(DotResAirmass, ValResAirmass, SubResAirmass, BarResAirmass, "—", "Not available in header", null, ResState.Idle);
            UpdateResultRow(DotResExposure, ValResExposure, SubResExposure, null, "—", "Not run", null, ResState.Idle);
            TxtResultsHint.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Prefers an explicit plate scale. Otherwise it uses 206.265 × pixel size (µm) ÷ focal
        /// length (mm), so 3.76 µm at 500 mm gives about 1.55″/px. Returns 0 when neither is known,
        /// and callers then show pixel-only subtitles.
        /// </summary>
        private double GetArcsecPerPixel()
        {
            if (_plateScaleArcsecPerPx > 0) return _plateScaleArcsecPerPx;
            if (_focalLengthMm > 0 && _pixelSizeUm > 0)
                return _pixelSizeUm * 206.265 / _focalLengthMm;
            return 0;
        }

        private void UpdateResultsFromStarDetection(double hfr, double fwhm, double eccentricity, int starCount, double meanAdu)
        {
            UpdateCalibrateButton();
            TxtResultsHint.Visibility = Visibility.Collapsed;
            double arcsec = GetArcsecPerPixel();

            // HFR (px): good <5, warn 5-7, bad >7
            var hfrState = hfr < 3 ? ResState.Good : (hfr < 5 ? ResState.Good : (hfr < 7 ? ResState.Warn : ResState.Bad));
            // HFR is Good below 5 (both first branches give Good), Warn from 5 to below 7, Bad
            // from 7. The bar is HFR/10 capped at 1. With 2.5 px at 1.55″/px the subtitle shows
            // 3.88″ and the bar is a quarter full.
            var hfrSub = arcsec > 0 ? $"Half-flux radius — {hfr * arcsec:F2}″" : "Half-flux radius (px)";
            UpdateResultRow(DotResHFR, ValResHFR, SubResHFR, BarResHFR, $"{hfr:F2}", hfrSub, Math.Min(hfr / 10.0, 1.0), hfrState);

            // FWHM (px): good <8, warn 8-12, bad >12
            var fwhmState = fwhm < 4 ? ResState.Good : (fwhm < 8 ? ResState.Good : (fwhm < 12 ? ResState.Warn : ResState.Bad));
            var fwhmSub = arcsec > 0 ? $"Full-width half-max — {fwhm * arcsec:F2}″" : "Full-width half-max (px)";
            // FWHM is Good below 8 px, Warn below 12, Bad from 12, and the bar fills at 16 px. The
            // subtitle converts to arcseconds only when a scale is known.
            UpdateResultRow(DotResFWHM, ValResFWHM, SubResFWHM, BarResFWHM, $"{fwhm:F2}", fwhmSub, Math.Min(fwhm / 16.0, 1.0), fwhmState);

            // Eccentricity: <0.4 good, 0.4-0.8 warn, >0.8 bad
            var eccState = eccentricity < 0.4 ? ResState.Good : (eccentricity < 0.6 ? ResState.Warn : (eccentricity < 0.8 ? ResState.Warn : ResState.Bad));
            // The state splits at 0.4 and 0.8, while the subtitle also splits the Warn band at
            // 0.6. The raw eccentricity is the bar fraction, which UpdateResultRow clamps.
            var eccSub = eccentricity < 0.4 ? "Round stars" : (eccentricity < 0.6 ? "Slightly elongated" : (eccentricity < 0.8 ? "Elongated" : "Very elongated"));
            UpdateResultRow(DotResEcc, ValResEcc, SubResEcc, BarResEcc, $"{eccentricity:F2}", eccSub, eccentricity, eccState);

            // Stars detected: good if >150, warn if 50-150, bad if <50
            var starsState = starCount < 50 ? ResState.Bad : (starCount < 150 ? ResState.Warn : ResState.Good);
            // Fewer than 50 stars is Bad, 50–149 Warn, 150 or more Good. This row has no bar.
            UpdateResultRow(DotResStars, ValResStars, SubResStars, null, $"{starCount}", $"{starCount} stars detected", null, starsState);

            // Mean ADU: values below 1 are treated as normalized and scaled to 0-65535
            double aduNormalized = meanAdu < 1.0 ? meanAdu * 65535.0 : meanAdu;
            // Means below 1 are taken as normalized and scaled by 65535 before the thresholds. For
            // example, 0.05 becomes 3276.75, which is Good, with a bar of 0.05 and a displayed
            // value of "0.0500". Raw means are shown rounded to whole ADU.
            ResState aduState;
            string aduSub;
            if (aduNormalized < 100) { aduState = ResState.Warn; aduSub = "Low — may be underexposed"; }
            else if (aduNormalized < 20000) { aduState = ResState.Good; aduSub = "Well within linear range"; }
            else if (aduNormalized < 50000) { aduState = ResState.Warn; aduSub = "Bright — watch for clipping"; }
            else { aduState = ResState.Bad; aduSub = "Clipped / saturated"; }
            double aduBarFrac = Math.Min(aduNormalized / 65535.0, 1.0);
            string aduValStr = meanAdu < 1.0 ? $"{meanAdu:F4}" : $"{Math.Round(meanAdu)}";
            UpdateResultRow(DotResMean, ValResMean, SubResMean, BarResMean, aduValStr, aduSub, aduBarFrac, aduState);
        }

        /// <summary>
        /// Below 10% is Good (the label still separates Excellent under 5), below 20% Warn,
        /// otherwise Bad. The bar fills at 40%, so 15% gives Warn, "Moderate" and a bar at 0.375.
        /// </summary>
        private void UpdateResultTilt(double severityPct, string direction)
        {
            TxtResultsHint.Visibility = Visibility.Collapsed;
            var state = severityPct < 5 ? ResState.Good : (severityPct < 10 ? ResState.Good : (severityPct < 20 ? ResState.Warn : ResState.Bad));
            string sev = severityPct < 5 ? "Excellent" : (severityPct < 10 ? "Good" : (severityPct < 20 ? "Moderate" : "Severe"));
            UpdateResultRow(DotResTilt, ValResTilt, SubResTilt, BarResTilt, $"{severityPct:F0}%", $"{sev} • {direction}", Math.Min(severityPct / 40.0, 1.0), state);
        }

        /// <summary>
        /// Below 10% is Good, 10% to below 50% Warn, from 50% Bad. The bar fills at 80%. The rating
        /// word comes from the caller, and the percentage appears in the subtitle only from 10% up.
        /// </summary>
        private void UpdateResultCurvature(double curvaturePct, string rating)
        {
            TxtResultsHint.Visibility = Visibility.Collapsed;
            var state = curvaturePct < 10 ? ResState.Good : (curvaturePct < 25 ? ResState.Warn : (curvaturePct < 50 ? ResState.Warn : ResState.Bad));
            string sub = curvaturePct < 10 ? $"{rating} field" : $"{rating} — edges {curvaturePct:F0}% larger than center";
            UpdateResultRow(DotResCurv, ValResCurv, SubResCurv, BarResCurv, $"{curvaturePct:F0}%", sub, Math.Min(curvaturePct / 80.0, 1.0), state);
        }

        /// <summary>
        /// The thresholds are inclusive: up to 20% is Good, up to 40% Warn, above that Bad. The bar
        /// fills at 60% falloff.
        /// </summary>
        private void UpdateResultVignetting(double falloffPct)
        {
            TxtResultsHint.Visibility = Visibility.Collapsed;
            var state = falloffPct <= 20 ? ResState.Good : (falloffPct <= 40 ? ResState.Warn : ResState.Bad);
            string sub = falloffPct <= 20 ? "Minimal falloff" : (falloffPct <= 40 ? "Moderate falloff" : "Significant falloff");
            UpdateResultRow(DotResVignette, ValResVignette, SubResVignette, BarResVignette, $"{falloffPct:F1}%", sub, Math.Min(falloffPct / 60.0, 1.0), state);
        }

        /// <summary>
        /// Below 5% offset is Good, below 15% Warn, otherwise Bad, and the bar fills at 30%. The
        /// subtitle text is passed in whole by the caller.
        /// </summary>
        private void UpdateResultCollimation(double offsetPct, string summary)
        {
            TxtResultsHint.Visibility = Visibility.Collapsed;
            var state = offsetPct < 5 ? ResState.Good : (offsetPct < 15 ? ResState.Warn : ResState.Bad);
            UpdateResultRow(DotResColl, ValResColl, SubResColl, BarResColl, $"{offsetPct:F1}%", summary, Math.Min(offsetPct / 30.0, 1.0), state);
        }

        /// <summary>
        /// No artifacts is Good, 1–2 Warn, 3 or more Bad. The subtitle switch handles the singular
        /// case separately.
        /// </summary>
        private void UpdateResultDust(int artifactCount)
        {
            TxtResultsHint.Visibility = Visibility.Collapsed;
            var state = artifactCount == 0 ? ResState.Good : (artifactCount <= 2 ? ResState.Warn : ResState.Bad);
            string sub = artifactCount switch
            {
                0 => "No artifacts marked",
                1 => "1 artifact marked",
                _ => $"{artifactCount} artifacts marked"
            };
            UpdateResultRow(DotResDust, ValResDust, SubResDust, null, $"{artifactCount}", sub, null, state);
        }

        /// <summary>
        /// Headline, subtitle and state are all chosen by the caller; the exposure row has no bar.
        /// </summary>
        private void UpdateResultExposure(string headline, string sub, ResState state)
        {
            TxtResultsHint.Visibility = Visibility.Collapsed;
            UpdateResultRow(DotResExposure, ValResExposure, SubResExposure, null, headline, sub, null, state);
        }

        /// <summary>
        /// Does nothing until a star detection result and image exist. Each analysis updates its
        /// row as soon as it finishes, so if one throws, the rows before it keep their new values,
        /// the later steps are skipped and no error is shown.
        /// </summary>
        private void RunAutoAnalyses()
        {
            if (_lastStarResult == null || _imageData == null)
                return;
            try
            {
                var stars = _lastStarResult.Stars;
                int w = _imageData.Width, h = _imageData.Height;

                // ── Tilt ──
                var tilt = ImageAnalyzer.AnalyzeTilt(stars, w, h);
                UpdateResultTilt(tilt.TiltSeverity, tilt.TiltDirection);

                // ── Curvature (outer vs center HFR) ──
                var zoneHfrs = tilt.ZoneHFR;
                // Zone HFRs are indexed 0–8, with index 4 used as the center. Zones with HFR 0 or
                // less are left out of the outer average.
                var outerZones = new[] { 0, 1, 2, 3, 5, 6, 7, 8 }
                                    .Where(i => zoneHfrs[i] > 0).Select(i => zoneHfrs[i]).ToArray();
                double centerHfr = zoneHfrs[4];
                double avgOuter = outerZones.Length > 0 ? outerZones.Average() : 0;
                // Curvature is the percent by which the outer average exceeds the center. A center
                // of 2.0 and an outer average of 2.5 give 25%, rated "Moderate". A missing center
                // or outer value gives 0, rated "Flat".
                double curvature = (centerHfr > 0 && avgOuter > 0) ? ((avgOuter - centerHfr) / centerHfr) * 100.0 : 0;
                string curvRating = curvature < 10 ? "Flat" : curvature < 25 ? "Slight" :
                                    curvature < 50 ? "Moderate" : "Severe";
                UpdateResultCurvature(curvature, curvRating);

                // ── Vignetting ──
                var vignette = ImageAnalyzer.AnalyzeVignetting(_imageData.Pixels, w, h);
                UpdateResultVignetting(vignette.FalloffPercent);

                // ── Collimation ──
                var collim = ImageAnalyzer.AnalyzeCollimation(stars, w, h);
                // The summary wording uses its own cutoffs (2% and 5%), separate from the
                // row-state thresholds in UpdateResultCollimation.
                string collimSummary = collim.ShiftPercent <= 2 ? "Excellent" :
                                       collim.ShiftPercent <= 5 ? "Acceptable" : "Needs Adjustment";
                UpdateResultCollimation(collim.ShiftPercent, $"{collimSummary} • {collim.ShiftDirection}");

                // ── Exposure ──
                var exposure = ImageAnalyzer.AnalyzeExposure(_imageData, stars);
                // The result is kept in _lastExposureResult, and the row follows the same 0 / 1–3
                // / 4+ rule as DrawExposureOverlay.
                _lastExposureResult = exposure;
                int regionCount = exposure.SaturatedRegions.Count;
                var exState = regionCount == 0 ? ResState.Good : (regionCount <= 3 ? ResState.Warn : ResState.Bad);
                string exHeadline = $"{regionCount} sat";
                string exSub2 = regionCount == 0 ? "No saturated regions" : $"{regionCount} saturated region{(regionCount != 1 ? "s" : "")}";
                UpdateResultExposure(exHeadline, exSub2, exState);
            }
            catch (Exception)
            {
                // Auto analyses failed — silently ignore
            }
        }

        /// <summary>
        /// Below 1.7 is Good (both first branches give Good), below 2.2 Warn, otherwise Bad.
        /// </summary>
        private void UpdateResultAirmass(double airmass)
        {
            TxtResultsHint.Visibility = Visibility.Collapsed;
            var state = airmass < 1.3 ? ResState.Good : (airmass < 1.7 ? ResState.Good : (airmass < 2.2 ? ResState.Warn : ResState.Bad));
            // Altitude is 90° minus arccos(1/airmass), and Math.Min keeps the arccos input at most
            // 1. For example, airmass 2 gives arccos(0.5) = 60° and an altitude of 30°.
            string altDeg = $"{Math.Round((90.0 - Math.Acos(Math.Min(1.0, 1.0 / airmass)) * 180.0 / Math.PI))}°";
            string sub = airmass < 1.3 ? "Near zenith" : airmass < 1.7 ? "Good" : airmass < 2.2 ? "Moderate" : "Low altitude";
            // The bar runs from airmass 1 (empty) to 3 (full), so airmass 2 fills half.
            double barFrac = Math.Clamp((airmass - 1.0) / 2.0, 0.0, 1.0);
            UpdateResultRow(DotResAirmass, ValResAirmass, SubResAirmass, BarResAirmass, $"{airmass:F2}", $"{sub} • alt ≈ {altDeg}", barFrac, state);
        }
    }
}
