/*
 * Switches the project panel between a wide column layout and a compact tabbed layout based on
 * window width, moving the same existing panel objects between containers instead of recreating
 * them. `_isSmallMode` records the current mode, and `_weatherContent` holds the weather element
 * while it moves between the two weather tabs. When the panel hides, the top row height and column
 * widths are written to the AppSettings table. When it becomes visible again, those sizes are read
 * back first and then the layout for the current width is forced. The file also copies imaging
 * constraints between the text boxes and a Project, and fills the filter combo box after merging
 * duplicate filter rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using JALVOTRO.AstroPM.Services;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;

namespace JALVOTRO.AstroPM.Views;

public partial class NewProjectPanel : UserControl
{
    /// <summary>
    /// Does all work only when the mode changes, unless force is set; it always finishes by
    /// resizing the exposure grid for the chosen mode.
    /// </summary>
    private void UpdateTopPanelLayout(double windowWidth, bool force = false)
    {
        // For example, a width of 1799 gives compact mode and 1800 gives the column layout.
        bool shouldBeSmall = windowWidth < 1800;
        // Skipping an unchanged mode avoids rebuilding the chart grids and re-moving panels on
        // every resize event.
        if (!force && shouldBeSmall == _isSmallMode) return; // no change

        _isSmallMode = shouldBeSmall;

        // The compact branch ends by removing and then re-adding SmallChartTab_SelectionChanged,
        // so a forced repeat call still leaves exactly one subscription.
        if (shouldBeSmall)
        {
            // ── Compact mode: top panels go into tabs, charts and weather into small tabs ──

            // Hide the 3-column grid
            TopPanelGrid.Visibility = Visibility.Collapsed;

            // Remove panels from grid so they can be moved into tabs
            if (TopPanelGrid.Children.Contains(TargetInfoPanel))
                TopPanelGrid.Children.Remove(TargetInfoPanel);
            if (TopPanelGrid.Children.Contains(SkyParamsPanel))
                TopPanelGrid.Children.Remove(SkyParamsPanel);
            if (TopPanelGrid.Children.Contains(TargetImagePanel))
                TopPanelGrid.Children.Remove(TargetImagePanel);

            // Remove external margins from panels (tabs provide the padding)
            TargetInfoPanel.Margin = new Thickness(0, 8, 0, 0);
            // These top margins replace the side gaps used in the column layout.
            SkyParamsPanel.Margin = new Thickness(0, 8, 0, 0);
            TargetImagePanel.Margin = new Thickness(0, 8, 0, 0);

            // Move panels into tabs
            TabTargetInfo.Content = TargetInfoPanel;
            // A WPF element can have only one parent, which is why each panel was taken out of
            // TopPanelGrid before being set as tab content.
            TabSkyParams.Content = SkyParamsPanel;
            TabTargetImage.Content = TargetImagePanel;

            // Show the tab control
            TopPanelTabs.Visibility = Visibility.Visible;
            // Compact mode always opens on the first top tab.
            TopPanelTabs.SelectedIndex = 0;

            // Hide the inline Charts and Weather tabs
            TabTargetCharts.Visibility = Visibility.Collapsed;
            TabWeather.Visibility = Visibility.Collapsed;

            // Each chart panel is about to join a newly built grid, so it must not still belong to
            // ChartsGrid or to a grid from an earlier compact switch.
            DetachFromParent(NightlyChartPanel);
            DetachFromParent(ChartLegendPanel);
            DetachFromParent(MonthlyChartPanel);

            // Nightly tab: chart on the left, legend on the right
            var nightlyGrid = new Grid();
            // The star column takes the width left over after the Auto column has sized itself to
            // the legend.
            nightlyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            nightlyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ((FrameworkElement)NightlyChartPanel).Margin = new Thickness(0);
            ((FrameworkElement)ChartLegendPanel).Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(NightlyChartPanel, 0);
            Grid.SetColumn(ChartLegendPanel, 1);
            nightlyGrid.Children.Add(NightlyChartPanel);
            nightlyGrid.Children.Add(ChartLegendPanel);
            // A fresh grid is built on every entry into compact mode; the previous one is dropped
            // when this Content is replaced.
            TabNightlySmall.Content = nightlyGrid;

            // Monthly tab: chart only
            var monthlyGrid = new Grid();
            // This grid starts with one column; the selection handler may add a second column for
            // the legend.
            monthlyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ((FrameworkElement)MonthlyChartPanel).Margin = new Thickness(0);
            Grid.SetColumn(MonthlyChartPanel, 0);
            monthlyGrid.Children.Add(MonthlyChartPanel);
            TabMonthlySmall.Content = monthlyGrid;

            // Move Weather content into the small Weather tab
            if (_weatherContent == null)
                _weatherContent = TabWeather.Content as UIElement;
            // `_weatherContent` is captured only once, on the first call in either mode. Clearing
            // TabWeather first frees the element so it can take its new parent.
            TabWeather.Content = null;
            TabWeatherSmall.Content = _weatherContent;

            // Show the small tabs
            TabNightlySmall.Visibility = Visibility.Visible;
            TabMonthlySmall.Visibility = Visibility.Visible;
            // The selection below happens before the handler is attached, so the legend stays in
            // the nightly grid it was just placed in.
            TabWeatherSmall.Visibility = Visibility.Visible;
            ((Selector)ChartTabControl).SelectedItem = TabNightlySmall;

            // Subscribe to tab changes to trigger weather fetch on demand
            ((Selector)ChartTabControl).SelectionChanged -= new SelectionChangedEventHandler(SmallChartTab_SelectionChanged);
            ((Selector)ChartTabControl).SelectionChanged += new SelectionChangedEventHandler(SmallChartTab_SelectionChanged);
        }
        else
        {
            // ── 3-column mode: restore Grid layout ──

            // Hide the inner TabControl — restore TabItem content pointers to null
            TopPanelTabs.Visibility = Visibility.Collapsed;
            // Clearing the tab contents releases the panels so they can rejoin TopPanelGrid.
            TabTargetInfo.Content = null;
            TabSkyParams.Content = null;
            TabTargetImage.Content = null;

            // Restore external margins to panels
            TargetInfoPanel.Margin = new Thickness(0, 0, 6, 0);
            // The 6-pixel inner margins keep the three panels visually apart in the grid.
            SkyParamsPanel.Margin = new Thickness(6, 0, 6, 0);
            TargetImagePanel.Margin = new Thickness(6, 0, 0, 0);

            // Restore column assignments
            Grid.SetColumn(TargetInfoPanel, 0);
            // Panels go to columns 0, 2 and 4, so the odd columns hold nothing from this method.
            Grid.SetColumn(SkyParamsPanel, 2);
            Grid.SetColumn(TargetImagePanel, 4);

            // Re-add panels to grid
            if (!TopPanelGrid.Children.Contains(TargetInfoPanel))
                TopPanelGrid.Children.Add(TargetInfoPanel);
            // The Contains checks keep a forced call in column mode from adding a panel twice.
            if (!TopPanelGrid.Children.Contains(SkyParamsPanel))
                TopPanelGrid.Children.Add(SkyParamsPanel);
            if (!TopPanelGrid.Children.Contains(TargetImagePanel))
                TopPanelGrid.Children.Add(TargetImagePanel);

            TopPanelGrid.Visibility = Visibility.Visible;

            // Remove SelectionChanged handler
            ((Selector)ChartTabControl).SelectionChanged -= new SelectionChangedEventHandler(SmallChartTab_SelectionChanged);

            // The legend may now sit in either the nightly grid or the monthly grid, so all three
            // chart panels are detached from whatever holds them.
            DetachFromParent(NightlyChartPanel);
            DetachFromParent(ChartLegendPanel);
            DetachFromParent(MonthlyChartPanel);

            // Dropping the temporary grids lets them be garbage-collected with nothing still
            // attached.
            TabNightlySmall.Content   = null;
            TabMonthlySmall.Content   = null;

            // Move Weather back into TabWeather
            if (_weatherContent == null)
                _weatherContent = TabWeatherSmall.Content as UIElement;
            // This mirrors the compact branch: the element is freed before it is assigned back to
            // TabWeather.
            TabWeatherSmall.Content = null;
            TabWeather.Content = _weatherContent;

            ((FrameworkElement)NightlyChartPanel).Margin = new Thickness(0, 0, 8, 0);
            ((FrameworkElement)ChartLegendPanel).Margin   = new Thickness(8, 0, 8, 0);
            ((FrameworkElement)MonthlyChartPanel).Margin  = new Thickness(0);
            // In ChartsGrid, the nightly chart, legend and monthly chart sit side by side in
            // columns 0, 1 and 2.
            Grid.SetColumn(NightlyChartPanel, 0);
            Grid.SetColumn(ChartLegendPanel, 1);
            Grid.SetColumn(MonthlyChartPanel, 2);

            if (!ChartsGrid.Children.Contains(NightlyChartPanel))
                ChartsGrid.Children.Add(NightlyChartPanel);
            if (!ChartsGrid.Children.Contains(ChartLegendPanel))
                ChartsGrid.Children.Add(ChartLegendPanel);
            if (!ChartsGrid.Children.Contains(MonthlyChartPanel))
                ChartsGrid.Children.Add(MonthlyChartPanel);

            // Hide small tabs, show inline Charts and Weather tabs
            TabNightlySmall.Visibility = Visibility.Collapsed;
            TabMonthlySmall.Visibility = Visibility.Collapsed;
            TabWeatherSmall.Visibility = Visibility.Collapsed;
            // Only the wide-layout tabs stay visible, and the charts tab is then selected.
            TabTargetCharts.Visibility = Visibility.Visible;
            TabWeather.Visibility = Visibility.Visible;

            ((Selector)ChartTabControl).SelectedItem = TabTargetCharts;
        }

        // This runs on every real or forced mode change.
        UpdateExposureGridCompact(shouldBeSmall);
    }

    /// <summary>
    /// Compact mode shrinks the font from 12 to 10, rows from 30 to 24 and headers from 32 to 26.
    /// </summary>
    private void UpdateExposureGridCompact(bool isSmall)
    {
        ExposureGrid.FontSize = isSmall ? 10 : 12;
        ExposureGrid.RowHeight = isSmall ? 24 : 30;
        ExposureGrid.ColumnHeaderHeight = isSmall ? 26 : 32;
    }

    private void SmallChartTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The handler is detached when leaving compact mode, and this check also ignores any event
        // that reaches it in column mode.
        if (!_isSmallMode) return;

        var selectedItem = ((Selector)ChartTabControl).SelectedItem;
        // The weather fetch is triggered only when the small weather tab becomes the selection.
        if (selectedItem == TabWeatherSmall)
        {
            // Trigger weather fetch when the Weather tab is shown
            TriggerWeatherIfVisible();
        }
        // The single legend follows the selected chart tab. Choosing the weather tab leaves it
        // where it was.
        if (selectedItem == TabNightlySmall || selectedItem == TabMonthlySmall)
        {
            // Move ChartLegendPanel to the active tab's Grid (column 1).
            if (((FrameworkElement)ChartLegendPanel).Parent is Panel oldLeg)
                oldLeg.Children.Remove(ChartLegendPanel);

            // The nightly grid already has a second, Auto-width column from UpdateTopPanelLayout.
            if (selectedItem == TabNightlySmall &&
                TabNightlySmall.Content is Grid grid &&
                !grid.Children.Contains(ChartLegendPanel))
            {
                Grid.SetColumn(ChartLegendPanel, 1);   // right column
                grid.Children.Add(ChartLegendPanel);
            }
            else if (selectedItem == TabMonthlySmall &&
                     TabMonthlySmall.Content is Grid mgrid)
            {
                // Make sure there's a second column for the legend.
                if (mgrid.ColumnDefinitions.Count < 2)
                    mgrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The first visit adds an Auto column to the monthly grid, and that column stays
                // until compact mode rebuilds the grid.
                Grid.SetColumn(ChartLegendPanel, 1);
                if (!mgrid.Children.Contains(ChartLegendPanel))
                    mgrid.Children.Add(ChartLegendPanel);
            }
        }
    }

    /// <summary>
    /// Sizes below 200, 220 and 180 come from a collapsed or not-yet-measured panel (ActualHeight
    /// is 0 while hidden), so the last real values are kept instead.
    /// </summary>
    private void CacheDimensions()
    {
        // Only cache panel dimensions when the panel is actually visible with real layout.
        if (TopRowDef.ActualHeight >= 200)
            _lastTopRowHeight = TopRowDef.ActualHeight;
        if (ColTarget.ActualWidth >= 220)
            _lastColTargetWidth = ColTarget.ActualWidth;
        if (ColImage.ActualWidth >= 180)
            _lastColImageWidth = ColImage.ActualWidth;
    }

    /// <summary>
    /// On hide, the current sizes are saved. On show, the saved sizes are restored before the
    /// width-based layout is applied.
    /// </summary>
    private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The `is true` patterns match only boxed booleans, so a hide saves only when the panel
        // was actually visible before.
        if (e.OldValue is true && e.NewValue is false)
        {
            SaveLayout();
        }
        else if (e.NewValue is true)
        {
            RestoreLayout();
            // Ensure the layout for the current window width is applied immediately on open
            var window = Window.GetWindow(this);
            // GetWindow returns null when the panel is not yet hosted in a window; the layout then
            // waits for a later width update.
            if (window != null)
                UpdateTopPanelLayout(window.ActualWidth, force: true);

            // Update Import Stellarium button visibility based on configured path
            BtnImportStellarium.Visibility = SettingsPanel.IsStellariumConfigured()
                ? Visibility.Visible : Visibility.Collapsed;

            // Refresh exposure counts when re-opening an existing project
            if (_editingProjectId.HasValue)
                _ = RefreshExposureCountsAsync();
        }
    }

    // ── Panel layout persistence ────────────────────────────────────────────

    private void SaveLayout()
    {
        // Any database error is swallowed, so a failed save never interrupts hiding the panel.
        try
        {
            // Caching first means a measurement taken while hidden leaves the earlier good values
            // in place.
            CacheDimensions();
            // Never persist guard-sized snapshots (like 100x100) over real restored layout.
            if (_lastTopRowHeight < 200 && _lastColTargetWidth < 220)
                return;

            // If only one of the two main sizes passed its threshold, the values that pass are
            // still written below.
            using var db = new LogbookDbContext();
            // "F0" with the invariant culture rounds to whole pixels, so 312.6 is stored as "313".
            if (_lastTopRowHeight >= 200)
                SaveSettingValue(db, KeyTopRowHeight, _lastTopRowHeight.ToString("F0", Numbers.Inv));
            if (_lastColTargetWidth >= 220)
                SaveSettingValue(db, KeyColTargetWidth, _lastColTargetWidth.ToString("F0", Numbers.Inv));
            if (_lastColImageWidth >= 180)
                SaveSettingValue(db, KeyColImageWidth, _lastColImageWidth.ToString("F0", Numbers.Inv));
            // A single SaveChanges commits all the upserts together.
            db.SaveChanges();
        }
        catch { }
    }

    /// <summary>
    /// Stored values below the thresholds, missing keys and unparsable text are all skipped, so the
    /// XAML sizes stay in effect for them.
    /// </summary>
    private void RestoreLayout()
    {
        try
        {
            using var db = new LogbookDbContext();
            // Restored sizes are fixed pixel lengths, so they replace any star sizing that the row
            // or column had.
            if (Numbers.TryParseUser(LoadSettingValue(db, KeyTopRowHeight), out double h) && h >= 200)
                TopRowDef.Height = new GridLength(h, GridUnitType.Pixel);
            if (Numbers.TryParseUser(LoadSettingValue(db, KeyColTargetWidth), out double wt) && wt >= 220)
                ColTarget.Width = new GridLength(wt, GridUnitType.Pixel);
            if (Numbers.TryParseUser(LoadSettingValue(db, KeyColImageWidth), out double wi) && wi >= 180)
                ColImage.Width = new GridLength(wi, GridUnitType.Pixel);
        }
        catch { }
    }

    /// <summary>
    /// Updates the matching row or inserts a new one; nothing reaches the database until the caller
    /// runs SaveChanges.
    /// </summary>
    private static void SaveSettingValue(LogbookDbContext db, string key, string value)
    {
        var existing = db.AppSettings.FirstOrDefault(s => s.Key == key);
        if (existing != null) existing.Value = value;
        else db.AppSettings.Add(new AppSetting { Key = key, Value = value });
    }

    /// <summary>
    /// Yields null when no row exists for the key.
    /// </summary>
    private static string? LoadSettingValue(LogbookDbContext db, string key)
        => db.AppSettings.FirstOrDefault(s => s.Key == key)?.Value;

    private void SaveImagingConstraintsToProject(Models.Project project)
    {
        // The `?.` means a missing text box passes null text instead of throwing.
        project.MinTargetAltitude = UiHelpers.ParseNullableDoubleUserOrNull(TxtMinAltitude?.Text);
        project.MinTimeOnTargetHrs = UiHelpers.ParseNullableDoubleUserOrNull(TxtMinTimeOnTarget?.Text);
        project.MoonAvoidanceEnabled = ChkMoonAvoidance?.IsChecked ?? false;
        project.MoonSeparationDeg = UiHelpers.ParseNullableDoubleUserOrNull(TxtMoonSeparation?.Text);
        project.MoonAvoidanceWidthDays = UiHelpers.ParseNullableDoubleUserOrNull(TxtMoonAvoidWidth?.Text);
        project.MoonRelaxScale = UiHelpers.ParseNullableDoubleUserOrNull(TxtMoonRelaxScale?.Text);
        project.MoonMinAltitude = UiHelpers.ParseNullableDoubleUserOrNull(TxtMinMoonAlt?.Text);
        project.MoonMaxAltitude = UiHelpers.ParseNullableDoubleUserOrNull(TxtMaxMoonAlt?.Text);
        // Night mode is always switched on when saving, whatever the UI shows.
        project.NightModeEnabled = true;
        // A missing combo box stores null here, and loading then turns null into index 0.
        project.TwilightTypeIndex = CmbTwilightType?.SelectedIndex;
    }

    private void LoadImagingConstraintsFromProject(Models.Project project)
    {
        // A null project value shows the box's XAML default (the values ResetForNewProject uses),
        // so nothing from an earlier project remains.
        TxtMinAltitude.Text = (project.MinTargetAltitude ?? 30).ToString();
        TxtMinTimeOnTarget.Text = (project.MinTimeOnTargetHrs ?? 1).ToString();

        ChkMoonAvoidance.IsChecked = project.MoonAvoidanceEnabled ?? false;
        // The moon options panel is shown only when the checkbox ends up checked.
        if (PnlMoonAvoidance != null)
            PnlMoonAvoidance.Visibility = ChkMoonAvoidance?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

        TxtMoonSeparation.Text = (project.MoonSeparationDeg ?? 60).ToString();
        TxtMoonAvoidWidth.Text = (project.MoonAvoidanceWidthDays ?? 7).ToString();
        TxtMoonRelaxScale.Text = (project.MoonRelaxScale ?? 0).ToString();
        TxtMinMoonAlt.Text = (project.MoonMinAltitude ?? -15).ToString();
        TxtMaxMoonAlt.Text = (project.MoonMaxAltitude ?? 5).ToString();

        // A null index selects the first twilight type.
        CmbTwilightType.SelectedIndex = project.TwilightTypeIndex ?? 0;
    }

    /// <summary>
    /// First, filters whose Name, Brand, Size and TelescopeId all match are merged into the row
    /// with the lowest Id. Then the combo is filled with one placeholder followed by the remaining
    /// filters.
    /// </summary>
    private void LoadFilters()
    {
        try
        {
            using var db = new LogbookDbContext();
            // The whole table is read into memory so the interpolated grouping key is built in C#.
            var duplicates = db.Filters
                .ToList()
                .GroupBy(f => $"{f.Name}|{f.Brand}|{f.Size}|{f.TelescopeId}")
                .ToList();
            foreach (var group in duplicates)
            {
                var dupes = group.OrderBy(f => f.Id).Skip(1).ToList();
                if (dupes.Count > 0)
                {
                    // For example, with ids 4, 9 and 12 in one group, 9 and 12 are removed and
                    // their exposure sets are moved to FilterId 4.
                    var keepId = group.OrderBy(f => f.Id).First().Id;
                    foreach (var dupe in dupes)
                    {
                        var exposureSets = db.ExposureSets.Where(es => es.FilterId == dupe.Id).ToList();
                        foreach (var es in exposureSets)
                            es.FilterId = keepId;
                        db.Filters.Remove(dupe);
                    }
                }
            }
            // The merge is committed before the query below, so removed duplicates cannot reappear
            // in the list.
            db.SaveChanges();
            var query = db.Filters.AsQueryable();
            // After a telescope import, only that telescope's filters are listed.
            if (_importedTelescopeId.HasValue)
                query = query.Where(f => f.TelescopeId == _importedTelescopeId.Value);
            var allFilters = query.OrderBy(f => f.Name).ToList();
            var typeOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["Luminance"] = 0,
                ["Broadband"] = 1,
                ["Narrowband"] = 2
            };
            // Luminance comes first, then Broadband, then Narrowband (case-insensitive), and any
            // other type after those; within each type, filters are sorted by name.
            var filters = allFilters
                .OrderBy(f => typeOrder.TryGetValue(f.Type, out var o) ? o : 3)
                .ThenBy(f => f.Name)
                .ToList();

            CmbFilterSelect.Items.Clear();
            // An empty telescope-filtered list gets a placeholder saying that no filters exist.
            var placeholder = _importedTelescopeId.HasValue
                ? (filters.Count == 0 ? "-- No filters on this telescope --" : "-- Select Filter --")
                : "-- Select Filter --";
            // A null Tag marks the placeholder, while every filter item carries its filter Id.
            CmbFilterSelect.Items.Add(new ComboBoxItem { Content = placeholder, Tag = (int?)null });

            foreach (var f in filters)
            {
                // For example, a filter named L with no brand and size "2in" displays as "L  —
                // 2in".
                var display = new List<string> { f.Name };
                if (!string.IsNullOrWhiteSpace(f.Brand))
                    display.Add(f.Brand);
                if (!string.IsNullOrWhiteSpace(f.Size))
                    display.Add(f.Size);

                var item = new ComboBoxItem
                {
                    Content = string.Join("  —  ", display),
                    Tag = f.Id
                };
                CmbFilterSelect.Items.Add(item);
            }

            // Index 0 is always the placeholder, so no filter is preselected.
            CmbFilterSelect.SelectedIndex = 0;
        }
        catch { }
    }
}
