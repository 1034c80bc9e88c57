/*
 * Holds the static members shared by every instance of this panel: a registered dependency
 * property, a fixed map from chart series titles to hex colors, and three HttpClient instances
 * with their own timeouts. Each is created once per type, so all panels reuse the same clients.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.EntityFrameworkCore;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using System.Text.Json;
using System.Linq;
using System.Net.Http;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using FontWeights = System.Windows.FontWeights;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using TextBox = System.Windows.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;

namespace JALVOTRO.AstroPM.Views;

/// <summary>
/// New Project / Edit Project panel — two rows, inline in main content area.
/// </summary>
public partial class NewProjectPanel : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Defaults to false. As a dependency property it can be bound or styled from XAML.
    /// </summary>
    public static readonly System.Windows.DependencyProperty IsExposureCompactProperty =
        System.Windows.DependencyProperty.Register(nameof(IsExposureCompact), typeof(bool),
            typeof(NewProjectPanel), new System.Windows.PropertyMetadata(false));

    /// <summary>
    /// Lookups match titles exactly and case-sensitively. A title not listed has no color entry.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> SeriesColors = new()
    {
        { "Target Alt", "#007ACC" }, { "Dark Hours", "#555555" },
        { "Target Moonless Hrs", "#2D8B6F" }, { "Moon Impact Hrs", "#CC3333" },
        { "Rec. Exposure Hrs", "#00CC66" },
    };

    /// <summary>
    /// Requests that run past 15 seconds are cancelled with a TaskCanceledException.
    /// </summary>
    private static readonly System.Net.Http.HttpClient _weatherHttpClient = new()
    {
        Timeout = System.TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Shared HttpClient for Stellarium API calls — avoids socket exhaustion
    /// from creating a new HttpClient per call.
    /// </summary>
    private static readonly System.Net.Http.HttpClient _stellariumClient = new()
    {
        Timeout = System.TimeSpan.FromSeconds(5)
    };

    /// <summary>
    /// Uses the same 15-second timeout as the weather client but is a separate instance.
    /// </summary>
    private static readonly System.Net.Http.HttpClient _dssClient = new()
    {
        Timeout = System.TimeSpan.FromSeconds(15)
    };
}
