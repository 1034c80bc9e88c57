using System.Windows;
using System.Windows.Controls;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Views;

namespace JALVOTRO.AstroPM
{
    /// <summary>
    /// The program's shell: a navigation list on the left, a header, and one content host that
    /// shows one panel at a time. Each panel is created once, the first time it is shown.
    /// </summary>
    public partial class MainWindow : Window
    {
        // ── Panels ──

        private readonly Dictionary<string, UserControl> _panels = new();
        private readonly List<(string Key, string Title, Func<UserControl> Create)> _navigation;
        private string? _currentKey;
        private bool _navigating;

        public MainWindow()
        {
            InitializeComponent();
            _navigation = new()
            {
                ("Projects", "Projects", CreateProjectsList),
                ("Framing_SkyView", "Sky View", () => new DSSFramingPanel()),
                ("ImagingSystems", "Imaging Systems", () => new ImagingSystemsPanel()),
                ("Equipment", "Equipment", () => new EquipmentPanel()),
                ("ImageAnalysis", "Image Analysis", () => new ImageAnalysisPanel()),
                ("CloudTargets", "Cloud Targets", () => new CloudProjectsPanel()),
                ("Nina", "N.I.N.A.", () => new NinaIntegrationPanel()),
                ("Settings", "Settings", () => new SettingsPanel()),
            };
            foreach (var (key, title, _) in _navigation)
                NavList.Items.Add(new ListBoxItem { Content = title, Tag = key });
            foreach (var s in Enum.GetValues<ProjectStatus>()) CmbProjectStatus.Items.Add(s);
            CmbProjectStatus.SelectedItem = ProjectStatus.Active;
            NavigateToPanel("Projects");
        }

        /// <summary>The Sky View, created on first use.</summary>
        public DSSFramingPanel Panel_Framing_SkyView => (DSSFramingPanel)GetPanel("Framing_SkyView");

        private UserControl GetPanel(string key)
        {
            if (!_panels.TryGetValue(key, out var panel))
            {
                panel = _navigation.First(n => n.Key == key).Create();
                _panels[key] = panel;
            }
            return panel;
        }

        private UserControl CreateProjectsList()
        {
            var list = new ProjectsListPanel();
            list.OpenProjectRequested += p => OpenProjectEditor(p);
            return list;
        }

        // ── Navigation ──

        /// <summary>
        /// Shows the panel named by <paramref name="key"/>; a key of the form "Panel_Section" shows
        /// that panel at its section.
        /// </summary>
        public void NavigateToPanel(string key)
        {
            var parts = key.Split('_', 2);
            string panelKey = _navigation.Any(n => n.Key == key) ? key : parts[0];
            string? section = panelKey == key ? null : parts.ElementAtOrDefault(1);
            if (_navigation.All(n => n.Key != panelKey)) return;
            if (!CanLeaveCurrentPanel()) { SelectNavItem(_currentKey); return; }

            var panel = GetPanel(panelKey);
            ShowContent(panel, _navigation.First(n => n.Key == panelKey).Title, panelKey);
            ShowSection(panel, section);
        }

        private void ShowContent(UIElement content, string title, string? navKey)
        {
            ContentHost.Content = content;
            ContentHeader.Text = title;
            _currentKey = navKey;
            ProjectEditorBar.Visibility = Visibility.Collapsed;
            SelectNavItem(navKey);
        }

        private void SelectNavItem(string? key)
        {
            _navigating = true;
            NavList.SelectedItem = NavList.Items.OfType<ListBoxItem>().FirstOrDefault(i => (string)i.Tag == key);
            _navigating = false;
        }

        private void NavList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_navigating || NavList.SelectedItem is not ListBoxItem item) return;
            NavigateToPanel((string)item.Tag);
        }

        /// <summary>The project status chosen in the header while the project editor is shown.</summary>
        public ProjectStatus GetSelectedProjectStatus() =>
            CmbProjectStatus.SelectedItem is ProjectStatus s ? s : ProjectStatus.Active;

        /// <summary>Whether the shown panel may be left: the project editor first offers to save its changes.</summary>
        private bool CanLeaveCurrentPanel() =>
            ContentHost.Content is not NewProjectPanel editor || editor.PromptSaveIfNeeded();

        /// <summary>Scrolls or switches a panel to one of its sections.</summary>
        private static void ShowSection(UserControl panel, string? section)
        {
            switch (panel)
            {
                case SettingsPanel settings: settings.ShowSection(section); break;
                case EquipmentPanel equipment when section != null: equipment.ShowPage(section); break;
            }
        }

        // ── Project editor ──

        private NewProjectPanel? _editor;

        /// <summary>The project editor, created on first use.</summary>
        private NewProjectPanel Editor => _editor ??= new NewProjectPanel();

        /// <summary>Starts a new project from the Sky View's framing.</summary>
        public async Task StartProjectFromSkyViewAsync(DSSFramingPanel.SkyViewExportData data)
        {
            if (!OpenProjectEditor(null)) return;
            await Editor.ImportFromSkyViewAsync(data);
        }

        /// <summary>Shows the project editor with a project, or with a new one when null; false when the user stays where they are.</summary>
        private bool OpenProjectEditor(Project? project)
        {
            if (ContentHost.Content != Editor && !CanLeaveCurrentPanel()) return false;
            ShowContent(Editor, "Projects > New project", null);
            ProjectEditorBar.Visibility = Visibility.Visible;
            CmbProjectStatus.SelectedItem = project?.Status ?? ProjectStatus.Planning;
            if (project != null) Editor.LoadProject(project);
            else Editor.LoadDefaults();
            return true;
        }

        // ── Equipment editors and calculators ──

        private void OpenEquipmentPage(string page, int? id)
        {
            NavigateToPanel("Equipment");
            ((EquipmentPanel)GetPanel("Equipment")).ShowPage(page, id);
        }

        /// <summary>Shows the observing-sites page with a site selected (none when null).</summary>
        public void OpenSiteEditor(int? siteId) => OpenEquipmentPage("Sites", siteId);

        /// <summary>Shows the telescopes page with a telescope selected (none when null).</summary>
        public void OpenTelescopeEditor(int? telescopeId) => OpenEquipmentPage("Telescopes", telescopeId);

        /// <summary>Shows the cameras page with a camera selected (none when null).</summary>
        public void OpenCameraEditor(int? cameraId) => OpenEquipmentPage("Cameras", cameraId);

        public void OpenSamplingCalculatorFor(int? scopeId, int? cameraId) => EquipmentCalculatorWindow.OpenSampling(scopeId, cameraId);

        public void OpenExposureCalculatorFor(int? scopeId, int? cameraId) => EquipmentCalculatorWindow.OpenExposure(scopeId, cameraId);

        public void OpenFocalLengthCalculatorFor(int? scopeId) => EquipmentCalculatorWindow.OpenFocalLength(scopeId);

        private void BtnBackToProjects_Click(object sender, RoutedEventArgs e) => NavigateToPanel("Projects");
    }
}
