/*
 * Two click handlers run star detection on the loaded image on a worker thread, optionally refit
 * the found stars with Moffat4, and scale median HFR and FWHM to original image coordinates. They
 * then compute the pixel mean and write everything into the result fields, the badges and the
 * shared results summary. Both store the result in _lastStarResult and enable the analysis
 * buttons. The Run handler reports errors in the status text. The Show handler toggles the star
 * overlay, resets zoom, draws the overlay after detection and reports errors in a message box.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;

namespace JALVOTRO.AstroPM.Views;

public partial class ImageAnalysisPanel : UserControl
{
    /// <summary>
    /// Runs detection and fills the panel. Because this is async void, every failure must be caught
    /// here, which the try block does.
    /// </summary>
    private async void BtnRunStarDetection_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_imageData == null)
        {
            DarkMessageBox.Show("Open an image first.", "Image Analysis",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
            return;
        }

        // Disabling the button keeps a second click from starting a parallel detection during the
        // awaits; the finally block turns it back on, even after an error.
        BtnRunStarDetection.IsEnabled = false;
        TxtStarDetectionStatus.Text = "Detecting stars...";
        TxtStarDetectionStatus.Foreground = System.Windows.Media.Brushes.Orange;

        try
        {
            // Inputs are read on the UI thread before Task.Run, because the worker lambdas must
            // not touch controls, and the field could change during an await.
            var imageData = _imageData;
            var sigma = SigmaSlider.Value;

            var selectedFitModel = CmbFitModel.SelectedItem as System.Windows.Controls.ComboBoxItem;
            // The fit model is matched by the item's display text, so no selection or any other
            // text keeps the default model.
            var useMoffat = selectedFitModel?.Content?.ToString() == "Moffat4";
            // The first pass uses the default parameters with only Sigma overridden from the
            // slider.
            var result = await Task.Run(() =>
                ImageAnalyzer.DetectStarsVendor(imageData, StarExtractorParams.Defaults with { Sigma = sigma }, MaxStarsInput));

            // Moffat4 refitting of the detected stars
            if (useMoffat && result.StarCount > 0)
            {
                TxtStarDetectionStatus.Text = $"Fitting Moffat4 to {result.StarCount} stars...";
                var minR2 = R2Slider.Value;
                // The refit pass receives the first pass's stars, the slider's R² threshold and
                // refitOnly, and its result replaces the first one. It is skipped when no stars
                // were found.
                result = await Task.Run(() =>
                    ImageAnalyzer.DetectStarsVendor(imageData,
                        StarExtractorParams.Defaults with { Sigma = sigma, FitModel = FitModel.Moffat4 },
                        MaxStarsInput, result.Stars, minR2, refitOnly: true));
            }

            // Scale to original image coordinates
            var scale = imageData.OriginalWidth > 0 && imageData.Width > 0
                ? (double)imageData.OriginalWidth / imageData.Width : 1;
            // For example, OriginalWidth 6000 and Width 1500 give scale 4, so a median HFR of 2.1
            // becomes 8.4. If either width is zero, the scale stays 1.
            var hfr = result.MedianHFR * scale;
            var fwhm = result.MedianFWHM * scale;

            var pixels2 = imageData.Pixels;
            var mean = 0.0;
            // An empty pixel array leaves the mean at 0 rather than dividing by zero; the sum is
            // kept in a double.
            if (pixels2.Length > 0)
            {
                var sum = 0.0;
                for (var i = 0; i < pixels2.Length; i++) sum += pixels2[i];
                mean = sum / pixels2.Length;
            }

            // HFD is taken as twice the scaled HFR, so 8.4 gives 16.8.
            var hfd = hfr * 2.0;
            ResultHFR.Text = $"{hfr:F2}";
            ResultHFD.Text = $"{hfd:F2}";
            ResultFWHM.Text = $"{fwhm:F2}";
            ResultStarCount.Text = $"{result.StarCount}";
            ResultEccentricity.Text = $"{result.MedianEccentricity:F2}";
            ResultFitQuality.Text = $"{result.MedianFitQuality:F4}";
            // A mean below 1 shows four decimals, so 0.12345 becomes "0.1235"; a larger mean is
            // rounded to a whole number, so 1234.6 becomes "1235".
            ResultMean.Text = mean < 1 ? $"{mean:F4}" : $"{Math.Round(mean)}";

            // Show the star detection results and the stats bar
            StarDetectionResults.Visibility = System.Windows.Visibility.Visible;
            // The summary receives the scaled HFR and FWHM, the same values the fields and badges
            // show.
            UpdateResultsFromStarDetection(hfr, fwhm, result.MedianEccentricity, result.StarCount, mean);
            BadgeHFR.Text = $"{hfr:F2}";
            BadgeHFD.Text = $"{hfd:F2}";
            BadgeFWHM.Text = $"{fwhm:F2}";
            BadgeStars.Text = $"{result.StarCount}";
            BadgeEcc.Text = $"{result.MedianEccentricity:F2}";
            BadgeMean.Text = mean < 1 ? $"{mean:F4}" : $"{Math.Round(mean)}";
            ImageStatsBar.Visibility = System.Windows.Visibility.Visible;

            // Save the result for the overlay
            _lastStarResult = result;
            // This is given the unscaled result object, not the values scaled above.
            PopulateAirmassInHeader(result);

            // Autorun: run the analyses
            if (ChkAutorun?.IsChecked == true)
            {
                // Autorun starts only after _lastStarResult holds the new result; the
                // null-conditional treats a missing checkbox as unchecked.
                RunAutoAnalyses();
            }

            // Enable the analysis buttons
            BtnAnalyzeTilt.IsEnabled = true;
            BtnAnalyzeVignetting.IsEnabled = true;
            BtnAnalyzeCollimation.IsEnabled = true;
            BtnAnalyzeEccentricity.IsEnabled = true;
            BtnAnalyzeDust.IsEnabled = true;
            BtnAnalyzeExposure.IsEnabled = true;
            BtnAnalyzePSF.IsEnabled = true;
            BtnShowStarDetection.IsEnabled = true;

            TxtAnalysisHint.Visibility = System.Windows.Visibility.Collapsed;
            TxtStarDetectionStatus.Text = $"Detected {result.StarCount} stars";
            TxtStarDetectionStatus.Foreground = System.Windows.Media.Brushes.LimeGreen;

            // Rebuild the tilt scene if tilt is active
            if (_activeOverlay == "tilt")
            {
                // Tilt uses the working image's Width and Height, matching the star positions,
                // which are not scaled to original coordinates.
                var tiltResult = ImageAnalyzer.AnalyzeTilt(result.Stars, _imageData!.Width, _imageData.Height);
                BuildTiltMainScene(tiltResult);
            }
        }
        catch (Exception ex)
        {
            // On failure only the status text changes, and earlier results and enabled buttons
            // stay as they were.
            TxtStarDetectionStatus.Text = $"Error: {ex.Message}";
            TxtStarDetectionStatus.Foreground = System.Windows.Media.Brushes.Red;
        }
        finally
        {
            BtnRunStarDetection.IsEnabled = true;
        }
    }

    /// <summary>
    /// Toggles the star overlay. When it is off, this handler reruns the same detection as the Run
    /// handler and then draws the overlay.
    /// </summary>
    private async void BtnShowStarDetection_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_imageData == null)
        {
            DarkMessageBox.Show("Open an image first.", "Image Analysis",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
            return;
        }

        // Toggle off - clear overlay
        if (_activeOverlay == "stars")
        {
            // A click while the star overlay is active only clears it, and no detection runs.
            ClearOverlay();
            return;
        }

        // Reset zoom before showing overlay so it fits
        HideTiltMainView();
        // The tilt view is hidden and zoom is reset before detection starts, so the overlay is
        // drawn against the fitted view.
        ResetZoom();

        // Disable button while detection runs
        BtnShowStarDetection.IsEnabled = false;

        try
        {
            var imageData = _imageData;
            var sigma = SigmaSlider.Value;

            // Moffat4 is chosen by the same display-text test as in the Run handler.
            var useMoffat = (CmbFitModel.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() == "Moffat4";
            var result = await Task.Run(() =>
                ImageAnalyzer.DetectStarsVendor(imageData, StarExtractorParams.Defaults with { Sigma = sigma }, MaxStarsInput));
            // With Moffat4 selected, the first pass's stars are refitted as in the Run path.
            if (useMoffat && result.StarCount > 0)
            {
                var minR2 = R2Slider.Value;
                result = await Task.Run(() => ImageAnalyzer.DetectStarsVendor(imageData,
                    StarExtractorParams.Defaults with { Sigma = sigma, FitModel = FitModel.Moffat4 }, MaxStarsInput, result.Stars, minR2, refitOnly: true));
            }

            // Scale to original image coordinates
            var scale = imageData.OriginalWidth > 0 && imageData.Width > 0
                ? (double)imageData.OriginalWidth / imageData.Width : 1;
            var hfr = result.MedianHFR * scale;
            var fwhm = result.MedianFWHM * scale;

            var pixels2 = imageData.Pixels;
            var mean = 0.0;
            if (pixels2.Length > 0)
            {
                var sum = 0.0;
                for (var i = 0; i < pixels2.Length; i++) sum += pixels2[i];
                mean = sum / pixels2.Length;
            }

            var hfd = hfr * 2.0;
            ResultHFR.Text = $"{hfr:F2}";
            ResultHFD.Text = $"{hfd:F2}";
            ResultFWHM.Text = $"{fwhm:F2}";
            ResultStarCount.Text = $"{result.StarCount}";
            ResultEccentricity.Text = $"{result.MedianEccentricity:F2}";
            ResultFitQuality.Text = $"{result.MedianFitQuality:F4}";
            ResultMean.Text = mean < 1 ? $"{mean:F4}" : $"{Math.Round(mean)}";

            StarDetectionResults.Visibility = System.Windows.Visibility.Visible;
            UpdateResultsFromStarDetection(hfr, fwhm, result.MedianEccentricity, result.StarCount, mean);
            BadgeHFR.Text = $"{hfr:F2}";
            BadgeHFD.Text = $"{hfd:F2}";
            BadgeFWHM.Text = $"{fwhm:F2}";
            BadgeStars.Text = $"{result.StarCount}";
            BadgeEcc.Text = $"{result.MedianEccentricity:F2}";
            BadgeMean.Text = mean < 1 ? $"{mean:F4}" : $"{Math.Round(mean)}";
            ImageStatsBar.Visibility = System.Windows.Visibility.Visible;

            _lastStarResult = result;

            // Autorun: run the analyses
            if (ChkAutorun?.IsChecked == true) RunAutoAnalyses();

            BtnAnalyzeTilt.IsEnabled = true;
            BtnAnalyzeVignetting.IsEnabled = true;
            BtnAnalyzeCollimation.IsEnabled = true;
            BtnAnalyzeEccentricity.IsEnabled = true;
            BtnAnalyzeDust.IsEnabled = true;
            BtnAnalyzeExposure.IsEnabled = true;
            BtnAnalyzePSF.IsEnabled = true;

            TxtAnalysisHint.Visibility = System.Windows.Visibility.Collapsed;

            // Unlike the Run handler, the status here also shows the sigma used, with one decimal.
            TxtStarDetectionStatus.Text = $"Detected {result.StarCount} stars (σ={sigma:F1})";
            TxtStarDetectionStatus.Foreground = System.Windows.Media.Brushes.LimeGreen;

            // Rebuild the tilt scene if tilt is active
            if (_activeOverlay == "tilt")
            {
                // This branch reads the captured imageData instead of the field.
                var tiltResult = ImageAnalyzer.AnalyzeTilt(result.Stars, imageData.Width, imageData.Height);
                BuildTiltMainScene(tiltResult);
            }

            // The overlay is drawn last, after _lastStarResult and the tilt scene are updated.
            DrawStarDetectionOverlay();
        }
        catch (Exception ex)
        {
            // Errors are shown in a dialog here, and the status text is left unchanged.
            DarkMessageBox.Show($"Error: {ex.Message}", "Star Detection",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
        }
        finally
        {
            // The button is re-enabled on both success and failure, so the toggle stays usable.
            BtnShowStarDetection.IsEnabled = true;
        }
    }
}
