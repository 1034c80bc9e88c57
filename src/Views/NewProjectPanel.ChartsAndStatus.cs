/*
 * Builds the OxyPlot model for the target visibility chart, shows brief status text in the main
 * window header, tracks unsaved edits, stores and restores planning defaults, and loads a site
 * forecast into a WebView2 panel. BuildVisibilityModel is static and only turns VisibilityData
 * rows plus optional per-day recommended hours into axes, series and a "today" marker.
 * OnFieldChanged sets the unsaved flag unless _suppressChanges is on, PromptSaveIfNeeded reads
 * that flag, and LoadDefaults clears both flags once the form is filled. Forecast loading starts
 * when a weather tab is selected, and each request cancels the one before it through _weatherCts,
 * so only the newest request changes the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using OxyPlot;
using Microsoft.Web.WebView2.Core;

namespace JALVOTRO.AstroPM.Views
{
    /// <summary>
    /// Project planning: visibility chart, planning defaults and
    /// weather forecast for the observing site.
    /// </summary>
    public partial class NewProjectPanel
    {
        /// <summary>
        /// Hour series use the right axis and the altitude line uses the left 0–90° axis. minAlt
        /// only labels the legend entry, since the hours above it come precomputed in each row.
        /// recAllocations is looked up by calendar date, and siteToday places the marker.
        /// </summary>
        private static OxyPlot.PlotModel BuildVisibilityModel(JALVOTRO.AstroPM.Models.VisibilityData[] data, double minAlt = 30, Dictionary<DateTime, double>? recAllocations = null, DateTime? siteToday = null)
        {
            // With no rows the scale falls back to 12, so rightMax is 13. When the longest night
            // is 9.4 dark hours, rightMax is Ceiling(10.4) = 11, which leaves headroom above the
            // tallest band.
            double maxDark = data.Length > 0 ? data.Max(d => d.DarkHours) : 12;
            double rightMax = Math.Ceiling(maxDark + 1);

            var model = new OxyPlot.PlotModel
            {
                Background = OxyPlot.OxyColor.Parse("#252526"),
                PlotAreaBackground = OxyPlot.OxyColor.Parse("#1E1E1E"),
                TextColor = OxyPlot.OxyColor.Parse("#DCDCDC"),
                PlotAreaBorderColor = OxyPlot.OxyColor.Parse("#3F3F46"),
                Padding = new OxyPlot.OxyThickness(4, 0, 4, 20)
            };

            // Dynamic bottom axis tick format based on date range
            string tickFormat;
            OxyPlot.Axes.DateTimeIntervalType tickInterval;
            // First and Last are used as the ends of the range, so rows must be in date order. A
            // 30-day span gets weekly "MMM d" ticks. A 120-day span, or a single row, gets monthly
            // "MMM" ticks.
            if (data.Length > 1 && (data.Last().Date - data.First().Date).TotalDays <= 45)
            {
                tickFormat = "MMM d";
                tickInterval = OxyPlot.Axes.DateTimeIntervalType.Weeks;
            }
            else
            {
                tickFormat = "MMM";
                tickInterval = OxyPlot.Axes.DateTimeIntervalType.Months;
            }

            // The "BottomAxis" key must match the XAxisKey of the recommended-exposure bars.
            var bottomAxis = new OxyPlot.Axes.DateTimeAxis
            {
                Key = "BottomAxis",
                Position = OxyPlot.Axes.AxisPosition.Bottom,
                StringFormat = tickFormat,
                IntervalType = tickInterval,
                MajorGridlineStyle = OxyPlot.LineStyle.Solid,
                MajorGridlineColor = OxyPlot.OxyColor.Parse("#2A2A2A"),
                TicklineColor = OxyPlot.OxyColors.Transparent,
                MajorTickSize = 0,
                MinorTickSize = 0,
                TextColor = OxyPlot.OxyColor.Parse("#888888"),
                FontSize = 10
            };

            var leftAxis = new OxyPlot.Axes.LinearAxis
            {
                Position = OxyPlot.Axes.AxisPosition.Left,
                Minimum = 0,
                Maximum = 90,
                MajorStep = 30,
                MinorStep = 30,
                StringFormat = "0°",
                TextColor = OxyPlot.OxyColor.Parse("#888888"),
                MajorGridlineStyle = OxyPlot.LineStyle.Dot,
                MajorGridlineColor = OxyPlot.OxyColor.Parse("#2A2A2A"),
                MajorTickSize = 0,
                MinorTickSize = 0,
                FontSize = 10,
                Key = "LeftAxis"
            };

            // The hours axis starts at 0 and ends at rightMax, with labels every 2 hours. Every
            // area series and the bar series bind to it through the "RightAxis" key.
            var rightAxis = new OxyPlot.Axes.LinearAxis
            {
                Position = OxyPlot.Axes.AxisPosition.Right,
                Minimum = 0,
                Maximum = rightMax,
                Title = "Hours",
                TitleColor = OxyPlot.OxyColor.Parse("#888888"),
                TextColor = OxyPlot.OxyColor.Parse("#888888"),
                MajorGridlineStyle = OxyPlot.LineStyle.None,
                MajorStep = 2,
                MinorStep = 1,
                MajorTickSize = 0,
                MinorTickSize = 0,
                FontSize = 10,
                Key = "RightAxis"
            };

            // Add axes FIRST (required for Series.XAxisKey / YAxisKey to resolve)
            model.Axes.Add(bottomAxis);
            model.Axes.Add(leftAxis);
            model.Axes.Add(rightAxis);

            // Dark hours band — behind all other series (added to collection first)
            var darkArea = new OxyPlot.Series.AreaSeries
            {
                Title = "Dark Hours",
                Color = OxyPlot.OxyColor.Parse("#383838"),
                Fill = OxyPlot.OxyColor.Parse("#2A2A2E"),
                YAxisKey = "RightAxis",
                StrokeThickness = 1,
            };

            // Moon area (plotted from illumination %)
            var moonArea = new OxyPlot.Series.AreaSeries
            {
                Title = "Moon Impact Hrs",
                Color = OxyPlot.OxyColor.FromAColor(150, OxyPlot.OxyColor.Parse("#CC3333")),
                Fill = OxyPlot.OxyColor.FromAColor(60, OxyPlot.OxyColor.Parse("#CC3333")),
                StrokeThickness = 1.5,
                YAxisKey = "RightAxis",
            };

            // Dark moon-free hours, with no condition on the target
            var moonlessArea = new OxyPlot.Series.AreaSeries
            {
                Title = "Target Moonless Hrs",
                Color = OxyPlot.OxyColor.Parse("#2D8B6F"),
                Fill = OxyPlot.OxyColor.FromAColor(100, OxyPlot.OxyColor.Parse("#1A5C48")),
                StrokeThickness = 1,
                YAxisKey = "RightAxis"
            };
            // Target time above minimum altitude
            var above30Area = new OxyPlot.Series.AreaSeries
            {
                Title = $"Target >{minAlt:F0}°",
                Color = OxyPlot.OxyColor.Parse("#CC7A00"),
                Fill = OxyPlot.OxyColor.FromAColor(80, OxyPlot.OxyColor.Parse("#CC7A00")),
                StrokeThickness = 1,
                YAxisKey = "RightAxis"
            };

            // This is the only series on the degree axis, so a value above 90 would be clipped at
            // the top of the plot.
            var maxAltSeries = new OxyPlot.Series.LineSeries
            {
                Title = "Target Alt",
                Color = OxyPlot.OxyColor.Parse("#DCDCDC"),
                StrokeThickness = 2,
                YAxisKey = "LeftAxis"
            };

            // Rec. Exposure bars (drawn above the target areas, behind the moon area)
            var recBarArea = new OxyPlot.Series.RectangleBarSeries
            {
                Title = "Rec. Exposure Hrs",
                FillColor = OxyPlot.OxyColor.FromAColor(160, OxyPlot.OxyColor.Parse("#00CC66")),
                StrokeColor = OxyPlot.OxyColor.FromAColor(200, OxyPlot.OxyColor.Parse("#00AA55")),
                StrokeThickness = 0.5,
                YAxisKey = "RightAxis",
                XAxisKey = "BottomAxis",
            };

            // Collect data points
            foreach (var dp in data)
            {
                var x = OxyPlot.Axes.DateTimeAxis.ToDouble(dp.Date);
                // Each row adds one point to every series at the same x. The moon value is
                // DarkHours scaled by illumination: 8 dark hours at 50% plots at 4 h.
                darkArea.Points.Add(new OxyPlot.DataPoint(x, dp.DarkHours));
                moonlessArea.Points.Add(new OxyPlot.DataPoint(x, dp.MoonlessHours));
                above30Area.Points.Add(new OxyPlot.DataPoint(x, dp.TargetAboveMinAltHours));
                // The moon series is plotted on the hours axis, so the illumination percentage is
                // scaled to the night's dark hours and stays within the axis.
                moonArea.Points.Add(new OxyPlot.DataPoint(x, dp.DarkHours * dp.MoonIlluminationPct / 100.0));
                maxAltSeries.Points.Add(new OxyPlot.DataPoint(x, dp.TargetMaxAltDeg));
                if (recAllocations != null)
                {
                            // .Date removes the time part, so dictionary keys must be midnight
                            // dates. A missing date, or 0 or negative hours, draws no bar for that
                            // night.
                            if (recAllocations.TryGetValue(dp.Date.Date, out double hrs) && hrs > 0)
                    {
                        // With 2.5 recommended hours, the bar spans x−0.4 to x+0.4 and rises from
                        // 0 to 2.5 on the hours axis.
                        recBarArea.Items.Add(new OxyPlot.Series.RectangleBarItem(x - 0.4, 0, x + 0.4, hrs));
                    }
                }
            }

            // Rendering order: dark (back) → moonless → above min alt → rec bars → moon → altitude line (front)
            model.Series.Add(darkArea);
            model.Series.Add(moonlessArea);
            model.Series.Add(above30Area);
            model.Series.Add(recBarArea);
            model.Series.Add(moonArea);
            model.Series.Add(maxAltSeries);

            // "Today" marker: vertical line
            // Use the provided site "today" if given, otherwise fall back to the computer clock
            double todayX = OxyPlot.Axes.DateTimeAxis.ToDouble(siteToday ?? DateTime.Today);
            // If siteToday is absent, the line uses the computer's local date, which can differ by
            // a day from the site's date.
            var todayLine = new OxyPlot.Annotations.LineAnnotation
            {
                Type = OxyPlot.Annotations.LineAnnotationType.Vertical,
                X = todayX,
                Color = OxyPlot.OxyColor.FromAColor(180, OxyPlot.OxyColors.White),
                StrokeThickness = 1,
                LineStyle = OxyPlot.LineStyle.Dot
            };
            model.Annotations.Add(todayLine);

            return model;
        }
        /// <summary>
        /// This public entry point shows the text through the same header fade as internal status
        /// messages.
        /// </summary>
        public void ShowSaveToast(string text)
        {
            SetHeaderStatus(text);
        }

        /// <summary>
        /// The label lives on the hosting MainWindow. When the panel is not hosted there, or the
        /// header text element is missing, the call does nothing.
        /// </summary>
        private void SetHeaderStatus(string text)
        {
            var mainWindow = Window.GetWindow(this) as MainWindow;
            if (mainWindow?.TxtHeaderSaveStatus == null) return;

            // Empty text hides the badge at once and skips the animation. OnFieldChanged uses this
            // to clear a stale "saved" message.
            if (string.IsNullOrEmpty(text))
            {
                mainWindow.SaveStatusBorder.Opacity = 0;
                mainWindow.TxtHeaderSaveStatus.Text = "";
                return;
            }

            mainWindow.TxtHeaderSaveStatus.Text = text;
            // fadeIn reaches full opacity at 0.2 s and fadeOut starts at 3.2 s. The text therefore
            // stays fully visible for 3 s and is gone at 4.0 s.
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
            var hold = new DoubleAnimation(1, 1, TimeSpan.FromSeconds(3));
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(800))
            {
                BeginTime = TimeSpan.FromSeconds(3.2)
            };
            var sb = new Storyboard();
            Storyboard.SetTarget(fadeIn, mainWindow.SaveStatusBorder);
            Storyboard.SetTargetProperty(fadeIn, new PropertyPath("Opacity"));
            Storyboard.SetTarget(fadeOut, mainWindow.SaveStatusBorder);
            Storyboard.SetTargetProperty(fadeOut, new PropertyPath("Opacity"));
            sb.Children.Add(fadeIn);
            sb.Children.Add(fadeOut);
            // Each call starts a new storyboard. fadeIn has an explicit start value of 0, so a new
            // message restarts from transparent even mid-fade.
            sb.Begin();
        }
        /// <summary>
        /// Edits made while _suppressChanges is set, such as programmatic form filling, are not
        /// counted as changes.
        /// </summary>
        private void OnFieldChanged(object sender, RoutedEventArgs e)
        {
            if (_suppressChanges) return;
            _hasUnsavedChanges = true;
            SetHeaderStatus("");
        }
        /// <summary>
        /// Returns true when the caller may continue. Yes saves and No drops the flag; any other
        /// choice returns false and leaves the flag set.
        /// </summary>
        public bool PromptSaveIfNeeded()
        {
            if (!_hasUnsavedChanges) return true;
            var r = DarkMessageBox.ShowSaveDiscardCancel("You have unsaved changes. Save before leaving?", "Unsaved Changes");
            // The save uses the status selected in the main window. It falls back to Active when
            // the panel is not hosted in MainWindow.
            if (r == MessageBoxResult.Yes) { var nmw = Window.GetWindow(this) as MainWindow; SaveProject(nmw?.GetSelectedProjectStatus() ?? ProjectStatus.Active); return true; }
            if (r == MessageBoxResult.No) { _hasUnsavedChanges = false; return true; }
            return false;
        }

        /// <summary>
        /// All defaults are written through one context and committed by the single SaveChanges
        /// below. Night mode is always stored as "True".
        /// </summary>
        private void BtnSetDefaults_Click(object sender, RoutedEventArgs e)
        {
            using var db = new LogbookDbContext();
            SaveSettingValue(db, KeyDefMinAlt, TxtMinAltitude?.Text ?? "30");
            SaveSettingValue(db, KeyDefNightMode, "True");
            // The twilight choice is stored as the combo index, and LoadDefaults parses it back
            // with int.TryParse.
            SaveSettingValue(db, KeyDefTwilight, (CmbTwilightType?.SelectedIndex ?? 0).ToString());
            // bool.ToString gives "True" or "False", which matches the v == "True" test in
            // LoadDefaults.
            SaveSettingValue(db, KeyDefMoonAvoid, (ChkMoonAvoidance?.IsChecked == true).ToString());
            SaveSettingValue(db, KeyDefMoonSep, TxtMoonSeparation.Text);
            SaveSettingValue(db, KeyDefMoonAvoidWidth, TxtMoonAvoidWidth.Text);
            SaveSettingValue(db, KeyDefMoonRelaxScale, TxtMoonRelaxScale.Text);
            SaveSettingValue(db, KeyDefMinMoonAlt, TxtMinMoonAlt.Text);
            SaveSettingValue(db, KeyDefMaxMoonAlt, TxtMaxMoonAlt.Text);
            db.SaveChanges();
            SetHeaderStatus("Defaults saved");
        }

        /// <summary>
        /// Starts a new project: the form is emptied and the edited project's id cleared, so the
        /// next save makes a new row. Missing default keys leave the current control value
        /// unchanged, so the XAML defaults remain in place.
        /// </summary>
        public void LoadDefaults()
        {
            // The reset runs first so the stored defaults below overwrite what it puts in the
            // controls.
            ResetForNewProject();
            using var db = new LogbookDbContext();
            var v = LoadSettingValue(db, KeyDefMinAlt);
            if (v != null && TxtMinAltitude != null) TxtMinAltitude.Text = v;
            v = LoadSettingValue(db, KeyDefTwilight);
            // A stored value that does not parse as an integer leaves the current twilight
            // selection unchanged.
            if (v != null && CmbTwilightType != null && int.TryParse(v, out int ti)) CmbTwilightType.SelectedIndex = ti;
            v = LoadSettingValue(db, KeyDefMoonAvoid);
            if (v != null && ChkMoonAvoidance != null) ChkMoonAvoidance.IsChecked = v == "True";
            // The moon settings panel follows the checkbox, even when no moon-avoidance default is
            // stored.
            if (PnlMoonAvoidance != null) PnlMoonAvoidance.Visibility =
                ChkMoonAvoidance?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            v = LoadSettingValue(db, KeyDefMoonSep);
            if (v != null && TxtMoonSeparation != null) TxtMoonSeparation.Text = v;
            v = LoadSettingValue(db, KeyDefMoonAvoidWidth);
            if (v != null && TxtMoonAvoidWidth != null) TxtMoonAvoidWidth.Text = v;
            v = LoadSettingValue(db, KeyDefMoonRelaxScale);
            if (v != null && TxtMoonRelaxScale != null) TxtMoonRelaxScale.Text = v;
            v = LoadSettingValue(db, KeyDefMinMoonAlt);
            if (v != null && TxtMinMoonAlt != null) TxtMinMoonAlt.Text = v;
            v = LoadSettingValue(db, KeyDefMaxMoonAlt);
            if (v != null && TxtMaxMoonAlt != null) TxtMaxMoonAlt.Text = v;
            // Only now, with the defaults written, does an edit count as a change.
            _suppressChanges = false;
            _hasUnsavedChanges = false;
        }
    }

    public partial class NewProjectPanel
    {
        /// <summary>
        /// Selecting either weather tab fetches the forecast again. Any other tab selection does
        /// nothing.
        /// </summary>
        private void ChartTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = ChartTabControl.SelectedItem;
            if (selected == TabWeather || selected == TabWeatherSmall)
                TriggerWeatherIfVisible();
        }

        /// <summary>
        /// Nothing happens unless a weather tab is showing. Without an imported site, a prompt is
        /// shown instead of starting a request.
        /// </summary>
        private void TriggerWeatherIfVisible()
        {
            var selected = ChartTabControl?.SelectedItem;
            if (selected != TabWeather && selected != TabWeatherSmall)
                return;
            if (!_importedObservingSiteId.HasValue)
            {
                WeatherPlaceholder.Text = "Select an observing site to view 72-hour weather forecast";
                WeatherPlaceholder.Visibility = Visibility.Visible;
                WeatherView.Visibility = Visibility.Collapsed;
                return;
            }
            LoadWeatherForecastAsync();
        }

        /// <summary>
        /// This is async void, so failures are caught inside. Cancelling the previous source first
        /// means a slower earlier request cannot overwrite a newer result.
        /// </summary>
        private async void LoadWeatherForecastAsync()
        {
            _weatherCts?.Cancel();
            _weatherCts = new CancellationTokenSource();
            var token = _weatherCts.Token;

            // This check comes after the token swap, so clearing the site still cancels a request
            // that is in flight.
            if (!_importedObservingSiteId.HasValue) return;

            string tzId = "";
            double lat, lon;
            using (var db = new LogbookDbContext())
            {
                // The site is read in a context that is disposed before the network await, so no
                // database context stays open while waiting.
                var site = db.ObservingSites.FirstOrDefault(s => s.Id == _importedObservingSiteId.Value);
                if (site == null)
                {
                    WeatherPlaceholder.Text = "Observing site not found";
                    WeatherPlaceholder.Visibility = Visibility.Visible;
                    WeatherView.Visibility = Visibility.Collapsed;
                    return;
                }
                lat = site.LatitudeDeg;
                lon = site.LongitudeDeg;
                // A null time zone becomes "", and the offset lookup below then falls back to UTC.
                tzId = site.TimeZoneId ?? "";
            }

            WeatherPlaceholder.Text = "Loading weather forecast...";
            WeatherPlaceholder.Visibility = Visibility.Visible;
            WeatherView.Visibility = Visibility.Collapsed;

            try
            {
                // Coordinates use invariant formatting with two decimals so the query always uses
                // '.' as the decimal point. For example, a longitude of -3.7038 becomes "-3.70".
                var url = $"http://www.7timer.info/bin/astro.php?lon={lon.ToString("F2", Numbers.Inv)}&lat={lat.ToString("F2", Numbers.Inv)}&output=json";
                string json = await _weatherHttpClient.GetStringAsync(url, token);
                // This check runs after the await so a request replaced while downloading leaves
                // the view alone.
                if (token.IsCancellationRequested) return;

                // WebView2 starts on first use. The dark background is set after startup to avoid
                // a white flash before content loads.
                if (!WeatherView.IsLoaded || WeatherView.CoreWebView2 == null)
                {
                    await WeatherView.EnsureCoreWebView2Async();
                    WeatherView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 26, 26, 26);
                }

                if (token.IsCancellationRequested) return;

                // These defaults apply when the site has no time zone. The empty catch below also
                // keeps them when the id is unknown on this system.
                double utcOffset = 0;
                string tzName = "UTC";
                if (!string.IsNullOrEmpty(tzId))
                {
                    try
                    {
                        var tzInfo = TimeZoneInfo.FindSystemTimeZoneById(tzId);
                        // The offset is taken for the current instant, so one offset applies to
                        // the whole forecast even if daylight saving changes during it.
                        utcOffset = tzInfo.GetUtcOffset(DateTime.UtcNow).TotalHours;
                        tzName = tzInfo.IsDaylightSavingTime(DateTime.UtcNow) ? tzInfo.DaylightName : tzInfo.StandardName;
                        // Names longer than 6 characters with several words are reduced to
                        // initials, so "Central European Standard Time" becomes "CEST".
                        // Single-word names stay as they are.
                        if (tzName.Length > 6) { var parts = tzName.Split(' ', StringSplitOptions.RemoveEmptyEntries); if (parts.Length > 1) tzName = string.Concat(parts.Select(w => w[0])); }
                    }
                    catch { }
                }

                WeatherPlaceholder.Visibility = Visibility.Collapsed;
                WeatherView.Visibility = Visibility.Visible;
                // The raw JSON, the coordinates and the offset go to BuildWeatherHtml, and its
                // result is shown as a page string, not fetched from a URL.
                WeatherView.NavigateToString(BuildWeatherHtml(json, lat, lon, utcOffset, tzName));
            }
            catch (TaskCanceledException) { }
            catch (Exception ex)
            {
                // Errors from a request that has already been replaced are dropped. Otherwise the
                // placeholder returns with the exception message appended.
                if (!token.IsCancellationRequested)
                {
                    WeatherPlaceholder.Text = "Weather forecast unavailable — " + ex.Message;
                    WeatherPlaceholder.Visibility = Visibility.Visible;
                    WeatherView.Visibility = Visibility.Collapsed;
                }
            }
        }
    }
}
