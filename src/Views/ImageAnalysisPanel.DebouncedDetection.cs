/*
 * Runs star detection after a short debounce, optionally refines the fits with a Moffat4 model,
 * and scales the median star metrics back to full resolution. It then writes them to the result
 * fields, the badge bar and the status line. The image, sigma and active overlay are read once
 * after the delay, so slider or overlay changes made mid-run do not affect this run. Cancellation
 * through the token ends the run silently at each checkpoint. The result is stored in
 * _lastStarResult before auto analyses and overlay redraws run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JALVOTRO.AstroPM.Services;

namespace JALVOTRO.AstroPM.Views
{
    public partial class ImageAnalysisPanel : UserControl
    {
        private enum ResState
        {
            Idle = 0,
            Good = 1,
            Warn = 2,
            Bad = 3,
        }

        private async Task DetectStarsDebouncedAsync(CancellationToken ct)
        {
            // Debounce rapid slider changes before running detection
            await Task.Delay(250, ct);
            // Task.Delay throws if the token is cancelled during the wait, and because that
            // happens outside the try the exception reaches the caller. This check handles a
            // cancellation that arrives just after the delay completes.
            if (ct.IsCancellationRequested)
                return;

            var imageData = _imageData;
            double sigma = SigmaSlider.Value;
            string overlay = _activeOverlay;

            try
            {
                // Refinement is chosen only when the selected item's text is exactly "Moffat4". A
                // null selection or any other item gives false.
                bool useMoffat = (CmbFitModel.SelectedItem as ComboBoxItem)?.Content?.ToString() == "Moffat4";

                // Task.Run uses the token only to skip starting the work. The detection call never
                // receives it, so a late cancellation is handled by discarding the result on the
                // next line.
                StarDetectionResult result = await Task.Run(() => ImageAnalyzer.DetectStars(imageData, sigma), ct);
                if (ct.IsCancellationRequested)
                    return;

                // Refinement is skipped when no stars were found, so an empty result passes
                // straight through.
                if (useMoffat && result.StarCount > 0)
                {
                    double minR2 = R2Slider.Value;
                    result = await Task.Run(() => ImageAnalyzer.RefineStarsMoffat4(imageData, result, minR2), ct);
                    if (ct.IsCancellationRequested)
                        return;
                }

                // Scale measurements back to the original (unbinned) resolution
                double scale = imageData.OriginalWidth <= 0 || imageData.Width <= 0
                    ? 1.0
                    : (double)imageData.OriginalWidth / imageData.Width;
                // With OriginalWidth 4000 and Width 1000, the scale is 4 and a median HFR of 1.5
                // becomes 6.0. A non-positive width on either side falls back to a scale of 1.0.
                double hfr = result.MedianHFR * scale;
                double fwhm = result.MedianFWHM * scale;
                double hfd = hfr * 2.0;

                float[] pixels = imageData.Pixels;
                // The mean stays 0 for an empty pixel array. It is taken over the working pixels,
                // not the original resolution.
                double mean = 0.0;
                if (pixels.Length != 0)
                {
                    double sum = 0.0;
                    for (int i = 0; i < pixels.Length; i++)
                        sum += pixels[i];
                    mean = sum / pixels.Length;
                }

                ResultHFR.Text = $"{hfr:F2}";
                ResultHFD.Text = $"{hfd:F2}";
                ResultFWHM.Text = $"{fwhm:F2}";
                ResultStarCount.Text = $"{result.StarCount}";
                ResultEccentricity.Text = $"{result.MedianEccentricity:F2}";
                ResultFitQuality.Text = $"{result.MedianFitQuality:F4}";
                // Means below 1 show four decimals. Larger means are rounded to a whole number
                // with Math.Round's default midpoint-to-even rule, so 2.5 shows as 2.
                ResultMean.Text = mean < 1.0 ? $"{mean:F4}" : $"{Math.Round(mean)}";
                StarDetectionResults.Visibility = Visibility.Visible;

                UpdateResultsFromStarDetection(hfr, fwhm, result.MedianEccentricity, result.StarCount, mean);

                BadgeHFR.Text = $"{hfr:F2}";
                BadgeHFD.Text = $"{hfd:F2}";
                BadgeFWHM.Text = $"{fwhm:F2}";
                BadgeStars.Text = $"{result.StarCount}";
                BadgeEcc.Text = $"{result.MedianEccentricity:F2}";
                BadgeMean.Text = mean < 1.0 ? $"{mean:F4}" : $"{Math.Round(mean)}";
                ImageStatsBar.Visibility = Visibility.Visible;

                _lastStarResult = result;

                if (ChkAutorun?.IsChecked == true)
                    RunAutoAnalyses();

                BtnAnalyzeTilt.IsEnabled = true;
                BtnAnalyzeVignetting.IsEnabled = true;
                BtnAnalyzeCollimation.IsEnabled = true;
                BtnAnalyzeEccentricity.IsEnabled = true;
                BtnAnalyzeDust.IsEnabled = true;
                BtnAnalyzeExposure.IsEnabled = true;
                BtnAnalyzePSF.IsEnabled = true;
                BtnShowStarDetection.IsEnabled = true;
                TxtAnalysisHint.Visibility = Visibility.Collapsed;

                TxtStarDetectionStatus.Text = $"Detected {result.StarCount} stars (σ={sigma:F1})";
                TxtStarDetectionStatus.Foreground = Brushes.LimeGreen;

                // This reads the live _activeOverlay rather than the snapshot, so the tilt scene
                // is rebuilt whenever tilt is active at this moment.
                if (_activeOverlay == "tilt")
                {
                    TiltResult tilt = ImageAnalyzer.AnalyzeTilt(result.Stars, imageData.Width, imageData.Height);
                    BuildTiltMainScene(tilt);
                }

                // Redraw whichever overlay was active when detection started
                if (overlay == "stars")
                {
                    DrawStarDetectionOverlay();
                }
                else if (overlay == "collimation")
                {
                    CollimationResult collimation = ImageAnalyzer.AnalyzeCollimation(result.Stars, imageData.Width, imageData.Height);
                    DrawCollimationOverlay(collimation);
                }
                else if (overlay == "eccentricity")
                {
                    DrawEccentricityOverlay();
                }
                else if (overlay == "tilt2d")
                {
                    DrawTiltOverlay2D();
                }
                else if (overlay == "exposure")
                {
                    // The exposure result is cached alongside being drawn.
                    ImageAnalyzer.ExposureResult exposure = ImageAnalyzer.AnalyzeExposure(imageData, result.Stars);
                    _lastExposureResult = exposure;
                    DrawExposureOverlay(exposure);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Fields updated before the failure keep their new values; only the status line
                // reports the error.
                TxtStarDetectionStatus.Text = "Error: " + ex.Message;
                TxtStarDetectionStatus.Foreground = Brushes.OrangeRed;
            }
        }
    }
}
