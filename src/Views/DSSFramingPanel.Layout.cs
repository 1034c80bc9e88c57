/*
 * Builds the panel's whole WPF visual tree in code rather than markup. Every control is a field
 * created by its initializer, so all of them exist before InitializeComponent runs and before any
 * handler reads them. InitializeComponent puts the toolbar from BuildToolbar in an auto-height top
 * row and a five-column main area below it: sky view, filters, options, survey and the tab strip.
 * Each Build method attaches event handlers to its controls and returns the subtree that the
 * caller places. The small Row, Vertical, AddChildren, SmallButton and PlaceInGrid helpers do the
 * nesting. A WPF element can have only one parent, so each field is added to the tree once, and
 * the whole build must run only once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Wpf;

namespace JALVOTRO.AstroPM.Views
{
    public partial class DSSFramingPanel : UserControl
    {
        // ─────────────────────────────────────────────────────────────────
        //  Toolbar elements
        // ─────────────────────────────────────────────────────────────────
        internal Border TopToolbarBorder = new();
        /// <summary>
        /// Its content is ToolbarChevron, assigned in BuildToolbar. Its click goes to
        /// ToolbarToggle_Click.
        /// </summary>
        internal Button ToolbarToggleBtn = new();
        /// <summary>
        /// Starts as an up-pointing glyph. The field is kept so that the glyph can be changed
        /// through it without rebuilding the button.
        /// </summary>
        internal TextBlock ToolbarChevron = new() { Text = "▲" };
        internal Grid ToolbarContent = new();
        internal Grid SearchPositionSection = new();
        internal TextBox SearchBox = new() { Width = 180 };
        /// <summary>
        /// Holds SearchSuggestions and is anchored to SearchBox in BuildToolbar. A popup draws its
        /// content in its own window, so keeping it inside the search stack gives it a parent
        /// without using layout space.
        /// </summary>
        internal Popup SearchPopup = new();
        internal ListBox SearchSuggestions = new();
        /// <summary>
        /// The six coordinate boxes share the same width and margin. They form two rows of three in
        /// the search section, and all six use one TextChanged handler and one GotFocus handler.
        /// </summary>
        internal TextBox RaHBox = new() { Width = 40, Margin = new Thickness(1) };
        internal TextBox RaMBox = new() { Width = 40, Margin = new Thickness(1) };
        internal TextBox RaSBox = new() { Width = 40, Margin = new Thickness(1) };
        internal TextBox DecDBox = new() { Width = 40, Margin = new Thickness(1) };
        internal TextBox DecMBox = new() { Width = 40, Margin = new Thickness(1) };
        internal TextBox DecSBox = new() { Width = 40, Margin = new Thickness(1) };
        internal StackPanel ToolbarCenterStack = new();
        internal StackPanel LocationSection = new();
        internal ComboBox ImagingSystemSelector = new();
        internal ComboBox ObservatorySelector = new();
        internal Button LoadHorizonBtn = new() { Content = "Load horizon…" };
        /// <summary>
        /// Starts collapsed. It holds the three horizon sliders, each followed by its label.
        /// </summary>
        internal StackPanel HorizonAdjustPanel = new() { Visibility = Visibility.Collapsed };
        /// <summary>
        /// No Value is set, so this slider and the two below start at the default 0, which is the
        /// centre of each symmetric range.
        /// </summary>
        internal Slider HorizonRotSlider = new() { Minimum = -180, Maximum = 180 };
        internal TextBlock HorizonRotLabel = new();
        internal Slider HorizonShiftSlider = new() { Minimum = -20, Maximum = 20 };
        internal TextBlock HorizonShiftLabel = new();
        internal Slider HorizonBrightSlider = new() { Minimum = -1, Maximum = 1 };
        internal TextBlock HorizonBrightLabel = new();
        internal Border SepLocEquip = new();
        internal StackPanel EquipmentSection = new();
        internal ComboBox TelescopeSelector = new();
        internal ComboBox CameraSelector = new();
        /// <summary>
        /// A small 18 by 18 colour square. A left click on it goes to FovColorChip_Click rather
        /// than to a button Click.
        /// </summary>
        internal Border FovColorChip = new() { Width = 18, Height = 18, Margin = new Thickness(4, 2, 4, 2), BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray };
        internal CheckBox SecondSetupCheck = new();
        /// <summary>
        /// The second-setup selectors and colour chip start disabled and dimmed to 0.4 opacity.
        /// This matches SecondSetupCheck, which starts unchecked.
        /// </summary>
        internal ComboBox Telescope2Selector = new() { IsEnabled = false, Opacity = 0.4 };
        internal ComboBox Camera2Selector = new() { IsEnabled = false, Opacity = 0.4 };
        internal Border Fov2ColorChip = new() { Width = 18, Height = 18, Margin = new Thickness(4, 2, 4, 2), BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray, IsEnabled = false, Opacity = 0.4 };
        internal Border SepEquipFov = new();
        internal StackPanel FieldOfViewSection = new();
        internal TextBlock FovInfoLine1 = new();
        internal TextBlock FovInfoLine2 = new();
        internal TextBlock FovInfoLine3 = new();
        /// <summary>
        /// Starts collapsed, unlike the three FovInfoLine blocks above it.
        /// </summary>
        internal TextBlock Fov2InfoLabel = new() { Visibility = Visibility.Collapsed };
        /// <summary>
        /// Covers a full turn of 0 to 360. RotationInput beside it allows typed entry, and the ↺
        /// button after it calls ResetRotation_Click.
        /// </summary>
        internal Slider RotationSlider = new() { Minimum = 0, Maximum = 360 };
        internal TextBox RotationInput = new() { Width = 60 };
        internal Border SepFovMosaic = new();
        internal StackPanel MosaicSection = new();
        /// <summary>
        /// Each mosaic box sits between its own minus and plus buttons. Each of the six buttons has
        /// its own click handler.
        /// </summary>
        internal TextBox MosaicHInput = new() { Width = 40, Margin = new Thickness(1) };
        internal TextBox MosaicVInput = new() { Width = 40, Margin = new Thickness(1) };
        internal TextBox MosaicOverlapInput = new() { Width = 40, Margin = new Thickness(1) };
        internal StackPanel RightButtonsPanel = new();
        internal Button BtnStartNewProject = new() { Content = "Start new project" };
        internal Button BtnFullscreen = new();
        internal TextBlock FullscreenIcon = new() { Text = "⛶" };
        internal Button BtnLoadFromStellarium = new();
        internal TextBlock BtnLoadFromStellariumText = new() { Text = "Load from Stellarium" };
        internal Button BtnLoadToStellarium = new();
        internal TextBlock BtnLoadToStellariumText = new() { Text = "Send to Stellarium" };
        /// <summary>
        /// Starts collapsed, so the wide toolbar layout is the one shown first.
        /// </summary>
        internal Grid ToolbarSmallRow = new() { Visibility = Visibility.Collapsed };
        /// <summary>
        /// The five tabs get headers in BuildToolbar, but no tab content is assigned in this layout
        /// code.
        /// </summary>
        internal TabControl ToolbarTabs = new();
        internal TabItem TabSearch = new();
        internal TabItem TabLocation = new();
        internal TabItem TabEquipment = new();
        internal TabItem TabFOV = new();
        internal TabItem TabMosaic = new();
        /// <summary>
        /// Placed in the auto-width right column of ToolbarSmallRow. No children are added to it
        /// here.
        /// </summary>
        internal StackPanel SmallViewButtonsHost = new();

        // ─────────────────────────────────────────────────────────────────
        //  Sky view and side panel columns
        // ─────────────────────────────────────────────────────────────────
        internal ColumnDefinition FiltersColumn = new() { Width = new GridLength(0) };
        /// <summary>
        /// At start only the options column has width (220), while the filters and survey columns
        /// are 0. This matches FiltersPanel and SurveyPanel starting collapsed.
        /// </summary>
        internal ColumnDefinition OptionsColumn = new() { Width = new GridLength(220) };
        internal ColumnDefinition SurveyColumn = new() { Width = new GridLength(0) };
        internal WebView2 SkyWebView = new();
        /// <summary>
        /// Shares the sky host's grid cell with SkyWebView and is added after it. It holds the
        /// spinner and the two status texts.
        /// </summary>
        internal Border WpfPreloaderOverlay = new();
        /// <summary>
        /// The spinner border's RenderTransform, with its origin at the centre (0.5, 0.5). Changing
        /// Angle turns the ring about its middle instead of its top-left corner.
        /// </summary>
        internal RotateTransform SkyViewSpinnerRotation = new();
        internal TextBlock WpfPreloaderStatus = new();
        internal TextBlock WpfPreloaderDetail = new();
        internal StackPanel RightTabStrip = new();
        /// <summary>
        /// Starts collapsed. It runs the same BtnFullscreen_Click handler as the toolbar's
        /// fullscreen button.
        /// </summary>
        internal Button BtnExitFullscreen = new() { Visibility = Visibility.Collapsed };
        internal StackPanel TabButtonsPanel = new();
        internal Button TabSurvey = new();
        internal Button TabFilters = new();
        internal Button TabOptions = new();

        // ─────────────────────────────────────────────────────────────────
        //  Filters panel
        // ─────────────────────────────────────────────────────────────────
        internal Border FiltersPanel = new() { Visibility = Visibility.Collapsed };
        /// <summary>
        /// No children are added to this list here. It sits at the top of the filters panel, above
        /// the two catalog checkboxes.
        /// </summary>
        internal StackPanel CatalogsList = new();
        internal CheckBox OptCatShowNames = new();
        internal CheckBox OptCatAngularSize = new();
        /// <summary>
        /// Snapping with TickFrequency 1 limits values to whole numbers from 1 to 60, starting at
        /// 10.
        /// </summary>
        internal Slider SliderAngularSizeMaxFov = new() { Minimum = 1, Maximum = 60, Value = 10, IsSnapToTickEnabled = true, TickFrequency = 1 };
        internal TextBlock TxtAngularSizeMaxFov = new();

        // ─────────────────────────────────────────────────────────────────
        //  Survey panel
        // ─────────────────────────────────────────────────────────────────
        internal Border SurveyPanel = new() { Visibility = Visibility.Collapsed };
        internal ComboBox SurveySelector = new();
        /// <summary>
        /// Brightness, contrast and saturation all run from 0 to 3 and start at 1.0. Each has its
        /// own ↺ reset button, and a shared Reset button follows them.
        /// </summary>
        internal Slider BrightnessSlider = new() { Minimum = 0, Maximum = 3, Value = 1.0 };
        internal TextBlock BrightnessLabel = new();
        internal Slider ContrastSlider = new() { Minimum = 0, Maximum = 3, Value = 1.0 };
        internal TextBlock ContrastLabel = new();
        internal Slider SaturationSlider = new() { Minimum = 0, Maximum = 3, Value = 1.0 };
        internal TextBlock SaturationLabel = new();
        internal StackPanel StarSettingsPanel = new();
        internal StackPanel StarRenderPanel = new();
        /// <summary>
        /// Starts at 1.0 within a range of 0.3 to 8.
        /// </summary>
        internal Slider StarBrightnessSlider = new() { Minimum = 0.3, Maximum = 8, Value = 1.0 };
        internal TextBlock StarBrightnessLabel = new();
        /// <summary>
        /// Snapping is not enabled, so the starting value of 1.3 holds, and dragging can give any
        /// fractional value from 1 to 8.
        /// </summary>
        internal Slider StarSizeSlider = new() { Minimum = 1, Maximum = 8, Value = 1.3 };
        internal TextBlock StarSizeLabel = new();
        /// <summary>
        /// No snapping either, so values between 3 and 17 can be fractional. It is the only star
        /// slider with no reset button.
        /// </summary>
        internal Slider StarCountSlider = new() { Minimum = 3, Maximum = 17, Value = 8 };
        internal TextBlock StarCountLabel = new();
        /// <summary>
        /// Starts at its minimum of -2. HipNameSlider shares the -2 to 11 range but starts at 1.0.
        /// </summary>
        internal Slider StarNameSlider = new() { Minimum = -2, Maximum = 11, Value = -2 };
        internal TextBlock StarNameLabel = new();
        internal Slider HipNameSlider = new() { Minimum = -2, Maximum = 11, Value = 1.0 };
        internal TextBlock HipNameLabel = new();
        internal StackPanel MilkyWayRow = new();
        internal CheckBox OptMilkyWay = new();
        /// <summary>
        /// Starts at 0.4 within 0 to 3. Its reset button calls ResetMwBrightness_Click.
        /// </summary>
        internal Slider MwBrightnessSlider = new() { Minimum = 0, Maximum = 3, Value = 0.4 };
        internal TextBlock MwBrightnessLabel = new();
        internal CheckBox OptStarConstellations = new();
        internal TextBlock StarStatsNamed = new();
        internal TextBlock StarStatsHIP = new();
        internal TextBlock StarStatsGaia = new();
        internal TextBlock StarStatsVisible = new();
        internal TextBlock StarStatsTotal = new();
        internal TextBlock GaiaCatalogStatus = new();
        internal Button GaiaDownloadBtn = new();
        /// <summary>
        /// An 8-pixel bar that starts collapsed, below GaiaDownloadBtn in the star settings.
        /// </summary>
        internal ProgressBar GaiaDownloadProgress = new() { Height = 8, Visibility = Visibility.Collapsed };
        internal TextBlock GaiaDownloadStatus = new();

        // ─────────────────────────────────────────────────────────────────
        //  Options panel
        // ─────────────────────────────────────────────────────────────────
        internal Border OptionsPanel = new();
        /// <summary>
        /// All six project checkboxes send both Checked and Unchecked to ProjectOverlay_Changed.
        /// </summary>
        internal CheckBox ProjPlanning = new();
        internal CheckBox ProjActive = new();
        internal CheckBox ProjDraft = new();
        internal CheckBox ProjFavorites = new();
        internal CheckBox ProjUnfinished = new();
        internal CheckBox ProjCompleted = new();
        /// <summary>
        /// These thirteen overlay checkboxes, from OptEquatorialGrid through OptPlanets, share
        /// OverlayOption_Changed for both states.
        /// </summary>
        internal CheckBox OptEquatorialGrid = new();
        internal CheckBox OptAltAzGrid = new();
        internal CheckBox OptEclipticLine = new();
        internal CheckBox OptGalacticPlane = new();
        internal CheckBox OptHorizon = new();
        internal CheckBox OptCustomHorizon = new();
        internal CheckBox OptMeridian = new();
        internal CheckBox OptZenith = new();
        internal CheckBox OptHeatmap = new();
        /// <summary>
        /// Whole range 0 to 90, starting at 30. No snapping, so values can be fractional. It sits
        /// just after the heatmap checkbox in the options panel.
        /// </summary>
        internal Slider AltitudeSlider = new() { Minimum = 0, Maximum = 90, Value = 30 };
        internal TextBlock AltitudeLabel = new();
        internal CheckBox OptSunMarker = new();
        internal CheckBox OptDaylightSky = new();
        internal CheckBox OptMoonMarker = new();
        internal CheckBox OptPlanets = new();
        internal Button TimeControlsToggleBtn = new();
        /// <summary>
        /// Starts as a down-pointing glyph and is the content of TimeControlsToggleBtn.
        /// TimeControlsContent has no visibility set here, so it starts visible.
        /// </summary>
        internal TextBlock TimeControlsChevron = new() { Text = "▼" };
        internal StackPanel TimeControlsContent = new();
        /// <summary>
        /// The year, month and day boxes are each 38 wide. Each is followed by its own up and down
        /// buttons.
        /// </summary>
        internal TextBox DateYearBox = new() { Width = 38 };
        internal TextBox DateMonthBox = new() { Width = 38 };
        internal TextBox DateDayBox = new() { Width = 38 };
        internal TextBlock TimeLabel = new();
        internal Button TimePlayBtn = new();
        internal Button BtnMoonAltitude = new();
        /// <summary>
        /// The path data draws two arcs between the same top and bottom points, an outer one of
        /// radius 6 and an inner ellipse of 4.5 by 6. The area between them is a crescent in a 12
        /// by 12 box. Geometry.Parse runs when the field is created.
        /// </summary>
        internal Path MoonIconPath = new() { Data = Geometry.Parse("M6,0 A6,6 0 1 0 6,12 A4.5,6 0 1 1 6,0 Z"), Fill = Brushes.LightGray, Width = 12, Height = 12, Margin = new Thickness(0, 0, 4, 0) };
        internal TextBlock MoonLabelText = new();
        internal Grid TimelineContainer = new() { Height = 60 };
        /// <summary>
        /// ClipToBounds hides anything drawn past the 60-pixel strip. The transparent background,
        /// unlike a null one, makes empty areas of the canvas hit-testable, so the mouse handlers
        /// fire anywhere on it.
        /// </summary>
        internal Canvas TimelineCanvas = new() { Height = 60, ClipToBounds = true, Background = Brushes.Transparent };

        // ─────────────────────────────────────────────────────────────────
        //  FoV colour picker
        // ─────────────────────────────────────────────────────────────────
        internal Popup ColorPickerPopup = new();
        /// <summary>
        /// The popup's only child. The popup is added to the root grid in InitializeComponent,
        /// which gives it a parent.
        /// </summary>
        internal WrapPanel ColorSwatchPanel = new();

        /// <summary>
        /// Builds the panel's visual tree and hooks every control to its handler.
        /// </summary>
        public void InitializeComponent()
        {
            var mainArea = new Grid();
            mainArea.ColumnDefinitions.Add(new ColumnDefinition());
            mainArea.ColumnDefinitions.Add(FiltersColumn);
            mainArea.ColumnDefinitions.Add(OptionsColumn);
            mainArea.ColumnDefinitions.Add(SurveyColumn);
            mainArea.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var skyHost = BuildSkyView();
            PlaceInGrid(mainArea, skyHost, 0, 0);
            PlaceInGrid(mainArea, BuildFiltersPanel(), 0, 1);
            PlaceInGrid(mainArea, BuildOptionsPanel(), 0, 2);
            PlaceInGrid(mainArea, BuildSurveyPanel(), 0, 3);
            PlaceInGrid(mainArea, BuildRightTabStrip(), 0, 4);

            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());
            PlaceInGrid(root, BuildToolbar(), 0, 0);
            PlaceInGrid(root, mainArea, 1, 0);

            ColorPickerPopup.Child = ColorSwatchPanel;
            root.Children.Add(ColorPickerPopup);

            SetResourceReference(BackgroundProperty, "ThemePanelBg");
            SetResourceReference(ForegroundProperty, "ThemeTextPrimary");
            Content = root;
        }

        // ─────────────────────────────────────────────────────────────────
        //  Toolbar
        // ─────────────────────────────────────────────────────────────────
        private UIElement BuildToolbar()
        {
            ToolbarToggleBtn.Content = ToolbarChevron;
            ToolbarToggleBtn.Click += ToolbarToggle_Click;

            // Search and coordinate entry
            SearchBox.KeyDown += SearchBox_KeyDown;
            SearchBox.TextChanged += SearchBox_TextChanged;
            SearchBox.LostFocus += SearchBox_LostFocus;
            // The preview (tunnelling) event reaches the list before its items, so the handler
            // sees the release even if an item handles the bubbling event.
            SearchSuggestions.PreviewMouseLeftButtonUp += SearchSuggestions_MouseUp;
            SearchSuggestions.KeyDown += SearchSuggestions_KeyDown;
            // Popup placement defaults to Bottom, so the suggestions open directly under the
            // search box.
            SearchPopup.PlacementTarget = SearchBox;
            SearchPopup.Child = SearchSuggestions;

            foreach (var coordBox in new[] { RaHBox, RaMBox, RaSBox, DecDBox, DecMBox, DecSBox })
            {
                coordBox.TextChanged += CoordBox_TextChanged;
                coordBox.GotFocus += CoordBox_GotFocus;
            }

            // Stacked top to bottom: the search row, the suggestions popup, the target text with
            // three lookup buttons, then the RA row and the Dec row.
            SearchPositionSection.Children.Add(Vertical(
                Row(SearchBox, SmallButton("Search", BtnSearch_Click)),
                SearchPopup,
                Row(TargetHudText, SmallButton("Web", BtnSearchWeb_Click), SmallButton("AstroBin", BtnAstrobin_Click),
                    SmallButton("SIMBAD", BtnSimbad_Click)),
                Row(RaHBox, RaMBox, RaSBox),
                Row(DecDBox, DecMBox, DecSBox)));

            // Location
            ImagingSystemSelector.SelectionChanged += ImagingSystemSelector_Changed;
            ObservatorySelector.SelectionChanged += ObservatorySelector_Changed;
            LoadHorizonBtn.Click += LoadHorizon_Click;
            HorizonRotSlider.ValueChanged += HorizonRot_Changed;
            HorizonShiftSlider.ValueChanged += HorizonShift_Changed;
            HorizonBrightSlider.ValueChanged += HorizonBright_Changed;
            // The three horizon sliders are added to the collapsed adjust panel, which is then the
            // last item in LocationSection.
            AddChildren(HorizonAdjustPanel,
                HorizonRotSlider, HorizonRotLabel,
                HorizonShiftSlider, HorizonShiftLabel,
                HorizonBrightSlider, HorizonBrightLabel);
            AddChildren(LocationSection,
                ImagingSystemSelector, ObservatorySelector, LoadHorizonBtn, HorizonAdjustPanel);

            // Equipment
            TelescopeSelector.SelectionChanged += TelescopeSelector_Changed;
            CameraSelector.SelectionChanged += CameraSelector_Changed;
            FovColorChip.MouseLeftButtonDown += FovColorChip_Click;
            SecondSetupCheck.Content = "Second setup";
            // Checked and Unchecked go to one handler, so that handler must read IsChecked to tell
            // the two apart.
            SecondSetupCheck.Checked += SecondSetupCheck_Changed;
            SecondSetupCheck.Unchecked += SecondSetupCheck_Changed;
            Telescope2Selector.SelectionChanged += Telescope2Selector_Changed;
            Camera2Selector.SelectionChanged += Camera2Selector_Changed;
            Fov2ColorChip.MouseLeftButtonDown += Fov2ColorChip_Click;
            // The first setup's selectors and chip come first, then the checkbox, then the second
            // setup's dimmed controls.
            AddChildren(EquipmentSection,
                TelescopeSelector, CameraSelector, FovColorChip,
                SecondSetupCheck, Telescope2Selector, Camera2Selector, Fov2ColorChip);

            // Field of view
            RotationSlider.ValueChanged += RotationSlider_Changed;
            RotationInput.KeyDown += RotationInput_KeyDown;
            RotationInput.LostFocus += RotationInput_LostFocus;
            // Sets the flag to true whenever the box gains focus. This layout code never sets it
            // back to false.
            RotationInput.GotFocus += (_, _) => _rotationInputFocused = true;
            AddChildren(FieldOfViewSection,
                FovInfoLine1, FovInfoLine2, FovInfoLine3, Fov2InfoLabel,
                RotationSlider,
                Row(RotationInput, SmallButton("\u21BA", ResetRotation_Click)));

            // Mosaic
            AddChildren(MosaicSection,
                Row(SmallButton("-", MosaicHMinus_Click), MosaicHInput, SmallButton("+", MosaicHPlus_Click)),
                Row(SmallButton("-", MosaicVMinus_Click), MosaicVInput, SmallButton("+", MosaicVPlus_Click)),
                Row(SmallButton("-", MosaicOverlapMinus_Click), MosaicOverlapInput, SmallButton("+", MosaicOverlapPlus_Click)));

            // Lays the four sections out side by side. Each Sep border sits between two
            // neighbouring sections.
            ToolbarCenterStack.Orientation = Orientation.Horizontal;
            AddChildren(ToolbarCenterStack,
                LocationSection, SepLocEquip,
                EquipmentSection, SepEquipFov,
                FieldOfViewSection, SepFovMosaic,
                MosaicSection);

            // Right-hand buttons
            BtnStartNewProject.Click += BtnStartNewProject_Click;
            BtnFullscreen.Content = FullscreenIcon;
            BtnFullscreen.Click += BtnFullscreen_Click;
            // The button content is the TextBlock field rather than a string, so the label can be
            // changed later through BtnLoadFromStellariumText.
            BtnLoadFromStellarium.Content = BtnLoadFromStellariumText;
            BtnLoadFromStellarium.Click += BtnLoadFromStellarium_Click;
            BtnLoadToStellarium.Content = BtnLoadToStellariumText;
            BtnLoadToStellarium.Click += BtnLoadToStellarium_Click;
            AddChildren(RightButtonsPanel,
                BtnStartNewProject, BtnFullscreen, BtnLoadFromStellarium, BtnLoadToStellarium);

            // Small-view tab row
            TabSearch.Header = "Search";
            TabLocation.Header = "Location";
            TabEquipment.Header = "Equipment";
            TabFOV.Header = "FoV";
            TabMosaic.Header = "Mosaic";
            ToolbarTabs.Items.Add(TabSearch);
            ToolbarTabs.Items.Add(TabLocation);
            ToolbarTabs.Items.Add(TabEquipment);
            ToolbarTabs.Items.Add(TabFOV);
            ToolbarTabs.Items.Add(TabMosaic);
            // The tab control takes the star column and fills the remaining width.
            // SmallViewButtonsHost keeps its natural width on the right.
            ToolbarSmallRow.ColumnDefinitions.Add(new ColumnDefinition());
            ToolbarSmallRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            PlaceInGrid(ToolbarSmallRow, ToolbarTabs, 0, 0);
            PlaceInGrid(ToolbarSmallRow, SmallViewButtonsHost, 0, 1);

            // Only row 0 is filled here; the second auto row stays empty. The search section and
            // right buttons keep their natural widths, and the centre stack gets the star column
            // between them.
            ToolbarContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            ToolbarContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            ToolbarContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ToolbarContent.ColumnDefinitions.Add(new ColumnDefinition());
            ToolbarContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            PlaceInGrid(ToolbarContent, SearchPositionSection, 0, 0);
            PlaceInGrid(ToolbarContent, ToolbarCenterStack, 0, 1);
            PlaceInGrid(ToolbarContent, RightButtonsPanel, 0, 2);

            var toolbarDock = new DockPanel();
            // DockPanel's last child fills the remaining space by default, so the toggle must be
            // docked right and added first. Otherwise it would be the filling child.
            DockPanel.SetDock(ToolbarToggleBtn, Dock.Right);
            toolbarDock.Children.Add(ToolbarToggleBtn);
            // The small-view tab row stands beside the wide toolbar content, not inside it, so
            // collapsing one in small mode leaves the other visible.
            toolbarDock.Children.Add(Vertical(ToolbarContent, ToolbarSmallRow));
            // The border wraps the whole toolbar and is placed in the root grid's top auto row.
            TopToolbarBorder.Child = toolbarDock;
            return TopToolbarBorder;
        }

        // ─────────────────────────────────────────────────────────────────
        //  Sky view with preloader overlay
        // ─────────────────────────────────────────────────────────────────
        private UIElement BuildSkyView()
        {
            // A 24-pixel border with a corner radius of 12, half its size, draws a circle with a
            // 2-pixel white ring.
            var spinner = new Border
            {
                Width = 24,
                Height = 24,
                BorderThickness = new Thickness(2),
                BorderBrush = Brushes.White,
                CornerRadius = new CornerRadius(12),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = SkyViewSpinnerRotation
            };
            // Centred in both directions, so the spinner and its two status lines float in the
            // middle of the sky area.
            var overlayContent = Vertical(spinner, WpfPreloaderStatus, WpfPreloaderDetail);
            overlayContent.HorizontalAlignment = HorizontalAlignment.Center;
            overlayContent.VerticalAlignment = VerticalAlignment.Center;
            WpfPreloaderOverlay.Child = overlayContent;

            // Both children share the single cell. The overlay is added second, so it comes later
            // in the grid's z-order.
            var skyHost = new Grid();
            skyHost.Children.Add(SkyWebView);
            skyHost.Children.Add(WpfPreloaderOverlay);
            return skyHost;
        }

        private UIElement BuildRightTabStrip()
        {
            // Points at BtnFullscreen_Click, the same handler as the toolbar's fullscreen button,
            // so one handler serves both buttons.
            BtnExitFullscreen.Content = "Exit full screen";
            BtnExitFullscreen.Click += BtnFullscreen_Click;

            TabSurvey.Content = "Survey";
            // These tab buttons open the side panels; ShowSidebarPanel sets each panel's column
            // width (0 when hidden), so a hidden panel gives its width back to the sky view.
            TabSurvey.Click += SurveyToggleBtn_Click;
            TabFilters.Content = "Filters";
            TabFilters.Click += FiltersToggleBtn_Click;
            TabOptions.Content = "Options";
            TabOptions.Click += OptionsToggleBtn_Click;
            // The three tab buttons are grouped in their own panel below the exit-fullscreen
            // button.
            AddChildren(TabButtonsPanel, TabSurvey, TabFilters, TabOptions);

            AddChildren(RightTabStrip, BtnExitFullscreen, TabButtonsPanel);
            return RightTabStrip;
        }

        // ─────────────────────────────────────────────────────────────────
        //  Filters panel
        // ─────────────────────────────────────────────────────────────────
        private UIElement BuildFiltersPanel()
        {
            OptCatShowNames.Content = "Show names";
            // Both catalog checkboxes send Checked and Unchecked to one handler per box.
            OptCatShowNames.Checked += CatalogShowNames_Changed;
            OptCatShowNames.Unchecked += CatalogShowNames_Changed;
            OptCatAngularSize.Content = "Angular size";
            OptCatAngularSize.Checked += CatalogAngularSize_Changed;
            OptCatAngularSize.Unchecked += CatalogAngularSize_Changed;
            SliderAngularSizeMaxFov.ValueChanged += AngularSizeMaxFov_Changed;

            // The catalog list comes first, then the two checkboxes, then the max-FoV slider and
            // its label text.
            FiltersPanel.Child = Vertical(
                CatalogsList, OptCatShowNames, OptCatAngularSize,
                SliderAngularSizeMaxFov, TxtAngularSizeMaxFov);
            return FiltersPanel;
        }

        // ─────────────────────────────────────────────────────────────────
        //  Survey panel
        // ─────────────────────────────────────────────────────────────────
        private UIElement BuildSurveyPanel()
        {
            SurveySelector.SelectionChanged += SurveySelector_Changed;
            // Each of the three tile sliders has its own ValueChanged handler and its own reset
            // handler.
            BrightnessSlider.ValueChanged += BrightnessSlider_Changed;
            ContrastSlider.ValueChanged += ContrastSlider_Changed;
            SaturationSlider.ValueChanged += SaturationSlider_Changed;

            // Star rendering
            StarBrightnessSlider.ValueChanged += StarBrightness_Changed;
            StarSizeSlider.ValueChanged += StarSize_Changed;
            StarCountSlider.ValueChanged += StarCount_Changed;
            StarNameSlider.ValueChanged += StarName_Changed;
            HipNameSlider.ValueChanged += HipName_Changed;
            // Each slider comes before its label row. Every row except the star count's pairs the
            // label with a ↺ reset button.
            AddChildren(StarRenderPanel,
                StarBrightnessSlider, Row(StarBrightnessLabel, SmallButton("\u21BA", ResetStarBrightness_Click)),
                StarSizeSlider, Row(StarSizeLabel, SmallButton("\u21BA", ResetStarSize_Click)),
                StarCountSlider, StarCountLabel,
                StarNameSlider, Row(StarNameLabel, SmallButton("\u21BA", ResetStarName_Click)),
                HipNameSlider, Row(HipNameLabel, SmallButton("\u21BA", ResetHipName_Click)));

            // Milky Way
            OptMilkyWay.Content = "Milky Way";
            // The Milky Way checkbox, its brightness slider and that slider's reset row are
            // grouped in MilkyWayRow.
            OptMilkyWay.Checked += MilkyWay_Changed;
            OptMilkyWay.Unchecked += MilkyWay_Changed;
            MwBrightnessSlider.ValueChanged += MwBrightness_Changed;
            AddChildren(MilkyWayRow,
                OptMilkyWay, MwBrightnessSlider,
                Row(MwBrightnessLabel, SmallButton("\u21BA", ResetMwBrightness_Click)));

            OptStarConstellations.Content = "Constellations";
            OptStarConstellations.Checked += StarConstellations_Changed;
            OptStarConstellations.Unchecked += StarConstellations_Changed;

            // Star catalog download
            GaiaDownloadBtn.Click += GaiaDownload_Click;

            // The star statistics texts and the catalog status and download controls follow the
            // render and overlay options in this order.
            AddChildren(StarSettingsPanel,
                StarRenderPanel, MilkyWayRow, OptStarConstellations,
                StarStatsNamed, StarStatsHIP, StarStatsGaia, StarStatsVisible, StarStatsTotal,
                GaiaCatalogStatus, GaiaDownloadBtn, GaiaDownloadProgress, GaiaDownloadStatus);

            // The tile controls, each slider with its label and reset row, come first. Then the
            // shared Reset button, then the whole star settings block.
            SurveyPanel.Child = Vertical(
                SurveySelector,
                BrightnessSlider, Row(BrightnessLabel, SmallButton("\u21BA", ResetBrightness_Click)),
                ContrastSlider, Row(ContrastLabel, SmallButton("\u21BA", ResetContrast_Click)),
                SaturationSlider, Row(SaturationLabel, SmallButton("\u21BA", ResetSaturation_Click)),
                SmallButton("Reset", ResetTileAdjustments_Click),
                StarSettingsPanel);
            return SurveyPanel;
        }

        // ─────────────────────────────────────────────────────────────────
        //  Options panel
        // ─────────────────────────────────────────────────────────────────
        private UIElement BuildOptionsPanel()
        {
            // Project overlay filters
            ProjPlanning.Content = "Planning";
            ProjActive.Content = "Active";
            ProjDraft.Content = "Draft";
            ProjFavorites.Content = "Favorites";
            ProjUnfinished.Content = "Unfinished";
            ProjCompleted.Content = "Completed";
            // Hooks both check states of each project box to the same handler.
            foreach (var projectCheck in new[] { ProjPlanning, ProjActive, ProjDraft, ProjFavorites, ProjUnfinished, ProjCompleted })
            {
                projectCheck.Checked += ProjectOverlay_Changed;
                projectCheck.Unchecked += ProjectOverlay_Changed;
            }

            // Sky overlays
            OptEquatorialGrid.Content = "Equatorial grid";
            OptAltAzGrid.Content = "Alt/Az grid";
            OptEclipticLine.Content = "Ecliptic";
            OptGalacticPlane.Content = "Galactic plane";
            OptHorizon.Content = "Horizon";
            OptCustomHorizon.Content = "Custom horizon";
            OptMeridian.Content = "Meridian";
            OptZenith.Content = "Zenith";
            OptHeatmap.Content = "Heatmap";
            OptSunMarker.Content = "Sun";
            OptDaylightSky.Content = "Daylight sky";
            OptMoonMarker.Content = "Moon";
            OptPlanets.Content = "Planets";
            // One loop gives all thirteen overlay checkboxes the same Checked and Unchecked
            // handler, so the handler must work out which box changed.
            foreach (var overlayCheck in new[]
            {
                OptEquatorialGrid, OptAltAzGrid, OptEclipticLine, OptGalacticPlane, OptHorizon,
                OptCustomHorizon, OptMeridian, OptZenith, OptHeatmap,
                OptSunMarker, OptDaylightSky, OptMoonMarker, OptPlanets
            })
            {
                overlayCheck.Checked += OverlayOption_Changed;
                overlayCheck.Unchecked += OverlayOption_Changed;
            }

            AltitudeSlider.ValueChanged += AltitudeSlider_Changed;

            // Time controls
            TimeControlsToggleBtn.Content = TimeControlsChevron;
            TimeControlsToggleBtn.Click += TimeControlsToggle_Click;

            // Date fields commit on lost focus or on Enter, not on each keystroke, so partly
            // typed values such as a two-digit year are never applied.
            foreach (var dateBox in new[] { DateYearBox, DateMonthBox, DateDayBox })
            {
                // Each date box gets the same pair of handlers.
                dateBox.LostFocus += DateField_LostFocus;
                dateBox.KeyDown += DateField_KeyDown;
            }

            // Shows a play glyph at start. TimePlay_Click handles the click.
            TimePlayBtn.Content = "\u25B6";
            TimePlayBtn.Click += TimePlay_Click;

            // The button's content is a horizontal row holding the moon icon followed by its label
            // text.
            BtnMoonAltitude.Content = Row(MoonIconPath, MoonLabelText);
            BtnMoonAltitude.Click += MoonAltitudeToggle_Click;

            // Down, move and up together form one drag on the timeline; the captured mouse still
            // gets the button release outside the canvas.
            TimelineCanvas.MouseLeftButtonDown += Timeline_MouseDown;
            TimelineCanvas.MouseMove += Timeline_MouseMove;
            TimelineCanvas.MouseLeftButtonUp += Timeline_MouseUp;
            TimelineCanvas.MouseLeave += Timeline_MouseLeave;
            TimelineCanvas.SizeChanged += TimelineCanvas_SizeChanged;
            // The canvas is the container's only child, and both are 60 pixels high.
            TimelineContainer.Children.Add(TimelineCanvas);

            // Stacked top to bottom: the date row with up and down buttons per field, the time
            // label, a step row with three backward steps, the play button and three forward
            // steps, then Now beside the moon button, and finally the timeline.
            AddChildren(TimeControlsContent,
                Row(DateYearBox, SmallButton("\u25B2", YearUp_Click), SmallButton("\u25BC", YearDown_Click),
                    DateMonthBox, SmallButton("\u25B2", MonthUp_Click), SmallButton("\u25BC", MonthDown_Click),
                    DateDayBox, SmallButton("\u25B2", DayUp_Click), SmallButton("\u25BC", DayDown_Click)),
                TimeLabel,
                Row(SmallButton("-1d", TimeMinusDay_Click),
                    SmallButton("-1h", TimeMinusHour_Click),
                    SmallButton("-10m", TimeMinus10Min_Click),
                    TimePlayBtn,
                    SmallButton("+10m", TimePlus10Min_Click),
                    SmallButton("+1h", TimePlusHour_Click),
                    SmallButton("+1d", TimePlusDay_Click)),
                Row(SmallButton("Now", TimeNow_Click), BtnMoonAltitude),
                TimelineContainer);

            // Order from the top: six project filters, nine sky overlays, the altitude slider and
            // label, four sun, moon and planet options, then the time controls toggle and content.
            OptionsPanel.Child = Vertical(
                ProjPlanning, ProjActive, ProjDraft, ProjFavorites, ProjUnfinished, ProjCompleted,
                OptEquatorialGrid, OptAltAzGrid, OptEclipticLine, OptGalacticPlane,
                OptHorizon, OptCustomHorizon, OptMeridian, OptZenith, OptHeatmap,
                AltitudeSlider, AltitudeLabel,
                OptSunMarker, OptDaylightSky, OptMoonMarker, OptPlanets,
                TimeControlsToggleBtn, TimeControlsContent);
            return OptionsPanel;
        }

        // ─────────────────────────────────────────────────────────────────
        //  Layout helpers
        // ─────────────────────────────────────────────────────────────────
        private static void AddChildren(Panel panel, params UIElement[] children)
        {
            // Adds children in argument order, which sets their order in a stack and their z-order
            // in a grid. Passing an element that already has a parent makes WPF throw.
            foreach (var child in children)
                panel.Children.Add(child);
        }

        /// <summary>
        /// A horizontal stack panel holding the given children in order.
        /// </summary>
        private static StackPanel Row(params UIElement[] children)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            AddChildren(row, children);
            return row;
        }

        /// <summary>
        /// A stack panel with the default vertical orientation.
        /// </summary>
        private static StackPanel Vertical(params UIElement[] children)
        {
            var stack = new StackPanel();
            AddChildren(stack, children);
            return stack;
        }

        /// <summary>
        /// Each call creates a new button, so one handler can be attached to several buttons. For
        /// example, every ↺ reset has its own button.
        /// </summary>
        private static Button SmallButton(string content, RoutedEventHandler onClick)
        {
            var button = new Button { Content = content };
            button.Click += onClick;
            return button;
        }

        /// <summary>
        /// Sets the attached row and column, then adds the element. Grid clamps indices past its
        /// last row or column to the last one, so a wrong index misplaces the element without
        /// failing.
        /// </summary>
        private static void PlaceInGrid(Grid grid, UIElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }
    }
}
