/*
 * Draws analysis overlays on a canvas laid over the displayed image, mapping image pixels to
 * canvas points through GetImageRect. _activeOverlay names the overlay shown: it lights the
 * matching button, and pressing that button again clears the overlay. Tilt, collimation,
 * eccentricity, PSF and calibration build on the last star detection, while vignetting and dust
 * read the pixels alone. The mouse handlers share mode flags for panning, the dust circle, the PSF
 * box and the vignette drag, and a button release turns a drawn shape into image-pixel
 * measurements. Calibration reads the ASTAP .wcs beside the file, converts the brightest stars to
 * RA/Dec, and passes the Gaia-matched ones with their aperture photometry to a calibration window.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using JALVOTRO.AstroPM.Services;

namespace JALVOTRO.AstroPM.Views
{
    /// <summary>
    /// The image analysis panel's overlay plumbing (image rectangle, zoom, colours, indicators),
    /// the star overlay and results, the analysis buttons, the mouse work on the image (pan, dust
    /// marks, PSF box, vignetting profile point), the 3-D tilt view and the photometric
    /// calibration hand-over.
    /// </summary>
    public partial class ImageAnalysisPanel
    {
        /// <summary>How many of the brightest stars a detection keeps.</summary>
        private int MaxStarsInput = 2000;

        // ── Plumbing ──

        /// <summary>A frozen brush of a "#RRGGBB" or "#AARRGGBB" colour.</summary>
        private static SolidColorBrush MakeBrush(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // Freezing makes the brush unmodifiable, so it can be shared by shapes without change
            // tracking.
            brush.Freeze();
            return brush;
        }

        /// <summary>Green up to <paramref name="good"/>, amber up to <paramref name="warn"/>, red above.</summary>
        private static Color GetQualityColor(double value, double good, double warn) =>
            value <= good ? Color.FromRgb(76, 175, 80) : value <= warn ? Color.FromRgb(255, 193, 7) : Color.FromRgb(244, 67, 54);

        /// <summary>Where the image is drawn inside the overlay canvas (uniform fit, centred).</summary>
        private Rect GetImageRect()
        {
            // Example: a 800×600 canvas and a 1000×500 image give a scale of min(0.8, 1.2) = 0.8,
            // a drawn size of 800×400, and a rect at (0, 100).
            double cw = OverlayCanvas.ActualWidth, ch = OverlayCanvas.ActualHeight;
            // With no image or a canvas not yet laid out, the whole canvas is returned, which
            // avoids dividing by zero.
            if (_imageData == null || _imageData.Width == 0 || _imageData.Height == 0 || cw <= 0 || ch <= 0)
                return new Rect(0, 0, cw, ch);
            double scale = Math.Min(cw / _imageData.Width, ch / _imageData.Height);
            double w = _imageData.Width * scale, h = _imageData.Height * scale;
            return new Rect((cw - w) / 2, (ch - h) / 2, w, h);
        }

        /// <summary>Removes the overlay and its drawing modes.</summary>
        private void ClearOverlay()
        {
            OverlayCanvas.Children.Clear();
            // The canvas lets clicks pass through until an overlay, such as vignetting, turns
            // hit-testing back on.
            OverlayCanvas.IsHitTestVisible = false;
            _activeOverlay = null;
            // Every drawing mode ends, so a later mouse release cannot finish a half-drawn dust
            // circle or PSF box on a different overlay.
            _isDustDrawing = _isPSFDrawing = _vigDragging = false;
            if (TxtDustButton != null) TxtDustButton.Text = "Analyze Dust/Reflections";
            UpdateOverlayIndicators();
        }

        private void ResetZoom()
        {
            ImageZoomTransform.ScaleX = ImageZoomTransform.ScaleY = 1;
            ImagePanTransform.X = ImagePanTransform.Y = 0;
            ZoomLevelText.Visibility = Visibility.Collapsed;
        }

        /// <summary>Marks the button of the overlay shown.</summary>
        private void UpdateOverlayIndicators()
        {
            var buttons = new (Button Button, string[] Overlays)[]
            {
                (BtnShowStarDetection, new[] { "stars" }), (BtnAnalyzeTilt, new[] { "tilt2d", "tilt" }),
                (BtnAnalyzeVignetting, new[] { "vignetting" }), (BtnAnalyzeCollimation, new[] { "collimation" }),
                (BtnAnalyzeEccentricity, new[] { "eccentricity" }), (BtnAnalyzeDust, new[] { "dust" }),
                (BtnAnalyzeExposure, new[] { "exposure" }), (BtnAnalyzePSF, new[] { "psf" }),
            };
            foreach (var (button, overlays) in buttons)
            {
                // The tilt button lists both "tilt2d" and "tilt", so it stays lit in both stages.
                bool on = _activeOverlay != null && overlays.Contains(_activeOverlay);
                button.BorderBrush = on ? _indicatorOn : _indicatorOff;
                button.BorderThickness = new Thickness(on ? 2 : 1);
            }
        }

        /// <summary>Checks that an image is open and stars were detected, telling the user otherwise.</summary>
        private bool ValidateAnalysisReady()
        {
            if (_imageData == null)
            {
                DarkMessageBox.Show("Open an image first.", "Image Analysis", MessageBoxButton.OK, MessageBoxImage.None);
                return false;
            }
            // A detection that found zero stars counts as not run.
            if (_lastStarResult == null || _lastStarResult.StarCount == 0)
            {
                DarkMessageBox.Show("Run star detection first.", "Image Analysis", MessageBoxButton.OK, MessageBoxImage.None);
                return false;
            }
            return true;
        }

        private void AutoRunAnalysisIfEnabled()
        {
            if (ChkAutorun.IsChecked == true) RunAutoAnalyses();
        }

        // ── Stars ──

        /// <summary>Fills the result fields, badges and result rows from a detection (sizes in original pixels).</summary>
        private void ShowStarDetectionResult(StarDetectionResult result)
        {
            if (_imageData == null) return;
            // Detection runs on a working copy that may be smaller than the frame. Sizes are
            // scaled back to original pixels; for example, 6000 px original over 1500 px working
            // gives 4, so a median HFR of 1.2 shows as 4.8.
            double scale = _imageData.OriginalWidth > 0 && _imageData.Width > 0 ? (double)_imageData.OriginalWidth / _imageData.Width : 1;
            double hfr = result.MedianHFR * scale, fwhm = result.MedianFWHM * scale, hfd = hfr * 2;
            // The mean covers the working pixels. A value below 1 is taken as normalised data and
            // shown to four decimals; otherwise it is rounded to a whole number.
            double mean = _imageData.Pixels.Length > 0 ? _imageData.Pixels.Average(v => (double)v) : 0;
            string meanText = mean < 1 ? $"{mean:F4}" : $"{Math.Round(mean)}";
            ResultHFR.Text = BadgeHFR.Text = $"{hfr:F2}";
            ResultHFD.Text = BadgeHFD.Text = $"{hfd:F2}";
            ResultFWHM.Text = BadgeFWHM.Text = $"{fwhm:F2}";
            ResultStarCount.Text = BadgeStars.Text = $"{result.StarCount}";
            ResultEccentricity.Text = BadgeEcc.Text = $"{result.MedianEccentricity:F2}";
            ResultFitQuality.Text = $"{result.MedianFitQuality:F4}";
            ResultMean.Text = BadgeMean.Text = meanText;
            UpdateResultsFromStarDetection(hfr, fwhm, result.MedianEccentricity, result.StarCount, mean);
            ImageStatsBar.Visibility = Visibility.Visible;
            UpdateCalibrateButton();
        }

        private void DrawStarOverlay() => DrawStarDetectionOverlay();

        /// <summary>A circle per detected star, sized by its HFR and coloured by it against the median.</summary>
        private void DrawStarDetectionOverlay()
        {
            if (_imageData == null || _lastStarResult == null) return;
            ClearOverlay();
            _activeOverlay = "stars";
            UpdateOverlayIndicators();
            var rect = GetImageRect();
            // sx and sy are canvas units per working-image pixel.
            double sx = rect.Width / _imageData.Width, sy = rect.Height / _imageData.Height;
            // The 0.01 floor avoids dividing by zero when the median HFR is 0.
            double median = Math.Max(0.01, _lastStarResult.MedianHFR);
            foreach (var s in _lastStarResult.Stars)
            {
                // The radius is the star's HFR doubled in canvas units, at least 3. The colour
                // compares the star's HFR with the median: with a median of 2, an HFR of 2.6 gives
                // 1.3, which is amber, and above 3.0 it is red.
                double r = Math.Max(3, s.HFR * 2 * sx);
                var color = GetQualityColor(s.HFR / median, 1.15, 1.5);
                var circle = new Ellipse { Width = 2 * r, Height = 2 * r, Stroke = new SolidColorBrush(color), StrokeThickness = 1.2, IsHitTestVisible = false };
                Canvas.SetLeft(circle, rect.X + s.CentroidX * sx - r);
                Canvas.SetTop(circle, rect.Y + s.CentroidY * sy - r);
                OverlayCanvas.Children.Add(circle);
            }
            AddOverlaySummaryBadge(rect, $"{_lastStarResult.StarCount} stars  |  median HFR {_lastStarResult.MedianHFR:F2}px  |  FWHM {_lastStarResult.MedianFWHM:F2}px",
                Color.FromRgb(220, 220, 220));
        }

        /// <summary>Computes the airmass from the header's altitude (OBJCTALT/CENTALT) when the header gives no AIRMASS.</summary>
        private void PopulateAirmassInHeader(StarDetectionResult result)
        {
            var h = _imageData?.Headers;
            // An existing AIRMASS wins. The keys are tried in order, and the first positive,
            // parseable altitude is used; with none, nothing is shown.
            if (h == null || h.ContainsKey("AIRMASS")) return;
            foreach (var key in new[] { "OBJCTALT", "CENTALT" })
            {
                if (h.TryGetValue(key, out var v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var alt) && alt > 0)
                {
                    // Pickering (2002): accurate down to the horizon.
                    double airmass = 1.0 / Math.Sin((alt + 244.0 / (165.0 + 47.0 * Math.Pow(alt, 1.1))) * Math.PI / 180.0);
                    // For an altitude of 30°, the correction term is 244/(165 + 47·30^1.1) ≈
                    // 0.114°, and sin 30.114° ≈ 0.502, so the airmass is ≈ 1.99. At 90° it is ≈
                    // 1.000.
                    MetaAirmass.Text = $"{airmass:F3}";
                    UpdateResultAirmass(airmass);
                    return;
                }
            }
        }

        // ── Analysis buttons ──

        /// <summary>Tilt: the 2-D map first; a second press shows the 3-D surface; a third clears it.</summary>
        private void BtnAnalyzeTilt_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateAnalysisReady()) return;
            // Three states: the 3-D view is hidden and cleared, the 2-D map is upgraded to 3-D, or
            // otherwise the 2-D map is drawn.
            if (_activeOverlay == "tilt") { HideTiltMainView(); ClearOverlay(); return; }
            if (_activeOverlay == "tilt2d")
            {
                // The 3-D view comes from a fresh tilt analysis of the same stars, in
                // working-image dimensions.
                BuildTiltMainScene(ImageAnalyzer.AnalyzeTilt(_lastStarResult!.Stars, _imageData!.Width, _imageData.Height));
                return;
            }
            HideTiltMainView();
            ResetZoom();
            DrawTiltOverlay2D();
        }

        private void BtnAnalyzeCollimation_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateAnalysisReady()) return;
            if (_activeOverlay == "collimation") { ClearOverlay(); return; }
            HideTiltMainView();
            var result = ImageAnalyzer.AnalyzeCollimation(_lastStarResult!.Stars, _imageData!.Width, _imageData.Height);
            DrawCollimationOverlay(result);
            // Example: a shift of 3.4% reads "Acceptable", and above 5% it reads "Needs
            // Adjustment".
            string summary = result.ShiftPercent <= 2 ? "Excellent" : result.ShiftPercent <= 5 ? "Acceptable" : "Needs Adjustment";
            UpdateResultCollimation(result.ShiftPercent, $"{summary} • {result.ShiftDirection}");
        }

        private void BtnAnalyzeEccentricity_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateAnalysisReady()) return;
            if (_activeOverlay == "eccentricity") { ClearOverlay(); return; }
            HideTiltMainView();
            DrawEccentricityOverlay();
        }

        /// <summary>Vignetting: the background falloff, with horizontal and vertical profiles through a point that can be dragged.</summary>
        private void BtnAnalyzeVignetting_Click(object sender, RoutedEventArgs e)
        {
            // Vignetting reads pixels only, so it needs an image but not stars. Without an image,
            // ValidateAnalysisReady is called just to show "Open an image first."
            if (_imageData == null) { ValidateAnalysisReady(); return; }
            if (_activeOverlay == "vignetting") { ClearOverlay(); return; }
            HideTiltMainView();
            ResetZoom();
            // The result is kept so that dragging the sample lines can redraw without running the
            // analysis again.
            _lastVignetteResult = ImageAnalyzer.AnalyzeVignetting(_imageData.Pixels, _imageData.Width, _imageData.Height);
            UpdateResultVignetting(_lastVignetteResult.FalloffPercent);
            DrawVignetteOverlay();
        }

        private void DrawVignetteOverlay()
        {
            if (_imageData == null || _lastVignetteResult == null) return;
            ClearOverlay();
            _activeOverlay = "vignetting";
            UpdateOverlayIndicators();
            // Hit-testing is on so that presses on the image reach the drag handling in
            // ImageArea_MouseMove.
            OverlayCanvas.IsHitTestVisible = true;
            var rect = GetImageRect();
            int w = _imageData.Width, h = _imageData.Height;
            const int bins = 40;
            // The horizontal profile runs along the row at fraction _vigSampleY, and the vertical
            // one along the column at _vigSampleX, each in 40 bins. The last argument is a tenth
            // of the height or width, at least 10.
            var horizontal = ImageAnalyzer.BuildPixelProfileAt(_imageData.Pixels, w, h, bins, true, (int)(_vigSampleY * h), Math.Max(10, h / 10));
            var vertical = ImageAnalyzer.BuildPixelProfileAt(_imageData.Pixels, w, h, bins, false, (int)(_vigSampleX * w), Math.Max(10, w / 10));
            // Both curves share one scale: the maximum over both, and the minimum over positive
            // bins only, so empty zero bins do not stretch the range. When there are no values,
            // the defaults are 1 and 0.
            double max = horizontal.Concat(vertical).DefaultIfEmpty(1).Max(), min = horizontal.Concat(vertical).Where(v => v > 0).DefaultIfEmpty(0).Min();
            // The floor keeps a flat profile from dividing by zero.
            double span = Math.Max(1e-9, max - min);
            double px = rect.X + _vigSampleX * rect.Width, py = rect.Y + _vigSampleY * rect.Height;

            // Profile curves: brightness rises upwards (horizontal profile) and leftwards (vertical profile) from the sample lines.
            var hLine = new Polyline { Stroke = MakeBrush("#FFFFC107"), StrokeThickness = 2, IsHitTestVisible = false };
            var vLine = new Polyline { Stroke = MakeBrush("#FF00BCD4"), StrokeThickness = 2, IsHitTestVisible = false };
            // The amplitude is 20% of the shorter side: the brightest bin sits that far from its
            // sample line, and the dimmest sits on it.
            double amp = Math.Min(rect.Width, rect.Height) * 0.2;
            for (int i = 0; i < bins; i++)
            {
                // Points sit at bin centres; bin 0 is at 0.5/40 = 0.0125 of the width.
                double f = (i + 0.5) / bins;
                hLine.Points.Add(new Point(rect.X + f * rect.Width, py - (horizontal[i] - min) / span * amp));
                vLine.Points.Add(new Point(px - (vertical[i] - min) / span * amp, rect.Y + f * rect.Height));
            }
            var dashes = new DoubleCollection { 6, 3 };
            // The wide, translucent dashed lines mark the sample positions.
            OverlayCanvas.Children.Add(new Line { X1 = rect.X, X2 = rect.X + rect.Width, Y1 = py, Y2 = py, Stroke = MakeBrush("#66FFC107"), StrokeDashArray = dashes, Tag = "h", StrokeThickness = 6 });
            OverlayCanvas.Children.Add(new Line { X1 = px, X2 = px, Y1 = rect.Y, Y2 = rect.Y + rect.Height, Stroke = MakeBrush("#6600BCD4"), StrokeDashArray = dashes, Tag = "v", StrokeThickness = 6 });
            OverlayCanvas.Children.Add(hLine);
            OverlayCanvas.Children.Add(vLine);
            var r = _lastVignetteResult;
            // The badge colour uses falloff/100: 8% is green, 18% is amber, and above 25% is red.
            AddOverlaySummaryBadge(rect, $"Vignetting: {r.FalloffPercent:F0}% falloff to the edge  |  score {r.VignetteScore:F0}{(r.HasVignetting ? " (vignetted)" : "")}  |  drag the lines to move the profiles",
                GetQualityColor(r.FalloffPercent / 100.0, 0.1, 0.25));
        }

        /// <summary>Dust: detects motes and reflection rings on the frame and shows them with any marks drawn by hand.</summary>
        private async void BtnAnalyzeDust_Click(object sender, RoutedEventArgs e)
        {
            if (_imageData == null) { ValidateAnalysisReady(); return; }
            if (_activeOverlay == "dust") { ClearOverlay(); return; }
            HideTiltMainView();
            ResetZoom();
            // Captured locally so the background task keeps working on the frame it started with,
            // even if _imageData is replaced during the wait.
            var data = _imageData;
            // Disabled while running, so a second press cannot start another detection.
            BtnAnalyzeDust.IsEnabled = false;
            TxtDustButton.Text = "Detecting dust…";
            try
            {
                // Detection runs off the UI thread; after the await, the handler continues on the
                // UI thread, where it can touch controls.
                var found = await Task.Run(() => ArtifactDetector.Detect(data.Pixels, data.Width, data.Height));
                // A detected artifact is skipped when an existing mark lies within half its
                // diameter in both x and y. For a 20 px diameter, a mark 8 px off in each axis
                // skips it. _manualArtifacts therefore holds hand marks and detected ones, and
                // running again does not duplicate them.
                foreach (var a in found.Artifacts)
                    if (!_manualArtifacts.Any(m => Math.Abs(m.CenterX - a.CenterX) < a.DiameterPx / 2 && Math.Abs(m.CenterY - a.CenterY) < a.DiameterPx / 2))
                        _manualArtifacts.Add(a);
                DrawDustOverlay();
                TxtDustButton.Text = $"Dust: {found.DustCount} mote(s), {found.RingCount} ring(s)";
                // The count includes marks drawn by hand, not only the detections named on the
                // button.
                UpdateResultDust(_manualArtifacts.Count);
            }
            catch (Exception ex)
            {
                // On failure the label is reset; the finally block re-enables the button either
                // way.
                TxtDustButton.Text = "Analyze Dust/Reflections";
                DarkMessageBox.Show("Dust detection failed:\n" + ex.Message, "Image Analysis", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { BtnAnalyzeDust.IsEnabled = true; }
        }

        // ── Mouse on the image ──

        private void ImageArea_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isPanning)
            {
                var p = e.GetPosition(sender as FrameworkElement);
                // The pan follows the pointer's travel since the press, added to the translation
                // the image had at that moment.
                ImagePanTransform.X = _panOriginX + (p.X - _panStart.X);
                ImagePanTransform.Y = _panOriginY + (p.Y - _panStart.Y);
                return;
            }
            var pos = e.GetPosition(OverlayCanvas);
            if (_isDustDrawing && _dustDrawPreview != null)
            {
                // The dust preview is a circle centred on the press point, with its radius
                // reaching the pointer.
                double r = (pos - _dustDrawCenter).Length;
                _dustDrawPreview.Width = _dustDrawPreview.Height = 2 * r;
                Canvas.SetLeft(_dustDrawPreview, _dustDrawCenter.X - r);
                Canvas.SetTop(_dustDrawPreview, _dustDrawCenter.Y - r);
                return;
            }
            if (_isPSFDrawing && _psfDrawPreview != null)
            {
                // Min and Abs let the PSF box be dragged in any direction from its start corner.
                Canvas.SetLeft(_psfDrawPreview, Math.Min(pos.X, _psfDrawStart.X));
                Canvas.SetTop(_psfDrawPreview, Math.Min(pos.Y, _psfDrawStart.Y));
                _psfDrawPreview.Width = Math.Abs(pos.X - _psfDrawStart.X);
                _psfDrawPreview.Height = Math.Abs(pos.Y - _psfDrawStart.Y);
                return;
            }
            if (_activeOverlay == "vignetting" && e.LeftButton == MouseButtonState.Pressed)
            {
                var rect = GetImageRect();
                if (!_vigDragging)
                {
                    _vigDragging = true;
                    // The axis is chosen once per drag: whichever sample line is nearer the
                    // pointer. For example, 5 px from the horizontal line and 40 px from the
                    // vertical one picks "h", which moves the horizontal line up and down.
                    _vigDragAxis = Math.Abs(pos.Y - (rect.Y + _vigSampleY * rect.Height)) < Math.Abs(pos.X - (rect.X + _vigSampleX * rect.Width)) ? "h" : "v";
                }
                // The clamp keeps each sample line between 2% and 98% of the image.
                if (_vigDragAxis == "h") _vigSampleY = Math.Clamp((pos.Y - rect.Y) / rect.Height, 0.02, 0.98);
                else _vigSampleX = Math.Clamp((pos.X - rect.X) / rect.Width, 0.02, 0.98);
                DrawVignetteOverlay();
                // DrawVignetteOverlay goes through ClearOverlay, which resets _vigDragging, so it
                // is set again to keep the chosen axis for the rest of the drag.
                _vigDragging = true;
            }
        }

        private void ImageArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            (sender as FrameworkElement)?.ReleaseMouseCapture();
            // A release always ends a vignette drag, whatever mode is active.
            _vigDragging = false;
            if (_isPanning) { _isPanning = false; return; }
            if (_imageData == null) return;
            var rect = GetImageRect();
            // Canvas-to-image factors, the inverse of the sx and sy used in drawing.
            double toImgX = _imageData.Width / rect.Width, toImgY = _imageData.Height / rect.Height;
            if (_isDustDrawing)
            {
                _isDustDrawing = false;
                double r = (e.GetPosition(OverlayCanvas) - _dustDrawCenter).Length;
                // Circles with a radius under 3 canvas pixels are treated as clicks and dropped. A
                // Confidence of 1 marks a mark drawn by hand. The diameter uses the x factor,
                // which the uniform fit makes equal to the y factor.
                if (r >= 3)
                    _manualArtifacts.Add(new ArtifactMeasurement
                    {
                        CenterX = (_dustDrawCenter.X - rect.X) * toImgX,
                        CenterY = (_dustDrawCenter.Y - rect.Y) * toImgY,
                        DiameterPx = 2 * r * toImgX,
                        Confidence = 1,
                        Type = ArtifactType.DustMote,
                    });
                RedrawDustOverlayWithManual();
                return;
            }
            if (_isPSFDrawing && _psfDrawPreview != null)
            {
                _isPSFDrawing = false;
                int x = (int)((Canvas.GetLeft(_psfDrawPreview) - rect.X) * toImgX), y = (int)((Canvas.GetTop(_psfDrawPreview) - rect.Y) * toImgY);
                int w = (int)(_psfDrawPreview.Width * toImgX), h = (int)(_psfDrawPreview.Height * toImgY);
                // The box origin is clamped into the image and its size trimmed at the edge; for
                // example, a width of 1000 with x 990 and w 30 leaves w 10.
                x = Math.Clamp(x, 0, _imageData.Width - 1); y = Math.Clamp(y, 0, _imageData.Height - 1);
                w = Math.Min(w, _imageData.Width - x); h = Math.Min(h, _imageData.Height - y);
                MeasurePsfBox(x, y, w, h);
            }
        }

        /// <summary>Measures the star in a drawn box: detection in the box, then a Gaussian and a Moffat fit of its brightest star.</summary>
        private void MeasurePsfBox(int x, int y, int w, int h)
        {
            // Runs before the size check, so it runs even for a box too small to measure.
            EnterPSFSelectionMode();
            var rect = GetImageRect();
            // Boxes under 8 working pixels on either side are not measured.
            if (w < 8 || h < 8) return;
            var region = new ImageData { Pixels = ExtractRegion(_imageData!, x, y, w, h), Width = w, Height = h, OriginalWidth = w, OriginalHeight = h };
            // Both detections run on the same cut-out with the sigma from the slider and differ
            // only in fit model.
            var gauss = ImageAnalyzer.DetectStarsVendor(region, StarExtractorParams.Defaults with { Sigma = SigmaSlider.Value, FitModel = FitModel.Gaussian }, 1);
            var moffat = ImageAnalyzer.DetectStarsVendor(region, StarExtractorParams.Defaults with { Sigma = SigmaSlider.Value, FitModel = FitModel.Moffat4 }, 1);
            // Reported sizes are scaled to original pixels, as in the result fields.
            double scale = _imageData!.OriginalWidth > 0 ? (double)_imageData.OriginalWidth / _imageData.Width : 1;
            double sx = rect.Width / _imageData.Width, sy = rect.Height / _imageData.Height;
            var box = new Rectangle { Width = w * sx, Height = h * sy, Stroke = MakeBrush("#FF00C8DC"), StrokeThickness = 1.5, IsHitTestVisible = false };
            Canvas.SetLeft(box, rect.X + x * sx);
            Canvas.SetTop(box, rect.Y + y * sy);
            OverlayCanvas.Children.Add(box);
            // With no star found, the box stays drawn and a red badge gives the reason.
            if (gauss.StarCount == 0)
            {
                AddOverlaySummaryBadge(rect, gauss.FailReason ?? "No star in the box", Color.FromRgb(244, 67, 54));
                return;
            }
            var s = gauss.Stars[0];
            double arcsec = GetArcsecPerPixel();
            // The FWHM in arcseconds is added only when a pixel scale above 0 is known.
            string fwhmText = $"FWHM {s.FWHM * scale:F2}px" + (arcsec > 0 ? $" ({s.FWHM * scale * arcsec:F2}\")" : "");
            string moffatText = moffat.StarCount > 0 ? $"  |  Moffat FWHM {moffat.Stars[0].FWHM * scale:F2}px, R² {moffat.Stars[0].FitQuality:F3}" : "";
            // The colour comes from 1 − R²: an R² of 0.97 is green, 0.90 is amber, and below 0.85
            // is red.
            AddOverlaySummaryBadge(rect, $"PSF: {fwhmText}  |  HFR {s.HFR * scale:F2}px  |  ecc {s.Eccentricity:F2}  |  Gaussian R² {s.FitQuality:F3}{moffatText}",
                GetQualityColor(1 - s.FitQuality, 0.05, 0.15));
        }

        // ── 3-D tilt view ──

        private void HideTiltMainView()
        {
            _tiltMainActive = false;
            _isTiltMainDragging = false;
            // Removing the Child drops the old scene, along with its viewport and mouse handlers.
            TiltMainView.Child = null;
            TiltMainView.Visibility = Visibility.Collapsed;
        }

        /// <summary>The tilt surface (interpolated zone HFR) as a 3-D mesh over the sensor; drag to turn it.</summary>
        private void BuildTiltMainScene(TiltResult tilt)
        {
            const int n = 25;
            // The zone HFR values are interpolated onto a 25×25 grid, which becomes the mesh
            // vertices.
            var surface = ImageAnalyzer.InterpolateTiltSurface(tilt.ZoneHFR, n);
            double min = double.MaxValue, max = double.MinValue;
            foreach (var v in surface) { min = Math.Min(min, v); max = Math.Max(max, v); }
            // The floor keeps a perfectly flat surface from dividing by zero.
            double span = Math.Max(1e-6, max - min);
            // The height-to-width ratio gives the mesh the sensor's shape; 0.67 is used without an
            // image.
            double aspect = _imageData != null && _imageData.Width > 0 ? (double)_imageData.Height / _imageData.Width : 0.67;

            var mesh = new MeshGeometry3D();
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    double t = (surface[j, i] - min) / span;
                    // x runs from −0.5 to 0.5, and y runs from +aspect/2 on row j = 0 to −aspect/2
                    // on the last row, so the image's top edge stays at the top. Height is the
                    // normalised HFR times 0.3, and the texture u = t picks the colour.
                    mesh.Positions.Add(new Point3D(i / (n - 1.0) - 0.5, (0.5 - j / (n - 1.0)) * aspect, t * 0.3));
                    mesh.TextureCoordinates.Add(new Point(t, 0));
                }
            for (int j = 0; j < n - 1; j++)
                for (int i = 0; i < n - 1; i++)
                {
                    // Two triangles per grid cell; for cell (0,0), a = 0, b = 1, c = 25 and d =
                    // 26.
                    int a = j * n + i, b = a + 1, c = a + n, d = c + 1;
                    mesh.TriangleIndices.Add(a); mesh.TriangleIndices.Add(c); mesh.TriangleIndices.Add(b);
                    mesh.TriangleIndices.Add(b); mesh.TriangleIndices.Add(c); mesh.TriangleIndices.Add(d);
                }
            // With angle 0 the gradient runs along u, so the lowest HFR is green, the middle
            // amber, and the highest red.
            var gradient = new LinearGradientBrush(Color.FromRgb(76, 175, 80), Color.FromRgb(244, 67, 54), 0);
            gradient.GradientStops.Insert(1, new GradientStop(Color.FromRgb(255, 193, 7), 0.5));
            var material = new DiffuseMaterial(gradient);
            // The pitch is offset by −45°, so the default view is tilted 45°. The rotX clamp of
            // ±45 keeps the pitch between −90° and 0°.
            _tiltMainPitch = new AxisAngleRotation3D(new Vector3D(1, 0, 0), _tiltMainRotX - 45);
            _tiltMainYaw = new AxisAngleRotation3D(new Vector3D(0, 0, 1), _tiltMainRotZ);
            // The back material keeps the underside visible when the surface is turned over.
            var model = new GeometryModel3D(mesh, material) { BackMaterial = material };
            // The yaw is applied first, spinning the surface about its own normal, and the pitch
            // then tilts it toward the viewer.
            model.Transform = new Transform3DGroup { Children = { new RotateTransform3D(_tiltMainYaw), new RotateTransform3D(_tiltMainPitch) } };
            var group = new Model3DGroup { Children = { new AmbientLight(Color.FromRgb(110, 110, 110)), new DirectionalLight(Colors.White, new Vector3D(-0.4, -0.6, -1)), model } };
            // The camera sits at z 2.2 looking down −z, with a 45° field of view.
            var viewport = new Viewport3D
            {
                Camera = new PerspectiveCamera(new Point3D(0, 0, 2.2), new Vector3D(0, 0, -1), new Vector3D(0, 1, 0), 45),
                Children = { new ModelVisual3D { Content = group } },
            };
            var label = new TextBlock { Text = $"Tilt {tilt.TiltSeverity:F0}% toward {tilt.TiltDirection}  —  drag to turn", Margin = new Thickness(10), VerticalAlignment = VerticalAlignment.Top };
            var host = new Grid { Background = Brushes.Transparent };
            host.Children.Add(viewport);
            host.Children.Add(label);
            // The drag handlers mark events handled so they stop bubbling further.
            host.MouseLeftButtonDown += (s, e) => { _isTiltMainDragging = true; _tiltMainDragStart = e.GetPosition(host); host.CaptureMouse(); e.Handled = true; };
            host.MouseLeftButtonUp += (s, e) => { _isTiltMainDragging = false; host.ReleaseMouseCapture(); e.Handled = true; };
            host.MouseMove += (s, e) =>
            {
                if (!_isTiltMainDragging || _tiltMainPitch == null || _tiltMainYaw == null) return;
                var p = e.GetPosition(host);
                // Yaw turns 0.5° and pitch 0.3° per pixel of travel. The start point resets on
                // each move, so the deltas are incremental.
                _tiltMainRotZ += (p.X - _tiltMainDragStart.X) * 0.5;
                _tiltMainRotX = Math.Clamp(_tiltMainRotX + (p.Y - _tiltMainDragStart.Y) * 0.3, -45, 45);
                _tiltMainDragStart = p;
                _tiltMainYaw.Angle = _tiltMainRotZ;
                _tiltMainPitch.Angle = _tiltMainRotX - 45;
            };
            // Wheel events are swallowed while the 3-D view is shown.
            host.MouseWheel += (s, e) => e.Handled = true;
            TiltMainView.Child = host;
            TiltMainView.Visibility = Visibility.Visible;
            _tiltMainActive = true;
            // The canvas is emptied, but _activeOverlay becomes "tilt", so the next tilt press
            // hides the view.
            OverlayCanvas.Children.Clear();
            _activeOverlay = "tilt";
            UpdateOverlayIndicators();
            UpdateResultTilt(tilt.TiltSeverity, tilt.TiltDirection);
        }

        // ── Photometric calibration ──

        /// <summary>The calibration button shows for a frame ASTAP has solved (a .wcs beside it); it needs detected stars.</summary>
        private void UpdateCalibrateButton() =>
            BtnCalibrate.Visibility = !string.IsNullOrEmpty(_loadedFilePath) && File.Exists(System.IO.Path.ChangeExtension(_loadedFilePath, ".wcs"))
                ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Opens the calibration window for this frame: its filter, gain, exposure, camera and
        /// telescope as the context, and the brightest measured stars, placed on the sky through
        /// the ASTAP solution and matched to Gaia, as calibration stars.
        /// </summary>
        private async void BtnCalibrate_Click(object sender, RoutedEventArgs e)
        {
            // Calibration needs detected stars and the path of the loaded file.
            if (!ValidateAnalysisReady() || string.IsNullOrEmpty(_loadedFilePath)) return;
            var wcs = Wcs.Read(System.IO.Path.ChangeExtension(_loadedFilePath, ".wcs"));
            if (wcs == null)
            {
                DarkMessageBox.Show("The ASTAP solution (.wcs) could not be read.", "Calibration", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var h = _imageData.Headers;
            // The filter defaults to "L" when the header has none.
            string filter = h.TryGetValue("FILTER", out var f) && !string.IsNullOrWhiteSpace(f) ? f : "L";
            // Returns the first positive, parseable value among the keys in order, or 0 if none.
            // With EXPOSURE missing and EXPTIME "300", it gives 300.
            double Num(params string[] keys) => keys.Select(k => h.TryGetValue(k, out var v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0).FirstOrDefault(d => d > 0);
            var window = new CalibrationWindow { Owner = Window.GetWindow(this) };
            // EGAIN falls back to 1.0 when the header has no positive value.
            window.SetContext(new CalibrationWindow.CalibrationContext(filter, Models.ExposureCalculator.FilterCenterNmByName(filter),
                Num("EGAIN") is > 0 and var egain ? egain : 1.0, Num("EXPOSURE", "EXPTIME"),
                TryGetHeader(h, "INSTRUME") ?? "", TryGetHeader(h, "TELESCOP") ?? ""));
            // The window opens before the lookups, and stars appear in it as each lookup
            // completes.
            window.Show();

            double scale = _imageData.OriginalWidth > 0 ? (double)_imageData.OriginalWidth / _imageData.Width : 1;
            double arcsec = wcs.ScaleArcsecPerPx > 0 ? wcs.ScaleArcsecPerPx : GetArcsecPerPixel();
            // arcsec × scale is arcseconds per working pixel, so the radius spans two working
            // pixels, at least 3. For example, 1.5"/px with a scale of 4 gives 12, passed to both
            // lookups.
            double radius = Math.Max(3, arcsec * scale * 2);
            // Disabled during the lookups, so the same stars are not added twice.
            BtnCalibrate.IsEnabled = false;
            try
            {
                // The 25 stars with the highest peak are used, brightest first.
                foreach (var s in _lastStarResult.Stars.OrderByDescending(s => s.Peak).Take(25))
                {
                    // The working centroid is scaled to original pixels, and 1 is added for FITS's
                    // 1-based pixel numbering.
                    var (ra, dec) = wcs.PixelToSky(s.CentroidX * scale + 1, s.CentroidY * scale + 1);
                    var gaia = await GaiaLookup.QueryAsync(ra, dec, radius);
                    // A star without a Gaia match is skipped.
                    if (gaia == null) continue;
                    // SIMBAD tells whether the star is a catalogued variable, which the window flags for the user to untick.
                    var simbad = await SimbadLookup.QueryAsync(ra, dec, radius);
                    var (flux, peak, background) = Aperture(s);
                    // A star counts as saturated when its peak reaches 98% of 65535, about 64224
                    // ADU. The name is formatted with the invariant culture.
                    var star = new CalStar
                    {
                        Name = FormattableString.Invariant($"Gaia G{gaia.Gmag:F1} @ {ra:F4} {dec:+0.0000;-0.0000}"),
                        RaDeg = ra, DecDeg = dec, VMag = gaia.Gmag, BpRp = gaia.BpRp, ColorResolved = gaia.BpRp.HasValue,
                        NetFluxAdu = flux, PeakAdu = peak, BackgroundAdu = background, PixelScaleArcsec = arcsec,
                        Saturated = peak >= 0.98 * 65535, Variable = simbad?.IsVariable == true,
                    };
                    // The colour term needs the star's temperature: Gaia's Teff where it gives one, else the one
                    // its BP−RP implies; a star with neither keeps the G default and its "set type" prompt.
                    if (gaia.Teff is > 0 || gaia.BpRp.HasValue)
                    {
                        // Gaia's Teff is preferred, and the colour-derived temperature is used
                        // only when Teff is missing or not positive.
                        star.TempK = gaia.Teff is > 0 and var teff ? teff : Models.ExposureCalculator.TeffFromBpRp(gaia.BpRp!.Value);
                        star.SpectralClass = Models.ExposureCalculator.ClassFromTempK(star.TempK);
                    }
                    window.AddStar(star);
                }
            }
            finally { BtnCalibrate.IsEnabled = true; }
        }

        /// <summary>Background-subtracted aperture sum (3 HFR), peak and local background of a star, in 16-bit ADU.</summary>
        private (double Flux, double Peak, double Background) Aperture(StarMeasurement s)
        {
            var d = _imageData!;
            // Normalised data, with a maximum of 1 or less, is scaled to 16-bit ADU; other data is
            // used as is.
            double adu = d.Pixels.Length > 0 && d.Pixels.Max() <= 1.0f ? 65535 : 1;
            // The aperture is 3 HFR rounded up, at least 3, and the background ring extends 4 px
            // further. For an HFR of 2.1, r is 7 and rOut is 11.
            int r = Math.Max(3, (int)Math.Ceiling(s.HFR * 3)), rOut = r + 4;
            var ring = new List<double>();
            double sum = 0, peak = 0; int count = 0;
            for (int y = (int)s.CentroidY - rOut; y <= (int)s.CentroidY + rOut; y++)
                for (int x = (int)s.CentroidX - rOut; x <= (int)s.CentroidX + rOut; x++)
                {
                    // Pixels outside the image are skipped, so stars near an edge use a clipped
                    // aperture and ring.
                    if (x < 0 || y < 0 || x >= d.Width || y >= d.Height) continue;
                    double dist = Math.Sqrt((x - s.CentroidX) * (x - s.CentroidX) + (y - s.CentroidY) * (y - s.CentroidY));
                    double v = d.Pixels[y * d.Width + x] * adu;
                    if (dist <= r) { sum += v; count++; peak = Math.Max(peak, v); }
                    else if (dist <= rOut) ring.Add(v);
                }
            ring.Sort();
            // The background is the median of the ring (the upper middle for an even count), or 0
            // with no ring pixels.
            double bg = ring.Count > 0 ? ring[ring.Count / 2] : 0;
            // A large frame is read every step-th pixel, so each working pixel stands for step² of the original.
            double area = d.OriginalWidth > 0 ? Math.Pow((double)d.OriginalWidth / d.Width, 2) : 1;
            // The net sum is floored at 0 and multiplied by the area factor; for a working copy at
            // half the original width, that factor is 4.
            return (Math.Max(0, sum - bg * count) * area, peak, bg);
        }

        /// <summary>A FITS TAN (gnomonic) plate solution as ASTAP writes it: reference pixel and sky point, CD matrix.</summary>
        private sealed record Wcs(double Crpix1, double Crpix2, double Crval1, double Crval2, double Cd11, double Cd12, double Cd21, double Cd22)
        {
            /// <summary>
            /// The CD terms are degrees per pixel, and the square root of the determinant gives the
            /// linear scale. For example, CD terms of ±0.0003 and 0 give 0.0003 × 3600 = 1.08"/px.
            /// </summary>
            public double ScaleArcsecPerPx => Math.Sqrt(Math.Abs(Cd11 * Cd22 - Cd12 * Cd21)) * 3600;

            public static Wcs? Read(string path)
            {
                if (!File.Exists(path)) return null;
                var v = new Dictionary<string, double>();
                // Uses the text after the first '=', cut at any '/' and stripped of quotes. Lines
                // with no '=', or with '=' in the first column, are skipped, and values that do
                // not parse as numbers are ignored.
                foreach (var line in File.ReadAllText(path).Split('\n'))
                {
                    int eq = line.IndexOf('=');
                    if (eq < 1) continue;
                    var value = line[(eq + 1)..].Split('/')[0].Trim().Trim('\'');
                    if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) v[line[..eq].Trim()] = d;
                }
                // A missing key reads as NaN, which the checks below test for.
                double G(string k) => v.TryGetValue(k, out var d) ? d : double.NaN;
                double cd11 = G("CD1_1"), cd12 = G("CD1_2"), cd21 = G("CD2_1"), cd22 = G("CD2_2");
                if (double.IsNaN(cd11))
                {
                    // Without a CD matrix, it is built from CDELT1, CDELT2 and CROTA2, whose
                    // rotation defaults to 0. For example, CDELT1 −0.0003, CDELT2 0.0003 and no
                    // rotation give cd11 −0.0003, cd22 0.0003 and zero cross terms.
                    double c1 = G("CDELT1"), c2 = G("CDELT2"), rot = (double.IsNaN(G("CROTA2")) ? 0 : G("CROTA2")) * Math.PI / 180;
                    if (double.IsNaN(c1) || double.IsNaN(c2)) return null;
                    (cd11, cd12, cd21, cd22) = (c1 * Math.Cos(rot), -c2 * Math.Sin(rot), c1 * Math.Sin(rot), c2 * Math.Cos(rot));
                }
                // If any reference value or matrix term is missing, the result is null, which the
                // caller reports.
                if (new[] { G("CRPIX1"), G("CRPIX2"), G("CRVAL1"), G("CRVAL2"), cd12, cd21, cd22 }.Any(double.IsNaN)) return null;
                return new Wcs(G("CRPIX1"), G("CRPIX2"), G("CRVAL1"), G("CRVAL2"), cd11, cd12, cd21, cd22);
            }

            /// <summary>RA/Dec (degrees) of a 1-based FITS pixel position.</summary>
            public (double Ra, double Dec) PixelToSky(double x, double y)
            {
                double dx = x - Crpix1, dy = y - Crpix2;
                // The pixel offset from the reference pixel becomes the intermediate coordinates
                // xi and eta through the CD matrix, in radians; the next lines invert the gnomonic
                // projection around the reference sky point.
                double xi = (Cd11 * dx + Cd12 * dy) * Math.PI / 180, eta = (Cd21 * dx + Cd22 * dy) * Math.PI / 180;
                double ra0 = Crval1 * Math.PI / 180, dec0 = Crval2 * Math.PI / 180;
                double denom = Math.Cos(dec0) - eta * Math.Sin(dec0);
                double ra = ra0 + Math.Atan2(xi, denom);
                double dec = Math.Atan2(Math.Sin(dec0) + eta * Math.Cos(dec0), Math.Sqrt(xi * xi + denom * denom));
                // RA is wrapped into [0, 360), so −1° becomes 359°.
                return (((ra * 180 / Math.PI) % 360 + 360) % 360, dec * 180 / Math.PI);
            }
        }
    }
}
