/*
 * Draws the yearly visibility chart for the target on this panel. It reads RA/Dec, loads the
 * selected observing site and builds observing constraints from the twilight, altitude,
 * time-on-target and moon controls. It then computes a year of visibility on a background thread
 * and, when an existing project is being edited, 366 days of scheduler allocations from the same
 * site-local today. The results go into shared fields (_yearlyChartData, _v4Allocations,
 * _currentMinAlt, _chartSiteTz), which are all set before ApplyChartTimeScale is called. When
 * coordinates, site or timezone are missing, a placeholder message is shown instead.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Series;

namespace JALVOTRO.AstroPM.Views
{
    public partial class NewProjectPanel : UserControl
    {
        #region Chart: Visibility

        private async void DrawVisibilityChart()
        {
            var ra = ParseRA();
            var dec = ParseDec();
            // RA and Dec both zero counts as no coordinates entered, so a target at exactly 0h, 0°
            // also shows the placeholder.
            if (ra == 0 && dec == 0)
            {
                ShowChartPlaceholder();
                return;
            }

            if (!_importedObservingSiteId.HasValue)
            {
                ShowChartPlaceholder("Set observatory to view visibility chart");
                return;
            }

            TxtChartStatus.Text = "Calculating...";

            ObservingSite? chartSite;
            using (var cdb = new LogbookDbContext())
            {
                // The context is disposed right after the lookup, and only the site's plain
                // properties are read afterwards.
                chartSite = cdb.ObservingSites.Find(_importedObservingSiteId);
            }
            if (chartSite == null || string.IsNullOrEmpty(chartSite.TimeZoneId))
            {
                ShowChartPlaceholder("Observatory missing location or timezone");
                return;
            }

            // An unknown timezone id on this machine falls back to the local zone instead of
            // aborting the chart.
            try { _chartSiteTz = TimeZoneInfo.FindSystemTimeZoneById(chartSite.TimeZoneId); }
            catch { _chartSiteTz = TimeZoneInfo.Local; }

            // Use observatory TZ for "today" — consistent with site calendar and monthly plan.
            var siteToday = TimeZoneInfo.ConvertTime(DateTime.UtcNow, _chartSiteTz);
            // The year of visibility starts on the site's today, the same day as the allocations
            // below.
            var startDate = siteToday.Date;
            var lat = chartSite.LatitudeDeg;
            var lon = chartSite.LongitudeDeg;
            var tzId = chartSite.TimeZoneId;
            var siteName = chartSite.Name;

            var constraints = new ObservingConstraints();
            int twilightIndex = CmbTwilightType?.SelectedIndex ?? 0;
            // Index 1 gives nautical (-12°), 2 gives civil (-6°), and 0 or any other index gives
            // astronomical (-18°) twilight.
            constraints.SunAltitudeThreshold = twilightIndex switch
            {
                1 => -12.0,
                2 => -6.0,
                _ => -18.0
            };

            // Unparsable or non-positive entries leave the defaults from ObservingConstraints.
            if (Numbers.TryParseUser(TxtMinAltitude?.Text, out var minAlt) && minAlt > 0)
                constraints.MinTargetAltitude = minAlt;
            if (Numbers.TryParseUser(TxtMinTimeOnTarget?.Text, out var minTime) && minTime > 0)
                constraints.MinTimeOnTargetHrs = minTime;

            if (ChkMoonAvoidance?.IsChecked ?? false)
            {
                var filterProfiles = CollectFilterMoonProfiles();
                if (filterProfiles.Count > 0)
                {
                    // The strictest filter's moon profile is applied (CollectFilterMoonProfiles
                    // returns it first), as in the nightly graph.
                    var profile = filterProfiles[0].Item2;
                    constraints.MoonAvoidanceEnabled = true;
                    constraints.MinMoonSeparationDeg = profile.MinMoonSeparationDeg;
                    constraints.MoonAvoidanceWidthDays = profile.MoonAvoidanceWidthDays;
                    constraints.MoonRelaxScale = profile.MoonRelaxScale;
                    constraints.MinMoonAltitude = profile.MinMoonAltitude;
                    constraints.MaxMoonAltitude = profile.MaxMoonAltitude;
                    constraints.MaxMoonIlluminationPct = profile.MaxMoonIlluminationPct;
                }
                else
                {
                    // With no filter profiles, the manual moon fields are used, and the maximum
                    // illumination keeps its default.
                    constraints.MoonAvoidanceEnabled = true;
                    if (Numbers.TryParseUser(TxtMoonSeparation?.Text, out var moonSep))
                        constraints.MinMoonSeparationDeg = moonSep;
                    if (Numbers.TryParseUser(TxtMoonAvoidWidth?.Text, out var avoidWidth) && avoidWidth > 0)
                        constraints.MoonAvoidanceWidthDays = avoidWidth;
                    // A negative scale is ignored and larger values are capped, so an entry of 25
                    // becomes 10.
                    if (Numbers.TryParseUser(TxtMoonRelaxScale?.Text, out var relaxScale) && relaxScale >= 0)
                        constraints.MoonRelaxScale = Math.Min(relaxScale, 10.0);
                    if (Numbers.TryParseUser(TxtMinMoonAlt?.Text, out var minMoonAlt))
                        constraints.MinMoonAltitude = minMoonAlt;
                    if (Numbers.TryParseUser(TxtMaxMoonAlt?.Text, out var maxMoonAlt))
                        constraints.MaxMoonAltitude = maxMoonAlt;
                }
            }

            // Only locals captured earlier are used inside the task, so the background work never
            // reads the WPF controls, which belong to the UI thread.
            _yearlyChartData = await Task.Run(() =>
                AstroCalculator.CalculateYearlyVisibility(startDate, ra, dec, lat, lon, tzId, constraints));

            if (_editingProjectId.HasValue)
            {
                int pid = _editingProjectId.Value;
                var todayDate = siteToday.Date;
                _v4Allocations = await Task.Run(() => ChartScheduler.ComputeForProject(pid, todayDate, 366));
            }
            else
            {
                // New projects have no allocations, so any result from an earlier project is
                // cleared.
                _v4Allocations = null;
            }

            _currentMinAlt = constraints.MinTargetAltitude;
            // F0 rounds the threshold, so 30.4 shows as "Target Hrs >30°".
            if (TxtTargetAbove30Label != null)
                TxtTargetAbove30Label.Text = $"Target Hrs >{_currentMinAlt:F0}°";

            ApplyChartTimeScale();
            ChartPlaceholder.Visibility = Visibility.Collapsed;
            // Status shows the site name and its coordinates to two decimals, replacing
            // "Calculating...".
            TxtChartStatus.Text = $"{siteName} | {lat:F2}°, {lon:F2}°";
        }

        #endregion
    }
}
