/*
 * Writes refreshed exposure counts back to the database, draws the nightly visibility graph with
 * its hover tooltip, and rebuilds the longer-range visibility chart with per-night recommended
 * hours. ApplyChartTimeScale fills _recAllocations. UpdateNightlyGraph looks up the selected
 * night's hours there, resolves the imported site, its time zone and the sunset-to-sunrise window,
 * and stores them in _nightly* fields. Drawing is deferred to the dispatcher.
 * NightlyGraphCanvas_MouseMove reads those fields and the filter pills so that each hover needs no
 * database access, which means the graph must be drawn before hovering gives results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using JALVOTRO.AstroPM.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace JALVOTRO.AstroPM.Views;

public partial class NewProjectPanel
{
    /// <summary>
    /// Write the acquired/accepted counts of the given rows back into the project's
    /// matching ExposureSet rows (same panel, filter name and exposure length).
    /// </summary>
    private static void SaveRefreshedCountsToDb(int? projectId, List<ExposureRowViewModel> rows)
    {
        // Without a project id nothing is saved and the rows are ignored.
        if (projectId == null) return;
        try
        {
            // The sets are loaded through this context, so it tracks them and the single
            // SaveChanges at the end writes every count changed in the loop. Any exception from
            // loading or saving is caught below, and the method returns without reporting it.
            using var vmCtx = new LogbookDbContext();
            // The Include loads MosaicPanel so its PanelIndex is available for matching, and the
            // project filter runs through that panel.
            var existingSets = vmCtx.ExposureSets
                .Include(es => es.MosaicPanel)
                .Where(es => es.MosaicPanel!.ProjectId == projectId.Value)
                .ToList();
            // Distinct filter ids are collected so that every filter name comes from one query
            // rather than one query per set.
            var filterIds = existingSets
                .Where(es => es.FilterId != null)
                .Select(es => es.FilterId!.Value)
                .Distinct()
                .ToList();
            var filterNames = vmCtx.Filters
                .Where(f => filterIds.Contains(f.Id))
                .ToDictionary(f => f.Id, f => f.Name);

            foreach (var es in existingSets)
            {
                // A set with no filter, or one whose id is not among the Filters rows, gets the
                // name "?". It then matches only rows whose FilterName is also "?".
                string filterName = es.FilterId != null && filterNames.TryGetValue(es.FilterId.Value, out var n)
                    ? n : "?";
                // A set without a loaded panel is matched as panel index 0.
                int panelIndex = es.MosaicPanel?.PanelIndex ?? 0;
                // The first row with the same panel, filter name and exposure length is used, and
                // any later duplicate row is ignored. For example, a set (panel 1, "Ha", 300 s)
                // takes its counts from row (1, "Ha", 300).
                var match = rows.FirstOrDefault(r =>
                    r.PanelIndex == panelIndex
                    && r.FilterName == filterName
                    && r.ExposureSec == es.ExposureLengthSec);
                // Sets with no matching row keep the counts already stored.
                if (match != null)
                {
                    es.AcquiredCount = match.Acquired;
                    es.AcceptedCount = match.Accepted;
                }
            }
            vmCtx.SaveChanges();
        }
        catch { }
    }

    // ════════════════════════════════════════════════════════════
    //  VISIBILITY CHART
    // ════════════════════════════════════════════════════════════

    private void NightlyGraphCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Redraws whenever the canvas dimensions change, because the graph is laid out against the
        // canvas size.
        UpdateNightlyGraph();
    }

    /// <summary>Redraw the nightly visibility graph for the selected night.</summary>
    private void UpdateNightlyGraph()
    {
        // Guards calls that arrive before the XAML elements exist.
        if (NightlyGraphCanvas == null) return;

        double raHours = ParseRA();
        double decDeg = ParseDec();

        // RA and Dec both exactly 0 count as no target. The graph is cleared, the placeholder gets
        // no message, and the site is marked invalid.
        if (raHours == 0 && decDeg == 0)
        {
            NightlyGraphCanvas.Children.Clear();
            ShowNightlyPlaceholder(null);
            _nightlySiteValid = false;
            UpdateSiteTimeLabel();
            return;
        }

        // Resolve observatory from imported site only — no "current observatory" fallback.
        ObservingSite? site = null;
        // Only the imported site id is looked up. A failed lookup leaves site null, which leads to
        // the placeholder branch below.
        if (_importedObservingSiteId.HasValue)
        {
            try
            {
                using var ctx = new LogbookDbContext();
                site = ctx.ObservingSites.Find(_importedObservingSiteId.Value);
            }
            catch { }
        }

        if (site == null)
        {
            NightlyGraphCanvas.Children.Clear();
            NightlyYAxisCanvas?.Children.Clear();
            NightlyXAxisCanvas?.Children.Clear();
            ShowNightlyPlaceholder("Set observatory to view visibility chart");
            _nightlySiteValid = false;
            UpdateSiteTimeLabel();
            return;
        }

        // A site whose TimeZoneId is null or empty stops here with a placeholder.
        if (string.IsNullOrEmpty(site.TimeZoneId))
        {
            NightlyGraphCanvas.Children.Clear();
            NightlyYAxisCanvas?.Children.Clear();
            NightlyXAxisCanvas?.Children.Clear();
            ShowNightlyPlaceholder("Observatory missing location or timezone");
            _nightlySiteValid = false;
            UpdateSiteTimeLabel();
            return;
        }

        // The placeholder is hidden once a usable site is known.
        if (NightlyChartPlaceholder != null)
            NightlyChartPlaceholder.Visibility = Visibility.Collapsed;

        DateTime? nightDate = null;
        double? recHours = null;
        // The night date is carried in the selected dropdown item's Tag. Its recommended hours
        // come from _recAllocations, which ApplyChartTimeScale fills keyed by date.
        if (CmbNightlyDay?.SelectedItem is ComboBoxItem item
            && item.Tag is DateTime d)
        {
            nightDate = d;
            if (_recAllocations != null && _recAllocations.TryGetValue(d.Date, out var rh))
                recHours = rh;
        }
        // Hover tooltips are shown only when this night has recommended hours above zero; see
        // MouseMove.
        _nightlyHasGreen = recHours.HasValue && recHours.Value > 0;
        double minAlt = _currentMinAlt;

        int twilightIdx = CmbTwilightType?.SelectedIndex ?? 0;
        // Index 1 gives a nautical threshold of -12° and index 2 a civil threshold of -6°. Any
        // other index, including 0 or -1 when nothing is selected, gives the astronomical -18°.
        double sunAltThreshold = twilightIdx switch { 1 => -12, 2 => -6, _ => -18 };
        _nightlySunAltThreshold = sunAltThreshold;

        try
        {
            // FindSystemTimeZoneById throws for an unknown id, and the catch then falls back to
            // the machine's local zone.
            _nightlySiteTz = !string.IsNullOrWhiteSpace(site?.TimeZoneId)
                ? TimeZoneInfo.FindSystemTimeZoneById(site.TimeZoneId)
                : TimeZoneInfo.Local;
        }
        catch
        {
            _nightlySiteTz = TimeZoneInfo.Local;
        }
        // The site is flagged valid before the label refresh so the label reflects the new zone.
        _nightlySiteValid = true;
        UpdateSiteTimeLabel();

        // Start at noon IN THE SITE TZ (not local). If not yet past noon at the site,
        // we're still in the "previous 12h" of a night whose midnight just passed.
        DateTime windowStartSite;
        // With a night selected, the window starts at noon of that date in site wall-clock time.
        if (nightDate.HasValue)
        {
            var nightLocal = nightDate.Value.Date;
            windowStartSite = nightLocal.AddHours(12);
        }
        else
        {
            // With no selection, the current site time decides the night. At 03:00 site time on
            // the 5th, for example, the hour is below 12, so the window starts at noon on the 4th.
            var siteStart = TimeZoneInfo.ConvertTime(DateTime.UtcNow, _nightlySiteTz);
            var siteTodayDate = siteStart.Date;
            windowStartSite = siteTodayDate.AddHours(12);
            if (siteStart.Hour < 12) windowStartSite = windowStartSite.AddDays(-1);
        }

        double siteLat = site?.LatitudeDeg ?? 0;
        double siteLon = site?.LongitudeDeg ?? 0;

        // Find the span during which the Sun is below the horizon within the 24 h window.
        const double slackHours = 1.0;
        // A night with no sunset crossing leaves both values null; sunrise is only looked for
        // after a sunset has been found.
        DateTime? sunsetSite = null, sunriseSite = null;
        {
            // The Sun's altitude at noon is the baseline for detecting the first crossing below
            // the horizon.
            double prevSun = AstroCalculator.SunAltitudeAtTime(
                AstroCalculator.SiteTimeToUtc(windowStartSite, _nightlySiteTz), siteLat, siteLon);
            // Scans the 24 h from noon in 10-minute steps. The first step where the Sun goes below
            // 0° sets sunsetSite, and the next step where it comes back above sets sunriseSite.
            // With 10-minute steps, each crossing is placed up to 10 minutes late.
            for (int m = 10; m <= 24 * 60; m += 10)
            {
                DateTime tSite = windowStartSite.AddMinutes(m);
                // The window's times are site wall-clock times, so they are read in the site's zone.
                double sunAlt = AstroCalculator.SunAltitudeAtTime(
                    AstroCalculator.SiteTimeToUtc(tSite, _nightlySiteTz), siteLat, siteLon);
                // A sunset is recognised only as a step from at or above 0° to below 0°. If the
                // Sun is already below the horizon at noon, no sunset is found in that window.
                if (sunsetSite == null && prevSun >= 0 && sunAlt < 0) sunsetSite = tSite;
                else if (sunsetSite != null && sunriseSite == null && prevSun < 0 && sunAlt >= 0)
                {
                    sunriseSite = tSite;
                    // Scanning stops at the first sunrise, so later crossings in the 24 hours are
                    // ignored.
                    break;
                }
                prevSun = sunAlt;
            }
        }
        // The noon start is kept here because windowStartSite is overwritten on the next line.
        DateTime windowNoonSite = windowStartSite;
        // Without a sunset the window starts at noon, and without a sunrise it ends at the
        // following noon.
        windowStartSite = sunsetSite ?? windowStartSite;
        DateTime windowEndSiteRaw = sunriseSite ?? windowNoonSite.AddHours(24);
        // The graph is padded by one hour on each side. For example, sunset 20:10 and sunrise
        // 05:40 give a graph from 19:10 to 06:40, which is 11.5 hours.
        _nightlyGraphStart = windowStartSite.AddHours(-slackHours);
        DateTime nightlyGraphEnd = windowEndSiteRaw.AddHours(slackHours);
        _nightlyTotalHours = (nightlyGraphEnd - _nightlyGraphStart).TotalHours;
        // Spans shorter than 2 hours are replaced by 12 hours, and mouse hover maps that length
        // across the canvas width.
        if (_nightlyTotalHours < 2) _nightlyTotalHours = 12;

        // The site and target are cached in fields for MouseMove, which has no other way to reach
        // them.
        _nightlyLatDeg = siteLat;
        _nightlyLonDeg = siteLon;
        _nightlyRaHours = raHours;
        _nightlyDecDeg = decDeg;
        var moonProfiles = CollectFilterMoonProfiles();
        // The strictest filter's moon profile (listed first) takes precedence. The text boxes
        // are only used when avoidance is on but no profile exists.
        if (ChkMoonAvoidance?.IsChecked == true && moonProfiles.Count > 0)
            _nightlyMoonConstraints = moonProfiles[0].Constraints;
        else if (ChkMoonAvoidance?.IsChecked == true)
        {
            // Text fields that fail to parse keep the values the new ObservingConstraints object
            // starts with.
            _nightlyMoonConstraints = new ObservingConstraints { MoonAvoidanceEnabled = true };
            if (Numbers.TryParseUser(TxtMoonSeparation?.Text, out var sm)) _nightlyMoonConstraints.MinMoonSeparationDeg = sm;
            // The width is applied only when it is positive. The relax scale must be non-negative
            // and is capped at 10, so an entry of 25 becomes 10.
            if (Numbers.TryParseUser(TxtMoonAvoidWidth?.Text, out var ww) && ww > 0) _nightlyMoonConstraints.MoonAvoidanceWidthDays = ww;
            if (Numbers.TryParseUser(TxtMoonRelaxScale?.Text, out var rs) && rs >= 0)
                _nightlyMoonConstraints.MoonRelaxScale = Math.Min(rs, 10.0);
            if (Numbers.TryParseUser(TxtMinMoonAlt?.Text, out var mn)) _nightlyMoonConstraints.MinMoonAltitude = mn;
            if (Numbers.TryParseUser(TxtMaxMoonAlt?.Text, out var mx)) _nightlyMoonConstraints.MaxMoonAltitude = mx;
        }
        else
            _nightlyMoonConstraints = null;

        // Drawing is queued at Loaded priority, so it runs after pending work of higher priority
        // such as layout. The lambda captures the window bounds and recHours computed above.
        NightlyGraphCanvas.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            () =>
            {
                // The pills are rebuilt before drawing, and MouseMove reads the same
                // _nightlyFilterPills list.
                _nightlyFilterPills = BuildNightlyPillInfo();
                DrawNightlyGraph(windowStartSite, windowEndSiteRaw, recHours);
                DrawNightlyYAxis();
                DrawNightlyXAxis(windowStartSite, windowEndSiteRaw);
            });
    }

    private void NightlyGraphCanvas_MouseMove(object? sender, System.Windows.Input.MouseEventArgs e)
    {
        // Nothing happens until a graph span has been computed.
        if (NightlyGraphCanvas == null || _nightlyTotalHours <= 0) return;
        // Tooltips appear only for nights with recommended hours; otherwise any existing tooltip
        // is removed.
        if (!_nightlyHasGreen)
        {
            if (_nightlyHoverBorder != null)
            {
                NightlyGraphCanvas.Children.Remove(_nightlyHoverBorder);
                _nightlyHoverBorder = null;
            }
            return;
        }

        double cw = NightlyGraphCanvas.ActualWidth;
        double ch = NightlyGraphCanvas.ActualHeight;
        // Canvases narrower or shorter than 10 px are skipped.
        if (cw < 10 || ch < 10) return;

        var mpos = e.GetPosition(NightlyGraphCanvas);
        // The cursor's horizontal fraction maps onto the graph span. With an 11.5-hour span, a
        // cursor at 40% gives graph start plus 4.6 hours.
        double fraction = System.Math.Clamp(mpos.X / cw, 0, 1);
        var hoverDt = _nightlyGraphStart.AddHours(fraction * _nightlyTotalHours);

        // Interpret hover time in site TZ, convert to UTC for Meeus
        var hoverUtc = AstroCalculator.SiteTimeToUtc(hoverDt, _nightlySiteTz);
        // All values below are taken at the same UTC instant derived from the hover position.
        var moonAlt = AstroCalculator.MoonAltitudeAtMidnight(hoverUtc, _nightlyLatDeg, _nightlyLonDeg);
        var targetAlt = AstroCalculator.TargetAltitudeAtTime(hoverUtc, _nightlyRaHours, _nightlyDecDeg,
                                                              _nightlyLatDeg, _nightlyLonDeg);
        var currentSunAlt = AstroCalculator.SunAltitudeAtTime(hoverUtc, _nightlyLatDeg, _nightlyLonDeg);

        var moonSep = AstroCalculator.MoonTargetSeparation(hoverUtc, _nightlyRaHours,
                                                            _nightlyDecDeg, _nightlyLonDeg);
        double reqSep = 0;
        string? dominantProfile = null;   // profile name with the largest configured MinMoonSeparationDeg
        // Avoidance details are computed only while the Sun is below the twilight threshold and
        // the target is at or above the minimum altitude.
        if (_nightlyFilterPills != null && currentSunAlt < _nightlySunAltThreshold && targetAlt >= _currentMinAlt)
        {
            double worstProfileSep = -1;
            foreach (var filterPill in _nightlyFilterPills)
            {
                // A filter passes if it does not avoid the Moon, has no constraints, the Moon is
                // down or at or below its maximum altitude, or the separation meets the required
                // value. The pill row below applies the same test.
                bool passes = !filterPill.Avoid
                              || filterPill.Constraints == null
                              || moonAlt <= 0
                              || moonAlt <= filterPill.Constraints.MaxMoonAltitude
                              || (filterPill.Constraints.MinMoonSeparationDeg > 0
                                  && moonSep >= AstroCalculator.RequiredMoonSeparation(hoverUtc, moonAlt,
                                        filterPill.Constraints));
                if (!passes) continue;
                // reqSep ends up as the largest required separation among the passing filters. It
                // is 0 while the Moon is at or below the horizon.
                double reqForFilter = moonAlt > 0 && filterPill.Avoid && filterPill.Constraints != null
                                      && filterPill.Constraints.MinMoonSeparationDeg > 0
                    ? AstroCalculator.RequiredMoonSeparation(hoverUtc, moonAlt, filterPill.Constraints) : 0;
                if (reqForFilter > reqSep) reqSep = reqForFilter;
                double profileSep = filterPill.Constraints?.MinMoonSeparationDeg ?? 0;
                // Among passing filters, the one with the largest configured MinMoonSeparationDeg
                // names the profile. Because the comparison is strict, a tie keeps the earlier
                // pill.
                if (moonAlt > 0 && profileSep > worstProfileSep)
                {
                    worstProfileSep = profileSep;
                    dominantProfile = filterPill.Item5;
                }
            }
        }

        // Build or reuse hover tooltip
        if (_nightlyHoverBorder == null || !NightlyGraphCanvas.Children.Contains(_nightlyHoverBorder))
        {
            // The border is created once and reused across moves. It is recreated if the canvas
            // children were cleared by a redraw. Because IsHitTestVisible is false, it takes no
            // mouse input from the canvas beneath.
            _nightlyHoverBorder = new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(232, 32, 32, 32)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(63, 63, 70)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 6, 8, 6),
                IsHitTestVisible = false,
            };
            NightlyGraphCanvas.Children.Add(_nightlyHoverBorder);
        }

        // The tooltip content is rebuilt on every move.
        var panel = new StackPanel();
        var dimBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(136, 136, 136));
        var valBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(224, 224, 224));

        // Header: site time
        var tHdr = new System.Windows.Controls.TextBlock
        {
            Text = hoverDt.ToString("HH:mm"),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(224, 224, 224)),
            Margin = new Thickness(0, 0, 0, 4),
        };
        panel.Children.Add(tHdr);

        // Data lines
        void AddLine(string lbl, string val, System.Windows.Media.Color valColor)
        {
            // Each line is a dim label run followed by a value run in its own colour.
            var tb = new System.Windows.Controls.TextBlock { FontSize = 10, Margin = new Thickness(0, 1, 0, 1) };
            tb.Inlines.Add(new System.Windows.Documents.Run($"{lbl}: ")
                { Foreground = dimBrush });
            tb.Inlines.Add(new System.Windows.Documents.Run(val)
                { Foreground = new System.Windows.Media.SolidColorBrush(valColor) });
            panel.Children.Add(tb);
        }

        AddLine("Target Alt", $"{targetAlt:F1}°", System.Windows.Media.Color.FromRgb(220, 220, 220));
        AddLine("Moon Alt", $"{moonAlt:F1}°", System.Windows.Media.Color.FromRgb(204, 51, 51));
        AddLine("Sun Alt", $"{currentSunAlt:F1}°", System.Windows.Media.Color.FromRgb(139, 117, 53));
        AddLine("Separation", $"{moonSep:F1}°", System.Windows.Media.Color.FromRgb(170, 170, 85));

        // The avoidance and profile rows appear only when the loop above produced them.
        if (reqSep > 0)
        {
            AddLine("Avoidance Sep", $"{reqSep:F1}°",
                    System.Windows.Media.Color.FromRgb(0, 122, 204));
        }
        if (dominantProfile != null)
        {
            AddLine("Moon Profile", "=> " + dominantProfile,
                    System.Windows.Media.Color.FromRgb(102, 153, 204));
        }

        // Filter pills row
        bool belowSun = currentSunAlt < _nightlySunAltThreshold;
        bool aboveAlt = targetAlt >= _currentMinAlt;
        // The pill row uses the same Sun and altitude conditions as the avoidance loop.
        if (_nightlyFilterPills != null && _nightlyFilterPills.Count > 0 && belowSun && aboveAlt)
        {
            var available = _nightlyFilterPills
                .Where(filterPill => !filterPill.Avoid
                           || filterPill.Constraints == null
                           || moonAlt <= 0
                           || moonAlt <= filterPill.Constraints.MaxMoonAltitude
                           || (filterPill.Constraints.MinMoonSeparationDeg > 0
                               && moonSep >= AstroCalculator.RequiredMoonSeparation(hoverUtc, moonAlt,
                                     filterPill.Constraints)))
                .ToList();

            if (available.Count > 0)
            {
                var wrap = new System.Windows.Controls.WrapPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Margin = new Thickness(0, 4, 0, 0),
                };
                foreach (var filterPill in available)
                {
                    var pillBorder = new System.Windows.Controls.Border
                    {
                        Background = new System.Windows.Media.SolidColorBrush(filterPill.Color),
                        CornerRadius = new CornerRadius(3),
                        Padding = new Thickness(4, 1, 4, 1),
                        Margin = new Thickness(0, 0, 3, 2),
                        Child = new System.Windows.Controls.TextBlock
                        {
                            Text = filterPill.Name,
                            FontSize = 9,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(255, 255, 255)),
                        }
                    };
                    wrap.Children.Add(pillBorder);
                }
                panel.Children.Add(wrap);
            }
        }
        // Replacing the child discards the content of the previous move.
        _nightlyHoverBorder.Child = panel;

        // Size appropriately
        _nightlyHoverBorder.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        // Measuring against infinite space gives the tooltip's natural size.
        double w = _nightlyHoverBorder.DesiredSize.Width;
        double h = _nightlyHoverBorder.DesiredSize.Height;

        // Position: right of cursor, or left if too far right
        double tx = mpos.X + 12;
        // When the tooltip would overflow the right edge, it flips to the left of the cursor.
        if (tx + w > cw) tx = mpos.X - w - 12;
        // The tooltip sits 8 px above the cursor, clamped into the canvas height. With ch 200, h
        // 80 and a cursor y of 50, 50 - 80 - 8 = -38, which clamps to 0.
        double ty = System.Math.Max(0, System.Math.Min(ch - h, mpos.Y - h - 8));

        System.Windows.Controls.Canvas.SetLeft(_nightlyHoverBorder, tx);
        System.Windows.Controls.Canvas.SetTop(_nightlyHoverBorder, ty);
        // The large ZIndex keeps the tooltip above the graph's drawn elements.
        _nightlyHoverBorder.SetValue(System.Windows.Controls.Panel.ZIndexProperty, 1000);
    }

    private void NightlyGraphCanvas_MouseLeave(object? sender, System.Windows.Input.MouseEventArgs e)
    {
        // Leaving the canvas removes the tooltip, so the next move creates a new one.
        if (_nightlyHoverBorder != null && NightlyGraphCanvas != null)
        {
            NightlyGraphCanvas.Children.Remove(_nightlyHoverBorder);
            _nightlyHoverBorder = null;
        }
    }

    /// <summary>Number of months shown by the visibility chart (1, 3, 6 or 12).</summary>
    private int GetChartMonths()
    {
        if (RbChart1Month?.IsChecked == true) return 1;
        if (RbChart3Month?.IsChecked == true) return 3;
        if (RbChart6Month?.IsChecked == true) return 6;
        return 12;
    }

    /// <summary>
    /// Rebuild the visibility chart for the selected time scale, centred on the site's
    /// current date, and refresh the per-night recommended allocations.
    /// </summary>
    private void ApplyChartTimeScale()
    {
        // Without yearly data there is nothing to chart or allocate.
        if (_yearlyChartData == null || _yearlyChartData.Length == 0) return;

        int months = GetChartMonths();
        // "Today" is taken in the chart site's zone, not the machine's.
        DateTime siteToday = TimeZoneInfo.ConvertTime(DateTime.UtcNow, _chartSiteTz).Date;
        VisibilityData[] visibleData;
        if (months < 12)
        {
            // Months are converted at 30.44 days each and split evenly around today. For 3 months,
            // (int)(91.32 / 2) gives 45 days on each side; 1 month gives 15 and 6 months give 91.
            int halfSpanDays = (int)(months * 30.44 / 2);
            DateTime startDate = siteToday.AddDays(-halfSpanDays);
            DateTime endDate = siteToday.AddDays(halfSpanDays);
            visibleData = _yearlyChartData
                .Where(d => d.Date >= startDate && d.Date <= endDate)
                .ToArray();
            // If the window contains no data, the full year is shown instead.
            if (visibleData.Length == 0) visibleData = _yearlyChartData;
        }
        else
        {
            visibleData = _yearlyChartData;
        }

        // Existing _v4Allocations take precedence, and their TotalHours per date become the
        // recommendations.
        if (_v4Allocations != null)
        {
            _recAllocations = _v4Allocations.ToDictionary(kv => kv.Key, kv => kv.Value.TotalHours);
        }
        else
        {
            var exposureRows = _panelExposureRows.Values
                .SelectMany(r => r)
                .Where(r => !r.IsTotalsRow)
                .ToList();
            // Each row contributes max(0, Planned - Accepted) × ExposureSec. For example, 20
            // planned and 5 accepted at 300 s gives 4500 s, which is 1.25 hours.
            double lunarAvoidSec = exposureRows
                .Where(r => r.AvoidLunar)
                .Sum(r => Math.Max(0, r.Planned - r.Accepted) * r.ExposureSec);
            double noLunarSec = exposureRows
                .Where(r => !r.AvoidLunar)
                .Sum(r => Math.Max(0, r.Planned - r.Accepted) * r.ExposureSec);
            double lunarAvoidHrs = lunarAvoidSec / 3600.0;
            double noLunarHrs = noLunarSec / 3600.0;
            // A fresh map is created each time and filled by ComputeRecAllocations.
            _recHasNoLunar = new Dictionary<DateTime, bool>();
            // Allocations are computed over the full year, not the visible slice.
            _recAllocations = ComputeRecAllocations(_yearlyChartData, lunarAvoidHrs, noLunarHrs, _recHasNoLunar, siteToday);
        }

        // The allocations are set before the dropdown is repopulated because UpdateNightlyGraph
        // reads them for the selected night.
        VisibilityChart.Model = BuildVisibilityModel(visibleData, _currentMinAlt, _recAllocations, siteToday);
        ChartLegend_Changed(this, new RoutedEventArgs());
        PopulateNightlyDayDropdown();
    }

    /// <summary>
    /// Spread the remaining moon-avoiding and moon-tolerant hours over the nights from
    /// <paramref name="siteToday"/> onwards, in date order, until both budgets are used up.
    /// </summary>
    private static Dictionary<DateTime, double> ComputeRecAllocations(VisibilityData[] data, double lunarAvoidHrs, double noLunarHrs,
        Dictionary<DateTime, bool>? hasNoLunar = null, DateTime? siteToday = null)
    {
        var allocations = new Dictionary<DateTime, double>();
        // Without a site date, the machine's local date is used.
        DateTime today = siteToday ?? DateTime.Today;
        double lunarLeft = lunarAvoidHrs;
        double noLunarLeft = noLunarHrs;
        // With no remaining hours, the result is empty.
        if (lunarAvoidHrs + noLunarHrs <= 0) return allocations;

        foreach (var day in data)
        {
            // Nights before today are skipped.
            if (day.Date < today) continue;
            // The loop ends once both budgets are used up.
            if (lunarLeft <= 0 && noLunarLeft <= 0) break;

            double noMoonHours = day.UsableHoursNoMoon;
            double assigned = 0;
            if (lunarLeft > 0)
            {
                // Moon-avoiding hours are limited by the night's usable hours under the moon rule,
                // which never exceed its usable hours without it.
                double take = Math.Min(day.UsableHours, Math.Min(noMoonHours, lunarLeft));
                // Negative usable hours are clamped to 0.
                take = Math.Max(0, take);
                assigned += take;
                lunarLeft -= take;
            }

            double noLunarAssigned = 0;
            if (noLunarLeft > 0)
            {
                // Moon-tolerant hours fill the usable hours without the moon rule, moonlit ones
                // included, left after the moon-avoiding share. For example, 6 usable hours with 4
                // already taken leaves 2.
                double take = Math.Min(noMoonHours - assigned, noLunarLeft);
                // For example, a night with UsableHours 4 and UsableHoursNoMoon 6, against budgets
                // of 5 and 3, takes 4 moon-avoiding hours. It then takes min(6 - 4, 3) = 2
                // moon-tolerant hours, assigning 6 hours and leaving budgets of 1 and 1.
                take = Math.Max(0, take);
                assigned += take;
                noLunarAssigned = take;
                noLunarLeft -= take;
            }

            // Nights with nothing assigned get no entry, so a lookup for them fails and they show
            // no recommended hours.
            if (assigned > 0)
            {
                // Entries are keyed by date only, without the time of day.
                allocations[day.Date.Date] = assigned;
                if (hasNoLunar != null)
                    hasNoLunar[day.Date.Date] = noLunarAssigned > 0;
            }
        }
        return allocations;
    }
}
