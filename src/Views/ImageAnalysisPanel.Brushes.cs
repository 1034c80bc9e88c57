/*
 * Holds the shared color brushes for the panel's on/off indicators and green/amber/red/gray result
 * bars, plus a factory that builds one legend row. The row pairs a small swatch, solid or dashed
 * to match the drawn primitive, with a label. The brushes are static, so every panel instance
 * shares them.
 */
#nullable disable
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Media3D;
using JALVOTRO.AstroPM.Services;
using JALVOTRO.AstroPM;

namespace JALVOTRO.AstroPM.Views;

public partial class ImageAnalysisPanel : UserControl
{
    #region Field declarations

    private static readonly SolidColorBrush _indicatorOn = new SolidColorBrush(Color.FromRgb(76, 175, 80));
    /// <summary>
    /// The off gray uses the same RGB as _resIdle below.
    /// </summary>
    private static readonly SolidColorBrush _indicatorOff = new SolidColorBrush(Color.FromRgb(85, 85, 85));

    // Result-bar colors (green / amber / red) and the not-run gray
    private static readonly SolidColorBrush _resGood = new SolidColorBrush(Color.FromRgb(76, 175, 80));
    private static readonly SolidColorBrush _resWarn = new SolidColorBrush(Color.FromRgb(255, 193, 7));
    private static readonly SolidColorBrush _resBad = new SolidColorBrush(Color.FromRgb(244, 67, 54));
    private static readonly SolidColorBrush _resIdle = new SolidColorBrush(Color.FromRgb(85, 85, 85));
    private static readonly SolidColorBrush _resText = new SolidColorBrush(Color.FromRgb(220, 220, 220));
    #endregion

    #region Legend factories

    // Shared legend-row factory. Solid swatches use Fill +
    // stroke; dashed ones use an unfilled, dash-array stroke to match the drawn primitive.
    internal static StackPanel BuildLegendRow(string label, string hex, bool dashed)
    {
        var swatch = new Rectangle
        {
            Width = 14, Height = 10,
            Stroke = MakeBrush(hex),
            StrokeThickness = dashed ? 1.5 : 2,
            Fill = dashed ? null : MakeBrush(hex),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        };
        // WPF multiplies dash values by StrokeThickness, so at 1.5 this gives 4.5 px dashes with 3
        // px gaps.
        if (dashed) swatch.StrokeDashArray = new DoubleCollection { 3, 2 };

        // One unit of top and bottom margin leaves 2 units between stacked rows.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };
        row.Children.Add(swatch);
        // The label color #DCDCDC equals _resText's 220,220,220.
        row.Children.Add(new TextBlock
        {
            Text = label, FontSize = 10, FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = MakeBrush("#DCDCDC"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The row has no parent yet, so the caller must add it to a container.
        return row;
    }

    #endregion
}
