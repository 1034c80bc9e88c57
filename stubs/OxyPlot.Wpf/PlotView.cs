// Stand-in for OxyPlot.Wpf's PlotView control (xmlns http://oxyplot.org/wpf). OxyPlot.Wpf is not
// served by the package source here, so this plain control holds the plot model and controller
// the program sets and shows the model's title; it does not render the plot.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf;

/// <summary>A WPF control that holds a <see cref="PlotModel"/>; mouse events are those of <see cref="Control"/>.</summary>
public class PlotView : Control
{
    public static readonly DependencyProperty ModelProperty =
        DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView),
            new PropertyMetadata(null, (d, e) => ((PlotView)d).ToolTip = (e.NewValue as PlotModel)?.Title));

    /// <summary>The plot model shown by this view.</summary>
    public PlotModel? Model
    {
        get => (PlotModel?)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    /// <summary>The controller that would handle the view's input.</summary>
    public IPlotController? Controller { get; set; }
}
