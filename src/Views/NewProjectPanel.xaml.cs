/*
 * Code-behind for a WPF user control that builds or edits an imaging project. It holds exposure
 * rows per mosaic panel, nightly-chart and weather state, and the current equipment and site
 * selections. The constructor subscribes to sync and theme events and sets up two timers that run
 * only while the control is visible. Exposure counts are re-read from folders on a worker thread
 * and written to the database, then totals and the grid are updated on the UI thread; a shared
 * flag keeps the timer refresh and the button refresh from overlapping. Equipment setters reload
 * the UI parts that depend on them, and the layout is restored on load and saved when the window
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using Microsoft.Web.WebView2.Core;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using OxyColor = OxyPlot.OxyColor;
using Size = System.Windows.Size;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;

namespace JALVOTRO.AstroPM.Views
{
    public partial class NewProjectPanel : System.Windows.Controls.UserControl
    {
        private int _activePanelIndex = 0;
        private bool _suppressChanges;
        private bool _suppressTabChange;
        private bool _hasUnsavedChanges;
        private bool _skipExposureDeleteConfirm;

        /// <summary>
        /// Falls back to panel 0's rows when the active index has no entry; panel 0 is created in
        /// the dictionary initializer, so the fallback has a collection as long as that entry
        /// stays.
        /// </summary>
        private ObservableCollection<ExposureRowViewModel> ActiveExposureRows =>
            _panelExposureRows.TryGetValue(_activePanelIndex, out var rows) ? rows : _panelExposureRows[0];
        private bool _isSmallMode;
        private int? _editingProjectId;
        private int? _importedTelescopeId;
        private int? _importedCameraId;
        private int? _importedObservingSiteId;
        private int? _importedImagingSystemId;
        private string? _finalImagePath;
        private string? _referenceImagePath;
        private VisibilityData[]? _yearlyChartData;
        private Dictionary<DateTime, double>? _recAllocations;
        private Dictionary<DateTime, bool>? _recHasNoLunar;
        private Dictionary<DateTime, ChartScheduler.NightAllocation>? _v4Allocations;

        // ── Nightly chart state ────────────────────────────────────────────────
        private bool      _suppressNightlyDayChange;
        private DateTime  _nightlyGraphStart;   // site time, one hour before sunset, of the rendered night
        private double    _nightlyTotalHours;
        private double    _nightlyLatDeg;
        private double    _nightlyLonDeg;
        private double    _nightlyRaHours;
        private double    _nightlyDecDeg;
        private Models.ObservingConstraints? _nightlyMoonConstraints;
        private List<(string Name, bool Allowed, System.Windows.Media.Color Color,
                      Models.ObservingConstraints Constraints, string Profile, bool Avoid)>? _nightlyFilterPills;
        private bool      _nightlyHasGreen;
        private System.Windows.Controls.Border? _nightlyHoverBorder;

        // ── Weather tab ──────────────────────────────────────────────────────
        private CancellationTokenSource? _weatherCts;
        private System.Windows.UIElement? _weatherContent;
        private readonly DispatcherTimer _exposureRefreshTimer;
        private readonly DispatcherTimer _siteTimeTimer;
        private bool _nightlySiteValid;
        /// <summary>
        /// Shared by the 60-second timer path and the Refresh button path, so only one folder scan
        /// and database write runs at a time.
        /// </summary>
        private bool _isRefreshingCounts;

        private bool _suppressExposurePlanCombo;
        private string? _lastHelpTag;
        private bool _suppressProfileSelection;
        private const int NoLaChoiceId = -1;
        private bool _showingFinalImage;
        private bool _pasteMode;
        private bool _pasteModeForFinal;

        // Default sky parameter keys
        private const string KeyDefMinAlt         = "Def_MinAltitude";
        private const string KeyDefNightMode      = "Def_NightMode";
        private const string KeyDefTwilight       = "Def_TwilightType";
        private const string KeyDefMoonAvoid      = "Def_MoonAvoidance";
        private const string KeyDefMoonSep        = "Def_MoonSeparation";
        private const string KeyDefMoonAvoidWidth = "Def_MoonAvoidWidth";
        private const string KeyDefMoonRelaxScale = "Def_MoonRelaxScale";
        private const string KeyDefMinMoonAlt     = "Def_MinMoonAlt";
        private const string KeyDefMaxMoonAlt     = "Def_MaxMoonAlt";

        /// <summary>
        /// Exposure rows keyed by mosaic panel index. Entry 0 exists from construction because the
        /// constructor binds the grid to it and ActiveExposureRows falls back to it.
        /// </summary>
        private readonly Dictionary<int, ObservableCollection<ExposureRowViewModel>> _panelExposureRows =
            new Dictionary<int, ObservableCollection<ExposureRowViewModel>>
            {
                [0] = new ObservableCollection<ExposureRowViewModel>()
            };
        private int _mosaicPanelCount = 1;
        private int _mosaicRows = 1;
        private int _mosaicCols = 1;
        private double _mosaicOverlapPct = 20;
        private List<(double RaDeg, double DecDeg, string Label)> _mosaicPanelCenters = new List<(double RaDeg, double DecDeg, string Label)>();
        /// <summary>
        /// NaN until a base position is recorded for the computed mosaic centers.
        /// </summary>
        private double _mosaicCentersBaseRaDeg = double.NaN;
        private double _mosaicCentersBaseDecDeg = double.NaN;
        private TimeZoneInfo _chartSiteTz = TimeZoneInfo.Local;
        private double _currentMinAlt = 30;
        private TimeZoneInfo _nightlySiteTz = TimeZoneInfo.Local;
        private double _nightlySunAltThreshold = -18;
        private string _currentImageView = "target";

        // ── Compact mode for exposure list ────────────────────────────────────
        private const double ExposureCompactThreshold = 1150; // transition down at this width
        private const double ExposureCompactHysteresis = 20;  // must exceed threshold by this much to go back up
        /// <summary>
        /// Wraps a dependency property, so XAML bindings and triggers see changes made by the size
        /// handler.
        /// </summary>
        public bool IsExposureCompact
        {
            get => (bool)GetValue(IsExposureCompactProperty);
            set => SetValue(IsExposureCompactProperty, value);
        }

        /// <summary>
        /// Uses two thresholds so the layout does not flicker near the boundary. The grid goes
        /// compact below 1150 and returns to wide only at 1170 or more. For example, at 1160 a
        /// compact grid stays compact (1160 &lt; 1170), and a wide grid stays wide (1160 ≥ 1150).
        /// </summary>
        private void ExposureGrid_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            var newWidth = e.NewSize.Width;
            bool shouldBeCompact = IsExposureCompact
                ? newWidth < ExposureCompactThreshold + ExposureCompactHysteresis
                : newWidth < ExposureCompactThreshold;
            // Assigns only on a real change, which avoids raising property-change notifications on
            // every resize.
            if (shouldBeCompact != IsExposureCompact)
                IsExposureCompact = shouldBeCompact;
        }

        private double _lastTopRowHeight;
        private double _lastColTargetWidth;
        private double _lastColImageWidth;

        public NewProjectPanel()
        {
            InitializeComponent();
            // Keeps the Weather tab's original content so it can be restored after the tab shows
            // other content.
            _weatherContent = TabWeather.Content as System.Windows.UIElement;
            SyncManager.ProgressChanged += OnSyncProgress;
            SyncManager.SyncCompleted   += OnSyncCompleted;
            // Theme changes that arrive before the control is loaded are ignored, because the
            // image buttons are not laid out yet.
            ThemeManager.ThemeChanged   += _ => { if (IsLoaded) UpdateImageButtonStates(); };
            ExposureGrid.ItemsSource = _panelExposureRows[0];
            DpStartDate.SelectedDate = DateTime.Today;
            Loaded += OnLoaded;
            IsVisibleChanged += OnVisibleChanged;
            SizeChanged += (_, _) => CacheDimensions();
            // Route chart hover events through the UserControl so tooltip mouse-outs are caught
            VisibilityChart.MouseMove  += ChartMouseMove;
            VisibilityChart.MouseLeave += ChartMouseLeave;

            // Close help popup when Targets tab is no longer visible
            IsVisibleChanged += (_, e) => { if (e.NewValue is false) HelpPopup.IsOpen = false; };

            // Refresh exposure counts every 60 seconds while the panel is visible
            _exposureRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            // The returned task is discarded; overlap is prevented by _isRefreshingCounts inside
            // the method.
            _exposureRefreshTimer.Tick += (_, _) => RefreshExposureCountsAsync();
            // Several IsVisibleChanged handlers are attached. Each timer starts when the control
            // becomes visible and stops when it is hidden.
            IsVisibleChanged += (_, e) =>
            {
                if (e.NewValue is true) _exposureRefreshTimer.Start();
                else                    _exposureRefreshTimer.Stop();
            };

            // Update site time label every 30 seconds while the panel is visible
            _siteTimeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _siteTimeTimer.Tick += (_, _) => UpdateSiteTimeLabel();
            IsVisibleChanged += (_, e) =>
            {
                // Updates the label right away so a newly shown panel does not wait up to 30
                // seconds for the first tick.
                if (e.NewValue is true) { UpdateSiteTimeLabel(); _siteTimeTimer.Start(); }
                else                    _siteTimeTimer.Stop();
            };
        }

        public void SetImagingSystemId(int? id)
        {
            _importedImagingSystemId = id;
        }

        /// <summary>
        /// Filters, the equipment summary and the exposure-plan choices depend on the telescope, so
        /// all three are reloaded; the plan combo is repopulated with nothing preselected.
        /// </summary>
        public void SetTelescopeId(int? id)
        {
            _importedTelescopeId = id;
            LoadFilters();
            RefreshEquipmentInfoPanel();
            PopulateExposurePlanCombo(null);
        }

        /// <summary>
        /// A camera change affects the readout choices in each exposure row as well as the summary
        /// and plan list.
        /// </summary>
        public void SetCameraId(int? id)
        {
            _importedCameraId = id;
            RefreshExposureRowReadoutChoices();
            RefreshEquipmentInfoPanel();
            PopulateExposurePlanCombo(null);
        }

        /// <summary>
        /// A new site starts a weather fetch only if the Weather tab is showing, then refreshes the
        /// equipment summary.
        /// </summary>
        public void SetObservingSiteId(int? id)
        {
            _importedObservingSiteId = id;
            TriggerWeatherIfVisible();
            RefreshEquipmentInfoPanel();
        }

        /// <summary>
        /// Hides the label until a valid site has been set for the nightly chart. Otherwise it
        /// converts the current UTC time into the site's time zone.
        /// </summary>
        private void UpdateSiteTimeLabel()
        {
            if (TxtSiteTime is null) return;

            if (!_nightlySiteValid)
            {
                TxtSiteTime.Visibility = Visibility.Collapsed;
                return;
            }

            var siteNow = TimeZoneInfo.ConvertTime(DateTime.UtcNow, _nightlySiteTz);
            bool isDst  = _nightlySiteTz.IsDaylightSavingTime(siteNow);
            // Uses the daylight or standard zone name depending on whether DST is in effect at the
            // site right now.
            string tzAbbr = isDst ? _nightlySiteTz.DaylightName : _nightlySiteTz.StandardName;

            // Abbreviate multi-word timezone names (e.g. "Australian Western Standard Time" → "AWST")
            var words = tzAbbr.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 1)
                tzAbbr = string.Concat(words.Select(w => w[0]));

            // The time is shown on a 12-hour clock, for example "9:05 PM AWST".
            TxtSiteTime.Text      = $"Current Site time: {siteNow:h:mm tt} {tzAbbr}";
            TxtSiteTime.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Used by the timer. It returns a completed task when a refresh is already running or when
        /// no row has a local or remote folder, so nothing is scanned.
        /// </summary>
        private Task RefreshExposureCountsAsync()
        {
            if (_isRefreshingCounts) return Task.CompletedTask;

            // Collects rows from every mosaic panel, not just the active one, and excludes totals
            // rows, which have no folder of their own.
            var allRows = _panelExposureRows.Values
                .SelectMany(r => r)
                .Where(r => !r.IsTotalsRow)
                .ToList();

            bool hasAnyFolder = allRows.Any(r => r.HasSubsFolder || r.HasRemoteFolder);
            if (!hasAnyFolder) return Task.CompletedTask;

            // Set before the worker starts and cleared in the continuation. ContinueWith without
            // options runs whether the task succeeds or faults, so the flag is reset either way.
            _isRefreshingCounts = true;

            return Task.Run(() =>
            {
                ExposureRowViewModel.RefreshAllFromFolder(allRows);
                PersistInMemoryCountsToDb(allRows);
            })
            .ContinueWith(_ => Dispatcher.BeginInvoke(() =>
            {
                UpdateTotals();
                SafeRefreshExposureGrid();
                _isRefreshingCounts = false;
            }));
        }

        /// <summary>
        /// Writes the acquired/accepted counts that were just found on disk back to the
        /// database, along with any remote-acquired counts from the in-memory rows.
        /// </summary>
        private void PersistInMemoryCountsToDb(System.Collections.Generic.IList<ExposureRowViewModel> rows)
        {
            if (_editingProjectId == null) return;
            try
            {
                using var context = new LogbookDbContext();

                // Loads every exposure set of the project in one query, with filter and panel
                // included, so that the matching below runs in memory.
                var allSets = context.ExposureSets
                    .Include(es => es.Filter)
                    .Include(es => es.MosaicPanel)
                    .Where(es => es.MosaicPanel!.ProjectId == _editingProjectId.Value)
                    .ToList();

                var now = DateTime.UtcNow;

                foreach (var row in rows)
                {
                    // Match DB row by panel index + filter id + exposure length
                    var rowFilterId = GetRowFilterId(row);
                    var dbRow = allSets.FirstOrDefault(es =>
                        (es.MosaicPanel?.PanelIndex ?? 0) == row.PanelIndex &&
                        (rowFilterId.HasValue ? es.FilterId == rowFilterId
                            : string.Equals(es.Filter?.Name ?? "", row.FilterName,
                                System.StringComparison.OrdinalIgnoreCase)) &&
                        Math.Abs(es.ExposureLengthSec - row.ExposureSec) < 0.01);

                    if (dbRow == null) continue;

                    // Local counts are written only when the subs folder still exists on disk, so
                    // an unreachable folder does not reset stored counts.
                    if (row.HasSubsFolder && Directory.Exists(row.SubsFolderPath))
                    {
                        // Skip this row if nothing changed locally
                        bool localUnchanged = row.Acquired == 0 && dbRow.AcquiredCount > 0 &&
                            NewDirectoryScanValuesMatchDb(row);
                        if (localUnchanged) continue;

                        dbRow.AcquiredCount = row.Acquired;
                        dbRow.AcceptedCount = row.Accepted;
                    }

                    if (row.HasRemoteFolder && Directory.Exists(row.RemoteFolderPath))
                    {
                        // Remote counts are stored with a UTC scan time.
                        dbRow.RemoteAcquiredCount = row.RemoteAcquired;
                        dbRow.RemoteScannedAt     = now;
                    }
                }

                context.SaveChanges();
                // Runs only after SaveChanges succeeds. If saving throws, the catch below skips
                // the cloud push.
                SyncManager.PushCountsToCloudAsync(_editingProjectId.Value);
            }
            catch
            {
                // Non-fatal: in-memory counts are still correct for this session
            }
        }

        /// <summary>
        /// Shows a message instead of silently doing nothing when no row has a folder. Like the
        /// timer, it refreshes every panel's rows.
        /// </summary>
        private async void BtnRefreshCounts_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_isRefreshingCounts) return;

            var activeRows = _panelExposureRows.Values
                .SelectMany(r => r)
                .Where(r => !r.IsTotalsRow)
                .ToList();

            bool hasAnyFolder = activeRows.Any(r => r.HasSubsFolder || r.HasRemoteFolder);
            if (!hasAnyFolder)
            {
                DarkMessageBox.Show(
                    "No local or remote folders are configured for this project's exposure rows.",
                    "Refresh", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            await RefreshCountsAsync(activeRows);
        }

        private async Task RefreshCountsAsync(List<ExposureRowViewModel> allRows)
        {
            _isRefreshingCounts = true;
            BtnRefreshCounts.IsEnabled = false;
            TxtRefreshCountsLabel.Text = "Refreshing...";

            try
            {
                // The await resumes on the UI thread, because the click handler starts on the
                // dispatcher. That is why UpdateTotals and the grid refresh can touch controls
                // directly.
                await Task.Run(() =>
                {
                    ExposureRowViewModel.RefreshAllFromFolder(allRows);
                    PersistInMemoryCountsToDb(allRows);
                });

                UpdateTotals();
                SafeRefreshExposureGrid();
            }
            finally
            {
                // Restores the button and clears the flag even if the scan throws.
                BtnRefreshCounts.IsEnabled = true;
                TxtRefreshCountsLabel.Text = "Refresh";
                _isRefreshingCounts = false;
                // Restarting the timer puts the next automatic refresh a full 60 seconds after a
                // manual one. It is restarted only while the control is visible, matching the
                // visibility handlers.
                _exposureRefreshTimer.Stop();
                if (IsVisible) _exposureRefreshTimer.Start();
            }
        }

        /// <summary>
        /// Loads filters and moon profiles and restores the saved layout. The Stellarium import
        /// button is shown only when Stellarium is configured in settings.
        /// </summary>
        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            LoadFilters();
            LoadMoonProfiles();
            RestoreLayout();
            BtnImportStellarium.Visibility = SettingsPanel.IsStellariumConfigured()
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Save layout on window close, and respond to window resizes so panels
            // collapse before anything gets clipped.
            var win = Window.GetWindow(this);
            // The control may not yet be inside a window; in that case the closing save and the
            // responsive resize are not attached.
            if (win is not null)
            {
                win.Closing += (_, _) => SaveLayout();
                win.SizeChanged += OnWindowSizeChanged;
                // Applies the responsive layout once for the current window width, because no
                // SizeChanged has fired yet.
                UpdateTopPanelLayout(win.ActualWidth, false);
            }
        }

        private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Responsive collapse fires on true window resizes only — user-driven
            // panel splitter drags change the cached user size, not the window width.
            UpdateTopPanelLayout(e.NewSize.Width, false);
        }

        /// <summary>
        /// A WPF element can have only one logical parent, so this removes it from a Panel,
        /// ContentControl or Decorator parent before it is placed elsewhere. A null element, or a
        /// parent of any other type, leaves it unchanged.
        /// </summary>
        private static void DetachFromParent(FrameworkElement? element)
        {
            if (element is null) return;

            switch (element.Parent)
            {
                case System.Windows.Controls.Panel panel:
                    panel.Children.Remove(element);
                    break;
                case ContentControl contentControl:
                    contentControl.Content = null;
                    break;
                case Decorator decorator:
                    decorator.Child = null;
                    break;
            }
        }

        // User preference keys
        private const string KeyTopRowHeight    = "NewProj_TopRowHeight";
        private const string KeyColTargetWidth  = "NewProj_ColTargetWidth";
        private const string KeyColImageWidth   = "NewProj_ColImageWidth";
    }
}
