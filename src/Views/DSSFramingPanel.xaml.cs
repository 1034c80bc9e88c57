/*
 * Hosts the Sky View framing screen: a WPF user control that embeds a WebView2 page and drives it
 * through `dssApi` calls sent with `ExecuteJs`. The constructor restores the chosen survey from
 * the settings database, builds a row of controls for each catalog and loads the stored option
 * states. On `Loaded` it re-subscribes to shared catalog-enabled changes and starts the WebView.
 * The WebView's `NavigationCompleted` handler then pushes the catalog registry, overlay, star and
 * filter states to the page and completes `_webViewReadyTcs`. Checkbox and shared-setting changes
 * are saved or forwarded as overlay toggles, and `_webViewReady` decides whether they reach the
 * page at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Services;

namespace JALVOTRO.AstroPM.Views
{
    public partial class DSSFramingPanel : UserControl
    {
        /// <summary>
        /// While true, catalog checkbox changes are not written to settings, so states applied
        /// during loading are not saved back.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Set once the CoreWebView2 exists and navigation has started. It stops
        /// `InitializeWebView` from running twice and gates the `setOverlay` calls in the catalog
        /// handlers.
        /// </summary>
        private bool _webViewReady;
        /// <summary>
        /// Completed at the end of the `NavigationCompleted` handler, so awaiting its `Task` waits
        /// until the page has received its settings.
        /// </summary>
        private readonly TaskCompletionSource _webViewReadyTcs = new();
        /// <summary>
        /// Picks the `NavigationCompleted` branch. When true, observatory settings, field of view
        /// and mosaic are not applied and the preloader is not dismissed there.
        /// </summary>
        private bool _pendingLoadTarget;
        private bool _targetSelected;
        private Models.Telescope? _selectedTelescope;
        private Models.Telescope? _selectedTelescope2;
        private Models.Camera? _selectedCamera;
        private Models.Camera? _selectedCamera2;
        private Models.ObservingSite? _selectedSite;
        private bool _suppressSystemChange;
        private string _fovColor = "#FFFF00";
        private string _fov2Color = "#00FFFF";
        /// <summary>
        /// A mosaic of 1 by 1 means a single frame, and no `setMosaic` call is sent for it.
        /// </summary>
        private int _mosaicH = 1;
        private int _mosaicV = 1;
        /// <summary>
        /// Passed unchanged as the third argument of `dssApi.setMosaic`.
        /// </summary>
        private int _mosaicOverlap = 20;
        private string _selectedSearchName = "";
        private double _minAltitude = 30.0;
        private DateTime _lastSimLocal = DateTime.Now;
        private bool _toolbarOpen = true;
        private bool _timeControlsOpen = true;
        private string _activePanel = "overlays";
        private bool _colorPickerForPrimary;
        private bool _skyViewSmallMode;
        private bool _showMoonAltitude;
        private string? _lastClickedName;
        private double? _lastClickedRaDeg;
        private double? _lastClickedDecDeg;
        private bool _gaiaDownloading;
        private bool _rotationInputFocused;
        private bool _timelineDragging;
        private long _timelineBaseOffsetMs;
        private DateTime _timelineDate;
        private long _lastTimelineUpdateMs;
        private long _currentTimeOffsetMs;
        private bool _timePlaying;
        private bool _updatingDateFields;
        private bool _suppressSuggestions;
        private bool _fullscreenMode;
        private bool _savedToolbarOpen;
        private bool _savedTimeControlsOpen;
        private string? _savedActivePanel;
        private bool _lastHorizonWasDefault;
        private bool _coordBoxUpdating;


        // Per-view Sky View overlay-state key for a catalog id (a leading "cat" is dropped).
        private static string PerViewKey(string catalogId) =>
            "DSS_Opt_Cat" + (catalogId.StartsWith("cat", StringComparison.Ordinal) ? catalogId[3..] : catalogId);


        public DSSFramingPanel()
        {
            // Must run first, because every named control used below is created by it.
            InitializeComponent();

            SurveySelector.ItemsSource = Surveys.Select(s => s.Name).ToList();

            // The context lives only for the survey lookup and is disposed at the end of the
            // block.
            using (var ctx = new LogbookDbContext())
            {
                var savedId = ctx.AppSettings.FirstOrDefault(s => s.Key == "DSS_LastSurveyId")?.Value;
                // No survey id saved yet, so fall back to the older index key. For example, a
                // stored index of 2 resolves to Surveys[3].Id. An index whose successor is past
                // the end of Surveys, or no stored index, leaves savedId null.
                if (savedId == null)
                {
                    // Legacy index key -> resolve to the URL id of (index + 1).
                    var legacyValue = ctx.AppSettings.FirstOrDefault(s => s.Key == "DSS_LastSurveyIndex")?.Value;
                    // Negative or non-numeric stored values are ignored, so `savedId` stays null.
                    if (int.TryParse(legacyValue, out var legacyIdx) && legacyIdx >= 0)
                        savedId = legacyIdx + 1 < Surveys.Length ? Surveys[legacyIdx + 1].Id : null;
                }
                // A saved id that matches no survey gives -1, which selects the first survey
                // below.
                int savedIdx = savedId != null
                    ? Array.FindIndex(Surveys, s => s.Id == savedId)
                    : -1;
                SurveySelector.SelectedIndex = savedIdx >= 0 ? savedIdx : 0;
            }

            // Build one row per catalog in SkyViewCatalogs.All (driven by the registry).
            BuildCatalogsList();

            // These loads run after `BuildCatalogsList`, so the catalog rows and their
            // dictionaries already exist.
            LoadOptionStates();
            LoadFovColors();
            LoadMosaicSettings();
            LoadStarSettings();
            LoadCatalogFilterStates();
            BuildColorSwatches();
            InitDateTimeFields();

            // Keep Sky View's catalog rows synced with Settings > Catalogs.
            CatalogSettings.EnabledChanged += OnSharedCatalogEnabledChanged;
            // The subscription is dropped on unload and restored in `DSSFramingPanel_Loaded`.
            Unloaded += (_, _) => CatalogSettings.EnabledChanged -= OnSharedCatalogEnabledChanged;

            Loaded += DSSFramingPanel_Loaded;

            // Runs each time the panel becomes visible again, not just once, so selectors, field
            // of view and the Stellarium buttons reflect changes made elsewhere.
            IsVisibleChanged += async (_, e) =>
            {
                if (e.NewValue is true)
                {
                    RefreshSelectors();
                    // RefreshSelectors sets the selections with the handlers suppressed, so the
                    // field of view is updated here as the selector handlers would.
                    await UpdateFov();
                    await UpdateSecondaryFov();
                    // The Stellarium import and export buttons appear only when Stellarium is
                    // configured.
                    var vis = SettingsPanel.IsStellariumConfigured() ? Visibility.Visible : Visibility.Collapsed;
                    BtnLoadFromStellarium.Visibility = vis;
                    BtnLoadToStellarium.Visibility = vis;
                    await PushCustomHorizonToJs();
                }
            };
        }

        // Show or hide a catalog's row when its shared enabled state changes (toggled from
        // Settings > Catalogs), and update its Aladin overlay.
        private async void OnSharedCatalogEnabledChanged(object? sender, CatalogEnabledChangedEventArgs e)
        {
            // Catalogs with no row (those not shown in Sky View) are ignored.
            if (!_catalogRows.TryGetValue(e.CatalogId, out var row)) return;
            row.Visibility = e.Enabled ? Visibility.Visible : Visibility.Collapsed;
            // The row is shown or hidden even before the page exists, but overlay calls need the
            // WebView.
            if (!_webViewReady) return;

            if (!e.Enabled)
            {
                await ExecuteJs($"dssApi.setOverlay('{e.CatalogId}', false)");
            }
            else
            {
                // Re-enabling restores the user's own checkbox choice rather than forcing the
                // overlay on. For example, an unchecked catalog becomes visible again with
                // `setOverlay(id, false)`.
                var userChecked = _catalogCheckBoxes.TryGetValue(e.CatalogId, out var cb) && cb.IsChecked == true;
                await ExecuteJs($"dssApi.setOverlay('{e.CatalogId}', {(userChecked ? "true" : "false")})");
                if (userChecked) PushEmbeddedCatalogToJs(e.CatalogId);
            }
        }

        // Build one row per catalog from the registry: [color swatch][visibility checkbox]
        // [filter % label] on the first line, filter slider on the second.
        // Rows live in a single-column StackPanel (CatalogsList).
        private readonly Dictionary<string, FrameworkElement> _catalogRows = new();
        /// <summary>
        /// These four dictionaries are keyed by catalog id and filled together, one entry per built
        /// row.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _catalogCheckBoxes = new();
        private readonly Dictionary<string, Slider> _catalogFilterSliders = new();
        private readonly Dictionary<string, TextBlock> _catalogFilterLabels = new();

        private void BuildCatalogsList()
        {
            // The named control may not exist, in which case no rows are built.
            if (CatalogsList == null) return;
            // Everything is cleared first, so a rebuild replaces the rows instead of adding
            // duplicates.
            CatalogsList.Children.Clear();
            _catalogRows.Clear();
            _catalogCheckBoxes.Clear();
            _catalogFilterSliders.Clear();
            _catalogFilterLabels.Clear();

            foreach (var c in SkyViewCatalogs.All)
            {
                // Skipped catalogs get no entries, so lookups by their id fail in the handlers.
                if (!c.ShowInSkyView) continue;

                var row = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };

                // --- First line: [Swatch][Checkbox] [Filter %] ---
                var line1 = new StackPanel { Orientation = Orientation.Horizontal };

                var swatch = CatalogVisuals.MakeShape(c.Shape, c.Color, 10);
                swatch.VerticalAlignment = VerticalAlignment.Center;
                swatch.Margin = new Thickness(4, 0, 10, 0);
                line1.Children.Add(swatch);

                var fg = new SolidColorBrush(c.Color);
                // Freezing makes the brush immutable, so WPF can share it without change tracking.
                fg.Freeze();

                var cb = new CheckBox
                {
                    Content = c.DisplayName,
                    Foreground = fg,
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Tag = c.Id,
                    Width = 150,
                };
                cb.Checked += SkyCatalogCheck_Changed;
                cb.Unchecked += SkyCatalogCheck_Changed;
                line1.Children.Add(cb);

                // Falls back to 100 % when the catalog has no default filter percentage.
                var defPct = _catalogDefaultFilterPct.TryGetValue(c.Id, out var def) ? def : 100;
                var pctLabel = new TextBlock
                {
                    Text = $"{defPct}%",
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999999")),
                    FontSize = 10,
                    Width = 36,
                    TextAlignment = TextAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                line1.Children.Add(pctLabel);

                row.Children.Add(line1);

                // --- Second line: [Filter slider] ---
                var slider = new Slider
                {
                    Minimum = 0,
                    Maximum = 100,
                    Value = defPct,
                    Tag = c.Id,
                    IsSnapToTickEnabled = true,
                    TickFrequency = 5,
                    Margin = new Thickness(24, 2, 0, 0),
                };
                slider.ValueChanged += CatalogFilter_Changed;
                row.Children.Add(slider);

                // Disabled catalogs are still built and registered but hidden, so the shared
                // setting can show them later without a rebuild.
                if (!CatalogSettings.GetEnabled(c)) row.Visibility = Visibility.Collapsed;

                CatalogsList.Children.Add(row);
                _catalogRows[c.Id] = row;
                _catalogCheckBoxes[c.Id] = cb;
                _catalogFilterSliders[c.Id] = slider;
                _catalogFilterLabels[c.Id] = pctLabel;
            }
        }

        /// <summary>
        /// Persists the per-view state, toggles the overlay on the page and, when checked, sends an
        /// embedded catalogue's objects.
        /// </summary>
        private async void SkyCatalogCheck_Changed(object? sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox cb) return;
            if (cb.Tag is not string tag) return;
            var isChecked = cb.IsChecked == true;

            if (!_loading)
            {
                // The setting key comes from `PerViewKey`. For example, tag "catXYZ" is saved as
                // "DSS_Opt_CatXYZ", and tag "abc" as "DSS_Opt_Catabc".
                SaveSetting(PerViewKey(tag), isChecked.ToString());
            }

            // Before the WebView is ready the change is only saved, not sent to the page.
            if (_webViewReady)
                await ExecuteJs($"dssApi.setOverlay('{tag}', {(isChecked ? "true" : "false")})");
            // An embedded catalogue's objects come from the program, so they are sent when it is
            // switched on.
            if (isChecked) PushEmbeddedCatalogToJs(tag);
        }

        private async void DSSFramingPanel_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshSelectors();
            // The main window swaps this panel out (which unloads it and drops the subscription) to
            // show Settings, so it subscribes again here, once, and takes up the switches made meanwhile.
            CatalogSettings.EnabledChanged -= OnSharedCatalogEnabledChanged;
            CatalogSettings.EnabledChanged += OnSharedCatalogEnabledChanged;
            // Reconciles rows with the shared enabled state. Only rows whose visibility disagrees
            // are passed to the change handler, with a null sender.
            foreach (var c in SkyViewCatalogs.All.Where(c => _catalogRows.ContainsKey(c.Id)))
            {
                bool enabled = CatalogSettings.GetEnabled(c);
                if ((_catalogRows[c.Id].Visibility == Visibility.Visible) != enabled)
                    OnSharedCatalogEnabledChanged(null, new CatalogEnabledChangedEventArgs { CatalogId = c.Id, Enabled = enabled });
            }
            // Runs after the selectors are refreshed and the rows reconciled. `InitializeWebView`
            // returns at once once the WebView is ready.
            await InitializeWebView();

            var window = Window.GetWindow(this);
            if (window != null)
            {
                // The toolbar layout follows the window's width, and it is applied once now for
                // the current size.
                window.SizeChanged += (_, _) => UpdateSkyViewToolbarLayout(window.ActualWidth);
                UpdateSkyViewToolbarLayout(window.ActualWidth);
            }
        }

        private async Task InitializeWebView()
        {
            // Prevents creating a second environment or navigation after the first succeeded.
            if (_webViewReady) return;
            try
            {
                var userDataFolder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "JALVOTRO Astronomy", "AstroPM", "WebView2");
                // A null browser folder makes WebView2 use the installed runtime. Its profile data
                // goes in a folder under the user's local application data.
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await SkyWebView.EnsureCoreWebView2Async(env);

                // Register a virtual-host mapping for the Assets folder next to the executable.
                string exeDir = System.IO.Path.GetDirectoryName(Environment.ProcessPath)
                                ?? AppDomain.CurrentDomain.BaseDirectory;
                var assetsDir = System.IO.Path.Combine(exeDir, "Assets");
                // Maps the host "starlog.local" onto the Assets folder, so the `Navigate` call
                // below serves dss_framing.html from disk.
                SkyWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "starlog.local", assetsDir, CoreWebView2HostResourceAccessKind.Allow);

                // Listen for page messages before navigating.
                SkyWebView.CoreWebView2.WebMessageReceived += WebView_MessageReceived;
                // Hides the browser's own right-click menu in the page.
                SkyWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                SkyWebView.CoreWebView2.Navigate("https://starlog.local/dss_framing.html");

                // Set before the page finishes loading, so calls sent from now on may reach the
                // page before it is ready.
                _webViewReady = true;

                SkyWebView.CoreWebView2.NavigationCompleted += async (_, _) =>
                {
                    // Hides every Aladin element outside the aladin-lite-div container, and hides
                    // Aladin's built-in controls, labels, logo, field-of-view and box widgets
                    // inside it.
                    await ExecuteJs(@"
                    document.querySelectorAll('[class*=""aladin-""]').forEach(function(el) {
                        var div = document.getElementById('aladin-lite-div');
                        if (el !== div && !div.contains(el)) { el.style.display = 'none'; }
                    });
                    var aladinDiv = document.getElementById('aladin-lite-div');
                    if (aladinDiv) {
                        aladinDiv.querySelectorAll('.aladin-fov, .aladin-box, .aladin-logoContainer, [class*=""aladin-""][class*=""-control""], [class*=""aladin-""][class*=""-label""]').forEach(function(el) {
                            el.style.display = 'none';
                            el.style.visibility = 'hidden';
                        });
                    }
                ");
                    // The registry goes to the page before any overlay or filter state that refers
                    // to catalog ids.
                    await InjectCatalogRegistry();

                    // A pending target load skips observatory, field-of-view and mosaic setup and
                    // leaves the preloader up, showing "Loading target...".
                    if (_pendingLoadTarget)
                    {
                        await ExecuteJs("dssApi.setPreloaderStatus('Loading target...')");
                        await ApplySavedOverlayStates();
                        await ApplyStarSettings();
                        await ApplyCatalogFilterStates();
                        DrawTimeline();
                    }
                    else
                    {
                        await ExecuteJs("dssApi.setPreloaderStatus('Applying observatory settings...')");
                        await ApplyObservatorySettings();
                        await ExecuteJs("dssApi.setPreloaderStatus('Configuring field of view...')");
                        await UpdateFov();
                        // Sent only for more than one tile. For example, a 2 by 1 mosaic with the
                        // default overlap sends `setMosaic(2, 1, 20)`.
                        if (_mosaicH > 1 || _mosaicV > 1)
                            await ExecuteJs($"dssApi.setMosaic({_mosaicH}, {_mosaicV}, {_mosaicOverlap})");
                        await ExecuteJs("dssApi.setPreloaderStatus('Loading overlays...')");
                        await ApplySavedOverlayStates();
                        await ApplyStarSettings();
                        await ApplyCatalogFilterStates();
                        DrawTimeline();
                        await Task.Delay(100);
                        await ExecuteJs("dssApi.dismissPreloader()");
                    }
                    // `TrySetResult` is used because the handler runs on every navigation, but the
                    // task can complete only once.
                    _webViewReadyTcs.TrySetResult();
                };
            }
            catch (Exception) { /* INTENTIONAL: WebView may not be available; swallow silently to avoid blocking app. */ }
        }
    }
}
