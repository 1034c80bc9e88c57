/*
 * Static helpers for the panel that read a filter id from an exposure row's tag and fetch brushes
 * from application resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using Microsoft.Web.WebView2.Core;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace JALVOTRO.AstroPM.Views
{
    public partial class NewProjectPanel
    {
        /// <summary>
        /// An int tag is returned as is, a Filter tag yields its Id, and any other tag, null
        /// included, gives null.
        /// </summary>
        private static int? ExpRowFilter(ExposureRowViewModel r)
            => r.FilterTag switch { int i => i, Models.Filter f => f.Id, _ => (int?)null };

        /// <summary>
        /// FindResource throws when the key is missing, and the cast throws if the resource is not
        /// a Brush.
        /// </summary>
        private static Brush FindBrush(string key) => (Brush)Application.Current.FindResource(key);
    }
}
