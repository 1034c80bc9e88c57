/*
 * Draws the collimation and dust/reflection overlays on OverlayCanvas and handles the exposure and
 * PSF analysis buttons. Each overlay maps working-image pixels to canvas coordinates through
 * GetImageRect, so image data and canvas layout must both be current before drawing. The methods
 * share _activeOverlay, _imageData and OverlayCanvas: a drawing method records its overlay name
 * and refreshes the indicators before adding shapes, and a button pressed while its own overlay is
 * active clears that overlay instead of redrawing it. The dust overlay also reads _manualArtifacts
 * and is drawn again from that list whenever it changes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using JALVOTRO.AstroPM.Services;

namespace JALVOTRO.AstroPM.Views
{
    public partial class ImageAnalysisPanel : UserControl
    {
        /// <summary>
        /// Marks the geometric center with a dashed crosshair, two guide rings and a small cross,
        /// and the optical center with a dot colored by shift quality. It then adds a shift label
        /// and a summary badge and passes the result to the results panel. _imageData must be
        /// non-null on entry, because it is dereferenced without a check.
        /// </summary>
        private void DrawCollimationOverlay(CollimationResult result)
        {
            // The canvas is cleared before _activeOverlay changes, so the indicators never show a
            // name while older shapes are still drawn.
            ClearOverlay();
            _activeOverlay = "collimation";
            UpdateOverlayIndicators();
            var rect = GetImageRect();
            int imgW = _imageData!.Width, imgH = _imageData.Height;

            // X and Y are scaled separately, so they only match if the image rect keeps the
            // image's aspect ratio. For example, with rect.X 10, rect.Width 500 and imgW 2000,
            // pixel 1000 maps to 10 + 0.5 × 500 = 260.
            double toCanvasX(double px) => rect.X + px / imgW * rect.Width;
            double toCanvasY(double py) => rect.Y + py / imgH * rect.Height;

            double gcx = toCanvasX(result.GeometricCenterX);
            double gcy = toCanvasY(result.GeometricCenterY);
            double ocx = toCanvasX(result.OpticalCenterX);
            double ocy = toCanvasY(result.OpticalCenterY);

            // Dashed cross-hair through the geometric center
            var dashes = new System.Windows.Media.DoubleCollection { 6, 3 };
            var dashesSmall = new System.Windows.Media.DoubleCollection { 4, 4 };

            OverlayCanvas.Children.Add(new Line { X1 = rect.X, Y1 = gcy, X2 = rect.X + rect.Width, Y2 = gcy, Stroke = MakeBrush("#88FFFFFF"), StrokeThickness = 1, StrokeDashArray = dashes });
            OverlayCanvas.Children.Add(new Line { X1 = gcx, Y1 = rect.Y, X2 = gcx, Y2 = rect.Y + rect.Height, Stroke = MakeBrush("#88FFFFFF"), StrokeThickness = 1, StrokeDashArray = dashes });

            // Concentric circles around the geometric center at 33%, 66%
            double maxR = Math.Sqrt(rect.Width * rect.Width + rect.Height * rect.Height) / 2;
            foreach (var r in new[] { maxR * 0.33, maxR * 0.66 })
            {
                var ellipse = new Ellipse { Width = r * 2, Height = r * 2, Stroke = MakeBrush("#55FFFFFF"), StrokeThickness = 1, StrokeDashArray = dashesSmall, Fill = null };
                // Canvas positions refer to the top-left corner, so the center minus the radius
                // centers each ring on the geometric center.
                Canvas.SetLeft(ellipse, gcx - r);
                Canvas.SetTop(ellipse, gcy - r);
                OverlayCanvas.Children.Add(ellipse);
            }

            // Small cross at geometric center
            var crossLen = 8;
            OverlayCanvas.Children.Add(new Line { X1 = gcx - crossLen, Y1 = gcy, X2 = gcx + crossLen, Y2 = gcy, Stroke = MakeBrush("#CCFFFFFF"), StrokeThickness = 1.5 });
            OverlayCanvas.Children.Add(new Line { X1 = gcx, Y1 = gcy - crossLen, X2 = gcx, Y2 = gcy + crossLen, Stroke = MakeBrush("#CCFFFFFF"), StrokeThickness = 1.5 });

            // Colored dot at optical center
            var shiftColor = GetQualityColor(result.ShiftPercent, 2.0, 5.0);
            var shiftBrush = new SolidColorBrush(shiftColor);
            double dotR = 8;
            // The 12-unit outer ring and the 8-unit filled dot are each offset by half their size,
            // which centers both on the optical center.
            var outerDot = new Ellipse { Width = dotR + 4, Height = dotR + 4, Stroke = shiftBrush, StrokeThickness = 2, Fill = null };
            Canvas.SetLeft(outerDot, ocx - (dotR + 4) / 2); Canvas.SetTop(outerDot, ocy - (dotR + 4) / 2);
            OverlayCanvas.Children.Add(outerDot);
            var innerDot = new Ellipse { Width = dotR, Height = dotR, Fill = shiftBrush };
            Canvas.SetLeft(innerDot, ocx - dotR / 2); Canvas.SetTop(innerDot, ocy - dotR / 2);
            OverlayCanvas.Children.Add(innerDot);

            // Shift label
            var labelBg = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(210, 20, 20, 20)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 4, 8, 4)
            };
            var labelStack = new StackPanel();
            // The shift is measured in working pixels and shown in sensor pixels, as the other sizes are.
            double shiftSensorPx = result.ShiftPixels * (_imageData.OriginalWidth > 0 ? (double)_imageData.OriginalWidth / imgW : 1.0);
            labelStack.Children.Add(new TextBlock { Text = $"Shift: {shiftSensorPx:F1} px ({result.ShiftPercent:F1}%)", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(shiftColor) });
            labelStack.Children.Add(new TextBlock { Text = $"Direction: {result.ShiftDirection}", FontSize = 10, Foreground = MakeBrush("#AAAAAA") });
            labelBg.Child = labelStack;
            // The label sits 20 to the right of and 15 above the dot. 160 is an assumed label
            // width, not a measured one: if the label would pass the right edge, it flips to 170
            // left of the dot. If it would rise above the top, it moves 20 below the dot.
            double labelOffsetX = ocx + 20, labelOffsetY = ocy - 15;
            if (labelOffsetX + 160 > rect.X + rect.Width) labelOffsetX = ocx - 170;
            if (labelOffsetY < rect.Y) labelOffsetY = ocy + 20;
            Canvas.SetLeft(labelBg, labelOffsetX);
            Canvas.SetTop(labelBg, labelOffsetY);
            OverlayCanvas.Children.Add(labelBg);

            // Bottom summary badge
            string qualityLabel = result.ShiftPercent <= 2.0 ? "Excellent" : result.ShiftPercent <= 5.0 ? "Acceptable" : "Needs Adjustment";
            AddOverlaySummaryBadge(rect, $"Collimation: {result.ShiftPercent:F1}% shift {result.ShiftDirection} ({qualityLabel})  |  Asymmetry: {result.AsymmetryScore:F3}", shiftColor);
            UpdateResultCollimation(result.ShiftPercent, qualityLabel + " • " + result.ShiftDirection);
        }

        /// <summary>
        /// Same crosshair, rings and cross geometry as the collimation overlay, but centered on the
        /// displayed rect and drawn fainter. Every shape turns off hit testing, so mouse drags on
        /// the dust overlay reach the canvas rather than these lines.
        /// </summary>
        private void DrawCenterReticle(Rect rect)
        {
            double cx = rect.X + rect.Width / 2;
            double cy = rect.Y + rect.Height / 2;
            var dashes = new System.Windows.Media.DoubleCollection { 6, 3 };
            var dashesSmall = new System.Windows.Media.DoubleCollection { 4, 4 };

            OverlayCanvas.Children.Add(new Line { X1 = rect.X, Y1 = cy, X2 = rect.X + rect.Width, Y2 = cy, Stroke = MakeBrush("#55FFFFFF"), StrokeThickness = 1, StrokeDashArray = dashes, IsHitTestVisible = false });
            OverlayCanvas.Children.Add(new Line { X1 = cx, Y1 = rect.Y, X2 = cx, Y2 = rect.Y + rect.Height, Stroke = MakeBrush("#55FFFFFF"), StrokeThickness = 1, StrokeDashArray = dashes, IsHitTestVisible = false });

            // Concentric circles around the sensor center at 33%, 66%
            double maxR = Math.Sqrt(rect.Width * rect.Width + rect.Height * rect.Height) / 2;
            foreach (var frac in new[] { 0.33, 0.66 })
            {
                double r = maxR * frac;
                var ellipse = new Ellipse { Width = r * 2, Height = r * 2, Stroke = MakeBrush("#44FFFFFF"), StrokeThickness = 1, StrokeDashArray = dashesSmall, Fill = null, IsHitTestVisible = false };
                Canvas.SetLeft(ellipse, cx - r);
                Canvas.SetTop(ellipse, cy - r);
                OverlayCanvas.Children.Add(ellipse);
            }

            // Small cross at sensor center
            var crossLen = 8;
            OverlayCanvas.Children.Add(new Line { X1 = cx - crossLen, Y1 = cy, X2 = cx + crossLen, Y2 = cy, Stroke = MakeBrush("#AAFFFFFF"), StrokeThickness = 1.5, IsHitTestVisible = false });
            OverlayCanvas.Children.Add(new Line { X1 = cx, Y1 = cy - crossLen, X2 = cx, Y2 = cy + crossLen, Stroke = MakeBrush("#AAFFFFFF"), StrokeThickness = 1.5, IsHitTestVisible = false });
        }

        /// <summary>
        /// Rebuilds the whole dust overlay from _manualArtifacts: the reticle, each marked circle
        /// with its size label, the hint text, the count line and, when marks exist, a Clear All
        /// button. Children are cleared directly, and hit testing is turned on so the canvas
        /// receives the click-and-drag used to add marks.
        /// </summary>
        private void DrawDustOverlay()
        {
            OverlayCanvas.Children.Clear();
            _activeOverlay = "dust";
            UpdateOverlayIndicators();
            OverlayCanvas.IsHitTestVisible = true;
            var rect = GetImageRect();
            // Without an image, the overlay is left cleared with hit testing on and nothing drawn.
            if (_imageData == null) return;
            double scaleX = rect.Width / _imageData.Width;
            double scaleY = rect.Height / _imageData.Height;
            // Converts working-image pixels to sensor pixels. It falls back to 1 when either width
            // is 0, which also avoids dividing by zero.
            double imgToOrig = (_imageData.OriginalWidth > 0 && _imageData.Width > 0)
                ? (double)_imageData.OriginalWidth / _imageData.Width : 1.0;

            // Draw sensor center reticle
            DrawCenterReticle(rect);

            // Draw manual circles
            foreach (var h in _manualArtifacts)
            {
                // Artifact center and diameter are stored in working-image pixels. They are scaled
                // per axis, so a circle is drawn as an ellipse if the two scales differ.
                double cx = rect.X + h.CenterX * scaleX;
                double cy = rect.Y + h.CenterY * scaleY;
                double dw = h.DiameterPx * scaleX;
                double dh = h.DiameterPx * scaleY;

                // Circle outline (cyan for manual marks)
                var circleColor = Color.FromArgb(220, 0, 200, 220);
                var ellipse = new Ellipse
                {
                    Width = dw, Height = dh,
                    Stroke = new SolidColorBrush(circleColor),
                    StrokeThickness = 2,
                    Fill = new SolidColorBrush(Color.FromArgb(35, 0, 200, 220))
                };
                Canvas.SetLeft(ellipse, cx - dw / 2);
                Canvas.SetTop(ellipse, cy - dh / 2);
                OverlayCanvas.Children.Add(ellipse);

                // Size label below the circle
                string label = $"Ø {(h.DiameterPx * imgToOrig):F0}px";
                // The distance estimate needs both a pixel size and a focal ratio; if either is
                // zero or negative, only the diameter is shown.
                if (_pixelSizeUm > 0 && _focalRatio > 0)
                {
                    // XPIXSZ is already the binned pixel width, so it is used as it is.
                    double distMm = ArtifactDetector.EstimateDustDistanceMm(h.DiameterPx * imgToOrig, _pixelSizeUm, _focalRatio);
                    label += $"  ~{distMm:F1}mm from sensor";
                }
                var labelBg = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(210, 20, 20, 20)),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(6, 2, 6, 2)
                };
                labelBg.Child = new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(circleColor) };
                // Measuring before the element is added gives a DesiredSize for centering, since
                // the canvas has not laid it out yet.
                labelBg.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double lx = cx - labelBg.DesiredSize.Width / 2;
                double ly = cy + dh / 2 + 4;
                // Clamps the label horizontally inside the image rect and vertically only at the
                // bottom edge, so a label is never pushed off the right or lower side of the
                // image.
                lx = Math.Max(rect.X, Math.Min(lx, rect.X + rect.Width - labelBg.DesiredSize.Width));
                ly = Math.Min(ly, rect.Y + rect.Height - labelBg.DesiredSize.Height);
                Canvas.SetLeft(labelBg, lx);
                Canvas.SetTop(labelBg, ly);
                OverlayCanvas.Children.Add(labelBg);
            }

            // Instruction text
            var hint = new TextBlock
            {
                Text = "Draw a circle around the outer dark portion of reflection or dust region",
                FontSize = 10, Foreground = MakeBrush("#999999"), FontStyle = FontStyles.Italic
            };
            hint.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(hint, rect.X + (rect.Width - hint.DesiredSize.Width) / 2);
            Canvas.SetTop(hint, rect.Y + 6);
            OverlayCanvas.Children.Add(hint);

            // Bottom line shows count
            string bottomText = _manualArtifacts.Count == 0
                ? "Click & drag on image to mark a reflection or dust mote"
                : $"{_manualArtifacts.Count} marked  —  Click & drag to add more";
            // Passes the mark count to the results panel on every redraw, including 0 after Clear
            // All.
            UpdateResultDust(_manualArtifacts.Count);
            var bottomLine = new TextBlock { Text = bottomText, FontSize = 10, Foreground = MakeBrush("#777777"), FontStyle = FontStyles.Italic };
            bottomLine.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(bottomLine, rect.X + (rect.Width - bottomLine.DesiredSize.Width) / 2);
            Canvas.SetTop(bottomLine, rect.Y + rect.Height - bottomLine.DesiredSize.Height - 6);
            OverlayCanvas.Children.Add(bottomLine);

            // "Clear All" button (only when there are marks)
            if (_manualArtifacts.Count > 0)
            {
                // A template-built button keeps its dark look regardless of the system button
                // style.
                var clearBtn = new Button
                {
                    Content = "Clear All",
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = MakeBrush("#CCCCCC"),
                    Padding = new Thickness(8, 3, 8, 3),
                    Cursor = Cursors.Hand
                };
                var normalBg = new SolidColorBrush(Color.FromArgb(200, 40, 40, 40));
                var hoverBg = new SolidColorBrush(Color.FromArgb(220, 60, 60, 60));
                var brdrNormal = MakeBrush("#555555");
                var template = new ControlTemplate(typeof(Button));
                var border = new FrameworkElementFactory(typeof(Border));
                border.SetValue(Border.BackgroundProperty, normalBg);
                border.SetValue(Border.BorderBrushProperty, brdrNormal);
                border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
                border.SetValue(Border.PaddingProperty, new Thickness(8, 3, 8, 3));
                var content = new FrameworkElementFactory(typeof(ContentPresenter));
                content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
                content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
                border.AppendChild(content);
                template.VisualTree = border;
                // The hover setter targets the template's Border by the name "border", which is
                // assigned before the template is attached to the button.
                var trigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                trigger.Setters.Add(new Setter(Border.BackgroundProperty, hoverBg, "border"));
                border.Name = "border";
                template.Triggers.Add(trigger);
                clearBtn.Template = template;
                // Clearing the list and redrawing removes every circle, and with a count of 0 the
                // redraw leaves out this button.
                clearBtn.Click += (s, ev) => { _manualArtifacts.Clear(); DrawDustOverlay(); };
                clearBtn.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(clearBtn, rect.X + rect.Width - clearBtn.DesiredSize.Width - 8);
                Canvas.SetTop(clearBtn, rect.Y + 8);
                OverlayCanvas.Children.Add(clearBtn);
            }
        }
        /// <summary>Redraw overlay keeping existing marks, with reset title.</summary>
        private void RedrawDustOverlayWithManual()
        {
            DrawDustOverlay();
            // Runs after the redraw, so the button caption is reset even when the overlay had no
            // marks.
            TxtDustButton.Text = "Analyze Dust/Reflections";
        }


        /// <summary>
        /// Toggles the exposure overlay. It runs only after ValidateAnalysisReady passes and uses
        /// the stars from the last star result.
        /// </summary>
        private void BtnAnalyzeExposure_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateAnalysisReady()) return;
            if (_activeOverlay == "exposure") { ClearOverlay(); return; }
            HideTiltMainView();
            var expResult = ImageAnalyzer.AnalyzeExposure(_imageData!, _lastStarResult.Stars);
            // The result is kept in _lastExposureResult before drawing.
            _lastExposureResult = expResult;
            DrawExposureOverlay(expResult);
        }

        private void BtnAnalyzePSF_Click(object sender, RoutedEventArgs e)
        {
            // PSF selection needs only a loaded image, so the fuller ValidateAnalysisReady check
            // is not used here.
            if (_imageData == null) { DarkMessageBox.Show("Open an image first.", "Image Analysis", MessageBoxButton.OK, MessageBoxImage.None); return; }

            if (_activeOverlay == "psf") { ClearOverlay(); return; }
            HideTiltMainView();
            ResetZoom(); // ensure image is showing normally for rect selection
            EnterPSFSelectionMode();
        }

        /// <summary>
        /// Puts the canvas into rectangle-selection mode: the old overlay is cleared, "psf" becomes
        /// the active overlay, hit testing is turned on so mouse input reaches the canvas, and a
        /// centered instruction is shown near the top of the image.
        /// </summary>
        private void EnterPSFSelectionMode()
        {
            ClearOverlay();
            _activeOverlay = "psf";
            UpdateOverlayIndicators();
            OverlayCanvas.IsHitTestVisible = true;
            var rect = GetImageRect();
            var hint = new TextBlock
            {
                Text = "Draw a rectangle around a star to analyze its PSF",
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromArgb(200, 220, 220, 220)),
                Background = new SolidColorBrush(Color.FromArgb(180, 30, 30, 30)),
                Padding = new Thickness(10, 6, 10, 6)
            };
            hint.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(hint, rect.X + (rect.Width - hint.DesiredSize.Width) / 2);
            Canvas.SetTop(hint, rect.Y + 10);
            OverlayCanvas.Children.Add(hint);
        }

        /// <summary>
        /// Copies a w×h block starting at (x, y) out of the row-major Pixels array, one row per
        /// Array.Copy. For example, with an image Width of 100, x 10, y 5 and h 2, the rows start
        /// at indices 510 and 610. The caller must keep the block inside the image; nothing here
        /// clamps it.
        /// </summary>
        private static float[] ExtractRegion(ImageData data, int x, int y, int w, int h)
        {
            var result = new float[w * h];
            for (int dy = 0; dy < h; dy++)
            {
                int srcRow = (y + dy) * data.Width + x;
                int dstRow = dy * w;
                Array.Copy(data.Pixels, srcRow, result, dstRow, w);
            }
            return result;
        }
    }
}
