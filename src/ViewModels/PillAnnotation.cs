using System;
using System.Collections.Generic;
using OxyPlot;
using OxyPlot.Annotations;

namespace JALVOTRO.AstroPM.ViewModels
{
    /// <summary>Pill-shaped annotation: filled rounded rectangle.</summary>
    public class PillAnnotation : Annotation
    {
        public double MinimumX { get; set; }
        public double MaximumX { get; set; }
        public double MinimumY { get; set; }
        public double MaximumY { get; set; }

        // Optional pixel-based dimensions override the data-value ones. PixelWidth pins the
        // width around the X-center; PixelHeight pins the height around the Y-center.
        public double? PixelWidth { get; set; }
        public double? PixelHeight { get; set; }

        public OxyColor Fill { get; set; } = OxyColors.Transparent;
        public double CornerRadius { get; set; } = 6.0;  // upper limit; also capped at half the smaller dimension.

        public override void Render(IRenderContext rc)
        {
            base.Render(rc);
            var p1 = Transform(new DataPoint(MinimumX, MinimumY));
            var p2 = Transform(new DataPoint(MaximumX, MaximumY));
            // Screen Y grows downward and axes may be reversed, so sorting the transformed corners
            // gives a valid box whichever data bound is larger.
            double xLeft = Math.Min(p1.X, p2.X);
            double xRight = Math.Max(p1.X, p2.X);
            double yTop = Math.Min(p1.Y, p2.Y);
            double yBottom = Math.Max(p1.Y, p2.Y);

            // Apply optional pixel-based sizing overrides, anchored at the data-derived center.
            if (PixelWidth.HasValue)
            {
                // The center comes from the data, so the pixel size stays fixed on zoom while the
                // position follows the data.
                double xc = (xLeft + xRight) / 2;
                xLeft = xc - PixelWidth.Value / 2;
                xRight = xc + PixelWidth.Value / 2;
            }
            if (PixelHeight.HasValue)
            {
                double yc = (yTop + yBottom) / 2;
                yTop = yc - PixelHeight.Value / 2;
                yBottom = yc + PixelHeight.Value / 2;
            }

            // Cap radius at half the smaller dimension so it never exceeds stadium shape.
            double r = Math.Min(CornerRadius, Math.Min((xRight - xLeft) / 2, (yBottom - yTop) / 2));
            // Negative pixel sizes or a negative CornerRadius would give a negative radius, so it
            // is clamped to 0, which gives sharp corners.
            if (r < 0) r = 0;

            // Build a rounded-rect polygon with arcs sampled at 8 segments per corner.
            var pts = new List<ScreenPoint>();
            // Each arc has 9 points, both ends included, for 36 in total. Arcs run clockwise on
            // screen from TL to BL, and the straight sides come from joining consecutive arcs.
            for (int i = 0; i <= 8; i++) { double a = Math.PI + i * (Math.PI / 2) / 8; pts.Add(new ScreenPoint(xLeft + r + Math.Cos(a) * r, yTop + r + Math.Sin(a) * r)); }             // TL
            for (int i = 0; i <= 8; i++) { double a = -Math.PI / 2 + i * (Math.PI / 2) / 8; pts.Add(new ScreenPoint(xRight - r + Math.Cos(a) * r, yTop + r + Math.Sin(a) * r)); }         // TR
            for (int i = 0; i <= 8; i++) { double a = i * (Math.PI / 2) / 8; pts.Add(new ScreenPoint(xRight - r + Math.Cos(a) * r, yBottom - r + Math.Sin(a) * r)); }                    // BR
            for (int i = 0; i <= 8; i++) { double a = Math.PI / 2 + i * (Math.PI / 2) / 8; pts.Add(new ScreenPoint(xLeft + r + Math.Cos(a) * r, yBottom - r + Math.Sin(a) * r)); }      // BL

            // Fill only: the outline is undefined with zero thickness.
            rc.DrawPolygon(pts, Fill, OxyColors.Undefined, 0, EdgeRenderingMode);
        }
    }
}
