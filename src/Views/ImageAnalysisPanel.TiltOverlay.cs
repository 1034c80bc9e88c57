/*
 * Draws two star-analysis overlays on OverlayCanvas from the last detection result and the loaded
 * image data. DrawTiltOverlay2D gets a 3x3 zone tilt result from ImageAnalyzer and layers on top
 * of each other: an interpolated HFR heatmap bitmap, grid lines, ideal and displaced plane
 * outlines from DrawTiltRectangles, a legend, per-zone badges, and a summary with a curvature
 * figure. DrawEccentricityOverlay bins stars into an 8x8 grid and draws one rotated ellipse and
 * label per populated cell. Both clear the canvas and set _activeOverlay first, and both
 * dereference _lastStarResult and _imageData with the null-forgiving operator, so they must only
 * run after an image is loaded and stars are detected.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using JALVOTRO.AstroPM.Services;
namespace JALVOTRO.AstroPM.Views
{
    public partial class ImageAnalysisPanel : UserControl
    {
        /// <summary>
        /// Canvas children are added in paint order, so the heatmap goes first and the grid, plane
        /// lines, legend and badges are drawn over it.
        /// </summary>
        private void DrawTiltOverlay2D()
        {
            ClearOverlay();
            _activeOverlay = "tilt2d";
            UpdateOverlayIndicators();
            var imageRect = GetImageRect();
            var stars = _lastStarResult!.Stars;
            int w = _imageData!.Width, h = _imageData.Height;
            var tilt = ImageAnalyzer.AnalyzeTilt(stars, w, h);
            var zoneHFR = tilt.ZoneHFR;
            // Only positive zone values count, so a value of zero or less marks an empty zone. If
            // no zone has a value, DefaultIfEmpty makes both min and max 1.0, the range becomes 0,
            // and the guard below replaces it.
            double minHFR = zoneHFR.Where(v => v > 0).DefaultIfEmpty(1.0).Min();
            // The HFR range, max minus min, is the divisor for normalising. Example: zones 2.0..3.5
            // give min 2.0 and range 1.5, so a zone at 2.75 maps to 0.5.
            double hfrRange = zoneHFR.Where(v => v > 0).DefaultIfEmpty(1.0).Max() - minHFR;
            // Guards the divisions below against a zero range. Example: all zones at 2.5 give a
            // range of 0, which becomes 1.0, so every zone normalises to 0.
            if (hfrRange < 0.01) hfrRange = 1.0;
            // Bilinear interpolation of the 3x3 zone grid to a surface
            var surface = ImageAnalyzer.InterpolateTiltSurface(zoneHFR, Math.Max(w, h));
            // Only dimension 0 is read, so the surface is treated as square. The corner lookup
            // below indexes up to S-1 through S-2+1, so S must be at least 2.
            int S = surface.GetLength(0);
            // Create surface heatmap as BitmapSource overlay
            var pixels = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Maps the pixel into surface coordinates so the first and last rows and
                    // columns land exactly on surface indices 0 and S-1. Example: h=1001, S=101,
                    // y=500 gives sy=50.
                    double sy = (double)y / (h - 1) * (S - 1);
                    double sx = (double)x / (w - 1) * (S - 1);
                    // Clamping to S-2 keeps r1 and c1 inside the array on the last row or column.
                    // Example: sy=S-1 gives r0=S-2 and fy=1, so the value still comes entirely
                    // from the last sample.
                    int r0 = Math.Min((int)sy, S - 2), c0 = Math.Min((int)sx, S - 2);
                    int r1 = r0 + 1, c1 = c0 + 1;
                    double fy = sy - r0, fx = sx - c0;
                    // Standard bilinear blend of the four neighbouring samples, then the same
                    // min/range normalisation used for the zones, so 0 is the sharpest zone and 1
                    // the softest.
                    double val = ((surface[r0, c0] * (1 - fy) * (1 - fx)) + (surface[r0, c1] * (1 - fy) * fx) +
                                  (surface[r1, c0] * fy * (1 - fx)) + (surface[r1, c1] * fy * fx) - minHFR) / hfrRange;
                    val = Math.Clamp(val, 0, 1);
                    // Severity 30 or more gives full strength, and anything under 4.5 is floored
                    // at 0.15 so the map never fully vanishes. Example: severity 12 gives 0.4.
                    double normalized = Math.Clamp(tilt.TiltSeverity / 30.0, 0.15, 1.0);
                    // Alpha is the only channel that varies. In Bgra32 order the three bytes set
                    // next are blue, green and red, so every pixel shares one tint and only its
                    // opacity tracks the surface.
                    byte intensity = (byte)(val * TiltHeatMaxAlpha * normalized);
                    int idx = (y * w + x) * 4;
                    pixels[idx] = 0x20; pixels[idx + 1] = 0x20; pixels[idx + 2] = 0xDD;
                    pixels[idx + 3] = intensity;
                }
            }
            // 96 DPI and a stride of w*4 bytes match the Bgra32 buffer. Freezing makes the bitmap
            // immutable, which lets WPF render it without change tracking.
            var surfaceSource = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, w * 4);
            surfaceSource.Freeze();
            // IsHitTestVisible false lets mouse input pass through to the elements underneath.
            var surfaceImg = new Image
            {
                Source = surfaceSource,
                Stretch = Stretch.Fill,
                Width = imageRect.Width,
                Height = imageRect.Height,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(surfaceImg, imageRect.X);
            Canvas.SetTop(surfaceImg, imageRect.Y);
            OverlayCanvas.Children.Add(surfaceImg);
            // Grid lines
            double cw = imageRect.Width / 3.0, ch = imageRect.Height / 3.0;
            var lineBrush = MakeBrush("#40FFFFFF");
            for (int i = 1; i < 3; i++)
            {
                OverlayCanvas.Children.Add(new Line { X1 = imageRect.X + i * cw, Y1 = imageRect.Y, X2 = imageRect.X + i * cw, Y2 = imageRect.Y + imageRect.Height, Stroke = lineBrush, StrokeThickness = 1.0 });
                OverlayCanvas.Children.Add(new Line { X1 = imageRect.X, Y1 = imageRect.Y + i * ch, X2 = imageRect.X + imageRect.Width, Y2 = imageRect.Y + i * ch, Stroke = lineBrush, StrokeThickness = 1.0 });
            }
            // Converts HFR measured on the working image back to original-resolution pixels.
            // Example: original width 6000 and working width 1500 give 4. It falls back to 1 when
            // either width is zero.
            double scaleRatio = _imageData!.OriginalWidth > 0 && _imageData.Width > 0 ? (double)_imageData.OriginalWidth / _imageData.Width : 1.0;

            // Best-fit plane rectangles: optimal ideal plane (dashed) vs calculated measured one (solid)
            Point[] displaced = DrawTiltRectangles(imageRect, tilt, scaleRatio);

            // Legend with dual lines
            AddTiltLegend(imageRect);
            // Zones are row-major, with z = zy*3 + zx matching the zone array order. Zones without
            // a positive HFR get no badge.
            for (int zy = 0; zy < 3; zy++)
            {
                for (int zx = 0; zx < 3; zx++)
                {
                    int z = zy * 3 + zx;
                    if (zoneHFR[z] <= 0) continue;
                    double hfrF = zoneHFR[z] * scaleRatio; // Full-res FITS HFR
                    double hfdF = hfrF * 2.0; // Full-res FITS HFD
                    // Uses the same min/range normalisation as the heatmap, so badge colour and
                    // heat agree. 0.3 and 0.6 are the thresholds passed to GetQualityColor.
                    var color = GetQualityColor((zoneHFR[z] - minHFR) / hfrRange, 0.3, 0.6);
                    var badge = new Border
                    {
                        Background = new SolidColorBrush(Color.FromArgb(200, 20, 20, 20)),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(6, 3, 6, 3)
                    };
                    var sp = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                    sp.Children.Add(new TextBlock
                    {
                        Text = $"HFR {hfrF:F2}",
                        FontSize = 11,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(color),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                    });
                    sp.Children.Add(new TextBlock
                    {
                        Text = $"HFD {hfdF:F2}",
                        FontSize = 9,
                        Foreground = new SolidColorBrush(Color.FromArgb(180, color.R, color.G, color.B)),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                    });
                    sp.Children.Add(new TextBlock
                    {
                        Text = $"{tilt.ZoneStarCount[z]} stars",
                        FontSize = 8,
                        Foreground = MakeBrush("#888888"),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                    });
                    badge.Child = sp;
                    // Measuring with unbounded space fills DesiredSize before layout, which is
                    // needed to centre the badge on its anchor point.
                    badge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    // Position at plane point if available, else fallback to grid center
                    double bx, by;
                    // DrawTiltRectangles returns nine points only when it had valid zone data.
                    // Otherwise the array is empty, and the badge is centred in its grid cell.
                    if (displaced.Length == 9)
                    {
                        bx = displaced[z].X - badge.DesiredSize.Width / 2;
                        by = displaced[z].Y - badge.DesiredSize.Height / 2;
                    }
                    else
                    {
                        bx = imageRect.X + (zx + 0.5) * cw - badge.DesiredSize.Width / 2;
                        by = imageRect.Y + (zy + 0.5) * ch - badge.DesiredSize.Height / 2;
                    }
                    Canvas.SetLeft(badge, bx);
                    Canvas.SetTop(badge, by);
                    OverlayCanvas.Children.Add(badge);
                }
            }
            // Curvature metric: spread of outer zone HFRs vs center
            var outerHFRs = new[] { 0, 1, 2, 3, 5, 6, 7, 8 }.Where(i => zoneHFR[i] > 0).Select(i => zoneHFR[i]).ToArray();
            double centerHFR = zoneHFR[4];
            double outerAvgHFR = outerHFRs.Length > 0 ? outerHFRs.Average() : 0;
            // Example: centre 2.0 and outer average 2.5 give 25%, which is "Moderate" because the
            // band test is strictly less than. A negative result, where the edges are sharper than
            // the centre, falls into "Flat". A missing centre gives 0.
            double curvature = centerHFR > 0 && outerAvgHFR > 0 ? (outerAvgHFR - centerHFR) / centerHFR * 100.0 : 0; // % difference
            string curveSeverity = curvature < 10 ? "Flat" : curvature < 25 ? "Slight" : curvature < 50 ? "Moderate" : "Severe";
            string tiltSev = tilt.TiltSeverity < 5 ? "Excellent" : tilt.TiltSeverity < 10 ? "Good" : tilt.TiltSeverity < 20 ? "Moderate" : "Severe";
            // Severity is scaled to a fraction, so 12% passes 0.12 against thresholds 0.05 and
            // 0.15. These thresholds differ from the text bands on the line above.
            var tiltColor = GetQualityColor(tilt.TiltSeverity / 100.0, 0.05, 0.15);
            AddOverlaySummaryBadge(imageRect, $"Tilt: {tilt.TiltSeverity:F0}% ({tiltSev})  |  Direction: {tilt.TiltDirection}  |  Curvature: {curvature:F0}% ({curveSeverity})", tiltColor);
            // Pushes the same figures shown in the summary badge to the results display.
            UpdateResultTilt(tilt.TiltSeverity, tilt.TiltDirection);
            UpdateResultCurvature(curvature, curveSeverity);
        }
        /// <summary>Draws dual rect systems: dashed=optimal (ideal), solid=calculated (measured, displaced).
        /// Returns the badge positions derived from the displaced points.</summary>
        private Point[] DrawTiltRectangles(Rect rect, TiltResult tilt, double scaleRatio)
        {
            // Returns an empty array when the data is too short or has no valid zone, which makes
            // the caller fall back to grid-centre badge positions.
            var zoneHFR = tilt.ZoneHFR;
            if (zoneHFR == null || zoneHFR.Length < 9) return Array.Empty<Point>();
            var valid = zoneHFR.Where(v => v > 0).ToArray();
            if (valid.Length == 0) return Array.Empty<Point>();
            // Centerline = the center zone (index 4), or the average of valid zones
            double centerH = zoneHFR[4] > 0 ? zoneHFR[4] : valid.Average();
            double maxH = valid.Max(), minH = valid.Min();
            // How much each zone deviates from centerline: positive = outside, negative = inside
            double maxDev = Math.Max(maxH - centerH, centerH - minH);
            // Prevents division by zero when every valid zone equals the centre value.
            if (maxDev < 0.001) maxDev = 1.0;
            // Plane box: inset from image border to focus attention on the field
            double inset = 0.15;
            // A 15% inset on each side leaves a plane box 70% of the image in each dimension.
            double bx = rect.Width * inset, by = rect.Height * inset;
            double planeLeft = rect.X + bx;
            double planeTop = rect.Y + by;
            double planeRight = rect.X + rect.Width - bx;
            double planeBottom = rect.Y + rect.Height - by;
            // Plane center
            double cx = (planeLeft + planeRight) / 2.0;
            double cy = (planeTop + planeBottom) / 2.0;
            // Ideal positions: uniformly spaced in the plane box
            Point[] ideal =
            {
                new(planeLeft, planeTop),     new(cx, planeTop),     new(planeRight, planeTop),   // 0,1,2
                new(planeLeft, cy),           new(cx, cy),             new(planeRight, cy),           // 3,4,5
                new(planeLeft, planeBottom),  new(cx, planeBottom),  new(planeRight, planeBottom)  // 6,7,8
            };
            // Displace corners based on deviation from centerline
            // Each corner moves along the line from plane center outward (or inward)
            double normalized = Math.Clamp(tilt.TiltSeverity / 20.0, 0.1, 1.0);
            double maxDisplace = Math.Min(rect.Width, rect.Height) * 0.10 * normalized;
            // Moves a point along the ray from the plane centre: zones softer than the centre move
            // outward and sharper ones move inward. Example: hfr 2.6, centerH 2.0 and maxDev 0.6
            // give dev 1, a full outward push. Zones without data stay at their ideal spot.
            Point DisplaceFromCenter(Point pt, double hfr)
            {
                if (hfr <= 0) return pt;
                // Deviation normalized: positive = outside centerline, negative = inside
                double dev = Math.Clamp((hfr - centerH) / maxDev, -1.0, 1.0);
                double displacement = dev * maxDisplace;
                // Direction from plane center to this corner
                double dx = pt.X - cx;
                double dy = pt.Y - cy;
                double dist = Math.Sqrt(dx * dx + dy * dy);
                // The centre point sits at the plane centre and has no direction, so it is always
                // returned unmoved.
                if (dist < 1) return pt;
                return new Point(pt.X + dx / dist * displacement, pt.Y + dy / dist * displacement);
            }
            var d = new Point[9];
            for (int z = 0; z < 9; z++)
                d[z] = DisplaceFromCenter(ideal[z], zoneHFR[z]);
            // Corner indices: 0=TL,1=TR,2=BR,3=BL
            Point[] outerIdeal = { ideal[0], ideal[2], ideal[8], ideal[6] };
            Point[] outerDispl = { d[0], d[2], d[8], d[6] };
            Point[] midIdeal = { ideal[1], ideal[5], ideal[7], ideal[3] };
            Point[] midDispl = { d[1], d[5], d[7], d[3] };
            Point centerPt = d[4];
            var cyan = MakeBrush("#9000BCD4");
            var dashes = new DoubleCollection { 6, 4 };
            // ── Edges ──
            // Optimal (dashed): connects ideal outer corners
            for (int i = 0; i < 4; i++)
            {
                // The modulo joins the last point back to the first, closing the shape.
                int j = (i + 1) % 4;
                OverlayCanvas.Children.Add(new Line
                {
                    X1 = outerIdeal[i].X, Y1 = outerIdeal[i].Y, X2 = outerIdeal[j].X, Y2 = outerIdeal[j].Y,
                    Stroke = cyan, StrokeThickness = 1.5, StrokeDashArray = dashes
                });
            }
            // Middle edges (optimal) - subtle
            var midCyan = MakeBrush("#5000BCD4");
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4;
                OverlayCanvas.Children.Add(new Line
                {
                    X1 = midIdeal[i].X, Y1 = midIdeal[i].Y, X2 = midIdeal[j].X, Y2 = midIdeal[j].Y,
                    Stroke = midCyan, StrokeThickness = 1.0, StrokeDashArray = dashes
                });
            }
            // Calculated (solid): outline through displaced outer and middle points
            var outline = MakeBrush("#DD7FFF00");
            // Interleaves corners and edge midpoints clockwise: top-left, top, top-right, right,
            // and so on. The solid outline therefore bends through each displaced midpoint.
            Point[] outlinePts = { outerDispl[0], midDispl[0], outerDispl[1], midDispl[1], outerDispl[2], midDispl[2], outerDispl[3], midDispl[3] };
            for (int i = 0; i < 8; i++)
            {
                int j = (i + 1) % 8;
                OverlayCanvas.Children.Add(new Line
                {
                    X1 = outlinePts[i].X, Y1 = outlinePts[i].Y, X2 = outlinePts[j].X, Y2 = outlinePts[j].Y,
                    Stroke = outline, StrokeThickness = 2.5
                });
            }
            // Middle edges (displaced) - solid
            var midBright = MakeBrush("#887FFF00");
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4;
                OverlayCanvas.Children.Add(new Line
                {
                    X1 = midDispl[i].X, Y1 = midDispl[i].Y, X2 = midDispl[j].X, Y2 = midDispl[j].Y,
                    Stroke = midBright, StrokeThickness = 1.5
                });
            }
            // Connecting lines: center corner → outer corners
            var spoke = MakeBrush("#557FFF00");
            // Spokes join the centre point to the four displaced corners, showing how far each
            // corner moved relative to the centre.
            for (int i = 0; i < 4; i++)
            {
                OverlayCanvas.Children.Add(new Line
                {
                    X1 = centerPt.X, Y1 = centerPt.Y, X2 = outerDispl[i].X, Y2 = outerDispl[i].Y,
                    Stroke = spoke, StrokeThickness = 1.0
                });
            }
            // Badge positions pulled slightly inward from the displaced points
            double triR = Math.Min(rect.Width, rect.Height) * 0.04;
            // Moves a point toward the plane centre, the mirror of DisplaceFromCenter. Points
            // within one unit of the centre are left as they are.
            Point Inward(Point pt, double amount)
            {
                double dx = cx - pt.X, dy = cy - pt.Y;
                double dist = Math.Sqrt(dx * dx + dy * dy);
                if (dist < 1) return pt;
                return new Point(pt.X + dx / dist * amount, pt.Y + dy / dist * amount);
            }
            var dotCenters = new Point[9];
            for (int z = 0; z < 9; z++)
                dotCenters[z] = z == 4 ? centerPt : Inward(d[z], triR);
            return dotCenters;
        }
        /// <summary>
        /// Two legend rows, solid for the measured plane and dashed for the ideal one, boxed 8 px
        /// inside the top-left of the image rectangle.
        /// </summary>
        private void AddTiltLegend(Rect rect)
        {
            var leg = new StackPanel();
            // Calculated plane (solid)
            leg.Children.Add(BuildLegendRow("Calculated", "#DD7FFF00", false));
            // Optimal plane (dashed)
            leg.Children.Add(BuildLegendRow("Optimal", "#CC00BCD4", true));
            var border = new Border { Background = new SolidColorBrush(Color.FromArgb(200, 20, 20, 20)), BorderBrush = MakeBrush("#3A3A3E"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 5, 8, 5), Child = leg };
            Canvas.SetLeft(border, rect.X + 8); Canvas.SetTop(border, rect.Y + 8);
            OverlayCanvas.Children.Add(border);
        }
        private void DrawEccentricityOverlay()
        {
            ClearOverlay();
            _activeOverlay = "eccentricity";
            UpdateOverlayIndicators();
            var imageRect = GetImageRect();
            var stars = _lastStarResult!.Stars;
            int w = _imageData!.Width, h = _imageData.Height;
            // Zone size is in image pixels for binning star centroids, and cell size is in display
            // units for drawing.
            double zoneW = w / 8.0, zoneH = h / 8.0;
            double cellW = imageRect.Width / 8.0, cellH = imageRect.Height / 8.0;
            // Compute average HFR, eccentricity, and angle per zone
            double[,] zHFR = new double[8, 8];
            double[,] zEcc = new double[8, 8];
            double[,] zSinSum = new double[8, 8];
            double[,] zCosSum = new double[8, 8];
            int[,] zCount = new int[8, 8];
            foreach (var s in stars)
            {
                // Clamping keeps a centroid on the far edge, for example exactly at w, in cell 7,
                // and puts negative coordinates in cell 0.
                int zx = Math.Clamp((int)(s.CentroidX / zoneW), 0, 7);
                int zy = Math.Clamp((int)(s.CentroidY / zoneH), 0, 7);
                zHFR[zy, zx] += s.HFR;
                zEcc[zy, zx] += s.Eccentricity;
                // The angles are doubled because an elongation axis at θ and at θ+π is the same
                // axis. Example: 89° and -89° double to 178° and -178°, whose mean direction is
                // 180°, which halves to 90°. A plain average would give 0°.
                zSinSum[zy, zx] += Math.Sin(2 * s.ElongationAngle);
                zCosSum[zy, zx] += Math.Cos(2 * s.ElongationAngle);
                zCount[zy, zx]++;
            }
            // Grid lines
            var gridBrush = MakeBrush("#18FFFFFF");
            for (int gx = 1; gx < 8; gx++)
            {
                double lineX = imageRect.X + gx * cellW;
                OverlayCanvas.Children.Add(new Line { X1 = lineX, Y1 = imageRect.Y, X2 = lineX, Y2 = imageRect.Y + imageRect.Height, Stroke = gridBrush, StrokeThickness = 0.5 });
            }
            for (int gy = 1; gy < 8; gy++)
            {
                double lineY = imageRect.Y + gy * cellH;
                OverlayCanvas.Children.Add(new Line { X1 = imageRect.X, Y1 = lineY, X2 = imageRect.X + imageRect.Width, Y2 = lineY, Stroke = gridBrush, StrokeThickness = 0.5 });
            }
            // Find max HFR for scaling
            double maxHFR = 0;
            for (int zy = 0; zy < 8; zy++)
                for (int zx = 0; zx < 8; zx++)
                    if (zCount[zy, zx] > 0)
                        maxHFR = Math.Max(maxHFR, zHFR[zy, zx] / zCount[zy, zx]);
            if (maxHFR <= 0) maxHFR = 1.0;
            // Example: a 100x80 cell gives maxRadius 44 and minRadius 16.5. A cell at the maximum
            // HFR with eccentricity 0.4 gets a short axis of 16.5*0.6 = 9.9 and a long axis of
            // 16.5*1.4 = 23.1.
            double maxRadius = Math.Min(cellW, cellH) * 0.55;
            double minRadius = maxRadius * 0.375;
            double labelSize = Math.Max(7, maxRadius * 0.22);
            for (int zy = 0; zy < 8; zy++)
            {
                for (int zx = 0; zx < 8; zx++)
                {
                    int count = zCount[zy, zx];
                    if (count == 0) continue;
                    double avgHFR = zHFR[zy, zx] / count;
                    double avgEcc = zEcc[zy, zx] / count;
                    // Averages the doubled-angle vectors and halves the result, which gives the
                    // mean axis in radians within -π/2..π/2.
                    double avgAngle = 0.5 * Math.Atan2(zSinSum[zy, zx] / count, zCosSum[zy, zx] / count);
                    // Size from HFR, eccentricity from ellipse shape
                    double longRadius = Math.Max(3, avgHFR / maxHFR * minRadius);
                    // The short axis uses the long axis before stretching, and the minimums keep
                    // near-zero-HFR cells visible.
                    double shortRadius = Math.Max(1.5, longRadius * (1.0 - avgEcc));
                    longRadius *= (1.0 + avgEcc);
                    var color = GetQualityColor(avgEcc, 0.3, 0.6);
                    double cx = imageRect.X + (zx + 0.5) * cellW;
                    double cy = imageRect.Y + (zy + 0.5) * cellH;
                    var ellipse = new Ellipse
                    {
                        Width = longRadius,
                        Height = shortRadius,
                        Fill = new SolidColorBrush(Color.FromArgb(220, color.R, color.G, color.B))
                    };
                    ellipse.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                    // Rotates about the ellipse's own centre, set by RenderTransformOrigin. Canvas
                    // positions the unrotated box, so the centre stays at (cx, cy) at any angle.
                    ellipse.RenderTransform = new RotateTransform(avgAngle * 180.0 / Math.PI);
                    Canvas.SetLeft(ellipse, cx - longRadius / 2);
                    Canvas.SetTop(ellipse, cy - shortRadius / 2);
                    OverlayCanvas.Children.Add(ellipse);
                    // Label
                    var label = new TextBlock
                    {
                        Text = avgEcc.ToString("F2"),
                        FontSize = labelSize,
                        Foreground = new SolidColorBrush(Color.FromArgb(220, color.R, color.G, color.B)),
                        TextAlignment = TextAlignment.Center
                    };
                    label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    Canvas.SetLeft(label, cx - label.DesiredSize.Width / 2);
                    // No rotated extent of the ellipse goes past longRadius/2 from its centre, so
                    // the label always starts below it.
                    Canvas.SetTop(label, cy + longRadius / 2 + 1);
                    OverlayCanvas.Children.Add(label);
                }
            }
            // Summary badge
            double medianEcc = _lastStarResult.MedianEccentricity;
            string quality = medianEcc <= 0.3 ? "Good" : medianEcc <= 0.6 ? "Moderate" : "Poor";
            var eccColor = GetQualityColor(medianEcc, 0.3, 0.6);
            AddOverlaySummaryBadge(imageRect, $"Eccentricity: {medianEcc:F3} ({quality})  |  {stars.Count} stars in {8}x{8} grid", eccColor);
        }
    }
}
