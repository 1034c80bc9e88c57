using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JALVOTRO.AstroPM.Views
{
    /// <summary>
    /// ViewModel for a single project card shown on the Projects tab.
    /// Bridges the Project model to the XAML DataTemplate via DataBinding.
    /// </summary>
    public class ProjectCardViewModel : INotifyPropertyChanged
    {
        // Backing fields for sync progress indicator
        private Visibility _syncProgressVisibility = Visibility.Collapsed;
        private string _syncStatusText = "Syncing...";
        private double _syncPercentValue;
        private SolidColorBrush _syncStatusColor = new SolidColorBrush(Color.FromRgb(102, 153, 204));
        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>The underlying project database entity.</summary>
        public Project Project { get; }

        /// <summary>Project ID — exposed for code-behind access (migration, click handlers).</summary>
        public int ProjectId { get; }

        /// <summary>Visibility of the sync progress indicator. Collapsed by default.</summary>
        public Visibility SyncProgressVisibility
        {
            get => _syncProgressVisibility;
            set { if (_syncProgressVisibility != value) { _syncProgressVisibility = value; OnPropertyChanged(nameof(SyncProgressVisibility)); } }
        }

        /// <summary>Current sync phase status text (e.g. "Syncing subs"). Updates as SyncService progresses.</summary>
        public string SyncStatusText
        {
            get => _syncStatusText;
            set { if (_syncStatusText != value) { _syncStatusText = value; OnPropertyChanged(nameof(SyncStatusText)); } }
        }

        /// <summary>Double value for the sync ProgressBar (0–100).</summary>
        public double SyncPercentValue
        {
            get => _syncPercentValue;
            set
            {
                if (_syncPercentValue != value)
                {
                    _syncPercentValue = value;
                    OnPropertyChanged(nameof(SyncPercentValue));
                    // SyncPercentText is derived from this value, so it is notified too.
                    OnPropertyChanged(nameof(SyncPercentText));
                }
            }
        }

        /// <summary>Text percentage label (derived from SyncPercentValue). e.g. "45%".</summary>
        public string SyncPercentText => $"{_syncPercentValue:F0}%";

        /// <summary>Color of the sync status text.</summary>
        public SolidColorBrush SyncStatusColor
        {
            get => _syncStatusColor;
            // This setter always raises a change, even when the same brush is assigned again.
            set { _syncStatusColor = value; OnPropertyChanged(nameof(SyncStatusColor)); }
        }

        // ── Fields populated at construction ──────

        /// <summary>Target name (e.g. "NGC 7022").</summary>
        public string TargetName { get; }

        /// <summary>Target type (e.g. "Nebula", "Mosaic").</summary>
        public string TargetType { get; }

        /// <summary>RA/Dec formatted coordinate line.</summary>
        public string CoordinateLine { get; }

        /// <summary>Catalog line (e.g. "Catalog: NGC 7022").</summary>
        public string CatalogLine { get; }

        /// <summary>Equipment line (e.g. "RC8 | ASI2600MM Pro | Home"), exposed as property.</summary>
        public string EquipmentLine { get; }

        /// <summary>First equipment item name (telescope), for red bold title line.</summary>
        public string TelescopeName { get; }

        /// <summary>Remaining equipment names (camera + site), for gray detail line.</summary>
        public string EquipmentRest { get; }

        /// <summary>Short status label (e.g. "Active", "On Hold").</summary>
        public string StatusText { get; }

        /// <summary>Color-coded status brush.</summary>
        public SolidColorBrush StatusColor { get; }

        /// <summary>Per-filter exposure details for the filter panel.</summary>
        public List<FilterDetailViewModel> FilterDetails { get; private set; }

        /// <summary>Panel names for multi-panel mosaics (e.g. "Panel 1", "Panel 3"). Only populated when panels have exposures.</summary>
        public List<string> PanelNames { get; } = [];

        /// <summary>Visibility of the panel ComboBox. Hidden for single-panel projects.</summary>
        public Visibility IsMultiPanel { get; private set; } = Visibility.Collapsed;

        private int _selectedPanelIndex;
        private List<FilterDetailViewModel> _visibleFilterDetails = [];
        private List<List<FilterDetailViewModel>> _panelFilterGroups = [];

        /// <summary>Index of the selected panel in the ComboBox. Setter swaps visible filters.</summary>
        public int SelectedPanelIndex
        {
            get => _selectedPanelIndex;
            set
            {
                // Out-of-range values, such as -1 from an empty ComboBox, are ignored and the
                // current panel is kept.
                if (_selectedPanelIndex != value && value >= 0 && value < _panelFilterGroups.Count)
                {
                    _selectedPanelIndex = value;
                    OnPropertyChanged(nameof(SelectedPanelIndex));
                    // Setting the selection swaps the visible filter list to that panel's group.
                    VisibleFilterDetails = _panelFilterGroups[_selectedPanelIndex];
                }
            }
        }

        /// <summary>Filters for the selected panel (or all panels for single-panel projects).</summary>
        public List<FilterDetailViewModel> VisibleFilterDetails
        {
            get => _visibleFilterDetails;
            private set
            {
                _visibleFilterDetails = value;
                OnPropertyChanged(nameof(VisibleFilterDetails));
            }
        }

        private string _totalsLine = "";

        /// <summary>Progress summary line (e.g. "Progress: 45.0%").</summary>
        public string TotalsLine
        {
            get => _totalsLine;
            private set { if (_totalsLine != value) { _totalsLine = value; OnPropertyChanged(nameof(TotalsLine)); } }
        }

        private double _progressPercent;

        /// <summary>Overall project progress 0-100 (AcceptedCount-based). Drives the filled-bar width.</summary>
        public double ProgressPercent
        {
            get => _progressPercent;
            private set
            {
                // The tolerance of 0.001 stops recomputed doubles that differ only by rounding
                // from raising change notifications.
                if (Math.Abs(_progressPercent - value) > 0.001)
                {
                    _progressPercent = value;
                    OnPropertyChanged(nameof(ProgressPercent));
                    // ProgressFill, ProgressEmpty and the Remote* values are computed from this
                    // property, so they must be notified here or their bindings go stale.
                    OnPropertyChanged(nameof(ProgressFill));
                    OnPropertyChanged(nameof(ProgressEmpty));
                    OnPropertyChanged(nameof(RemoteBarPercent));
                    OnPropertyChanged(nameof(RemoteFill));
                    OnPropertyChanged(nameof(RemoteEmpty));
                }
            }
        }

        private double _remotePercent;

        /// <summary>Best-case integration total (AcceptedCount + UnsyncedCount estimated), 0-100.</summary>
        public double RemotePercent
        {
            get => _remotePercent;
            private set
            {
                if (Math.Abs(_remotePercent - value) > 0.001)
                {
                    _remotePercent = value;
                    OnPropertyChanged(nameof(RemotePercent));
                    // RemoteBarPercent and its grid widths depend on this value, so they are
                    // notified alongside it.
                    OnPropertyChanged(nameof(RemoteBarPercent));
                    OnPropertyChanged(nameof(RemoteFill));
                    OnPropertyChanged(nameof(RemoteEmpty));
                }
            }
        }

        /// <summary>Grid column width for the filled portion of the progress bar.</summary>
        public GridLength ProgressFill => new(Math.Max(0.01, ProgressPercent), GridUnitType.Star);

        /// <summary>Grid column width for the empty portion of the progress bar.</summary>
        public GridLength ProgressEmpty => new(Math.Max(0.01, 100.0 - ProgressPercent), GridUnitType.Star);

        /// <summary>Max of ProgressPercent and RemotePercent.</summary>
        public double RemoteBarPercent => Math.Max(ProgressPercent, RemotePercent);

        /// <summary>Fill width from 0 to remote (best case) percentage.</summary>
        public GridLength RemoteFill => new(Math.Max(0.01, RemoteBarPercent), GridUnitType.Star);

        /// <summary>Empty portion of the remote bar — from remote percentage to 100%.</summary>
        public GridLength RemoteEmpty => new(Math.Max(0.01, 100.0 - RemoteBarPercent), GridUnitType.Star);

        private bool _needsSync;

        /// <summary>True when any exposure set has unsynced subs (UnsyncedCount > 0). Drives sync badge.</summary>
        public bool NeedsSync
        {
            get => _needsSync;
            private set
            {
                if (_needsSync != value)
                {
                    _needsSync = value;
                    OnPropertyChanged(nameof(NeedsSync));
                }
            }
        }

        /// <summary>Badge label for SubInspector button.</summary>
        public string InspectedBadgeText { get; }

        /// <summary>Visibility of the SubInspector badge.</summary>
        public Visibility InspectedBadgeVisibility { get; }

        /// <summary>Background brush for the SubInspector badge.</summary>
        public SolidColorBrush InspectedBadgeBackground { get; }

        /// <summary>Foreground brush for the SubInspector badge.</summary>
        public SolidColorBrush InspectedBadgeForeground { get; }

        /// <summary>Cursor for the SubInspector badge.</summary>
        public System.Windows.Input.Cursor InspectedBadgeCursor { get; }

        /// <summary>Integration time line (e.g. "Total Estimated Integration:  14h 30m").</summary>
        public string IntegrationLine { get; }

        /// <summary>Visible when project has catalog identifiers.</summary>
        public Visibility HasCatalog { get; }

        /// <summary>Visible when project has at least one equipment item.</summary>
        public Visibility HasEquipment { get; }

        /// <summary>Visible when project has exposure sets with filters.</summary>
        public Visibility HasFilters { get; }

        /// <summary>Preview image (final image, else reference image, else thumbnail).</summary>
        public BitmapImage? ThumbnailSource { get; }

        /// <summary>Toggle between image and placeholder.</summary>
        public Visibility ImageVisibility { get; }

        /// <summary>Toggle between image and placeholder.</summary>
        public Visibility PlaceholderVisibility { get; }

        /// <summary>True when project uses a multi-panel mosaic layout (PanelRows > 1 or PanelColumns > 1).</summary>
        public bool IsMosaic { get; }

        /// <summary>Mosaic layout label (e.g. "2x3 Mosaic"). Empty when not mosaic.</summary>
        public string MosaicLabel { get; }

        /// <summary>Mosaic badge visibility. Visible when project is a multi-panel mosaic.</summary>
        public Visibility MosaicVisibility { get; }

        /// <summary>Priority rank display string: "#1", "#2", etc. Empty when priority is 0.</summary>
        public string PriorityRank => Project.Priority <= 0 ? "" : $"#{Project.Priority}";

        /// <summary>Observing site name for grid view grouping. "No Site" when unassigned.</summary>
        public string SiteName { get; }

        /// <summary>Telescope name for grid view grouping. "No Telescope" when unassigned.</summary>
        public string TelescopeGroupName { get; }

        /// <summary>Camera name for grid view grouping. "No Camera" when unassigned.</summary>
        public string CameraGroupName { get; }

        /// <summary>Imaging system name for grid view grouping. "Unassigned" when unassigned.</summary>
        public string ImagingSystemGroupName { get; }

        /// <summary>True when any exposure set has a local subs folder (ready for inspection).</summary>
        public bool HasLocalFolder { get; }

        /// <summary>SubInspector button visibility. Visible when HasLocalFolder is true.</summary>
        public Visibility SubInspectorVisibility => HasLocalFolder ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>True when at least one ExposureSet has both subs folder and remote folder — sync is actionable.</summary>
        public bool HasSyncAvailable { get; }

        /// <summary>Sync button visibility. Visible when HasSyncAvailable is true.</summary>
        public Visibility SyncButtonVisibility => HasSyncAvailable ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Default remote connection name (e.g. "Voyager Windows"). Empty when no remote is configured.</summary>
        public string RemoteConnectionName { get; }

        /// <summary>Remote connection ID for this project's default remote. 0 when no remote is configured.</summary>
        public int RemoteConnectionId { get; }

        /// <summary>Visibility of remote connection badge. Visible when a default remote is configured.</summary>
        public Visibility HasRemoteConnection { get; }

        /// <summary>
        /// Initializes the card view model from a project. The default remote name and connection ID
        /// are supplied by the caller, so no database connection is opened per card.
        /// </summary>
        public ProjectCardViewModel(Project project, string? defaultRemoteName = null, int remoteConnectionId = 0)
        {
            Project = project;
            ProjectId = project.Id;
            TargetName = project.TargetName;
            TargetType = project.TargetType;
            IsMosaic = project.PanelRows > 1 || project.PanelColumns > 1;
            MosaicLabel = IsMosaic ? $"{project.PanelRows}x{project.PanelColumns} Mosaic" : "";
            MosaicVisibility = IsMosaic ? Visibility.Visible : Visibility.Collapsed;
            SiteName = project.ObservingSite?.Name ?? "No Site";
            TelescopeGroupName = project.Telescope?.Name ?? "No Telescope";
            CameraGroupName = project.Camera?.Name ?? "No Camera";
            ImagingSystemGroupName = project.ImagingSystem?.Name ?? "Unassigned";

            // Remote connection details come from the caller.
            RemoteConnectionId = remoteConnectionId;
            RemoteConnectionName = defaultRemoteName ?? "";
            // Visibility depends on the name alone, so a non-zero ID with no name still hides the
            // badge.
            HasRemoteConnection = !string.IsNullOrEmpty(defaultRemoteName) ? Visibility.Visible : Visibility.Collapsed;

            double raHours = project.RaHours;
            // Hours are split into whole parts by truncation. For example, 5.5h gives 5h 30m 0.0s.
            int raH = (int)raHours;
            double raMinutes = (raHours - raH) * 60.0;
            int raM = (int)raMinutes;
            double raS = (raMinutes - raM) * 60.0;
            // The H/M/S parts go through Numbers.NormalizeHms before formatting.
            Numbers.NormalizeHms(ref raH, ref raM, ref raS);
            double decDegrees = project.DecDegrees;
            // The sign is taken before Math.Abs, so -0.5° shows as "-00° 30'". Truncating the
            // negative value itself would lose the sign.
            string decSign = decDegrees >= 0.0 ? "+" : "-";
            double decAbs = Math.Abs(decDegrees);
            int decH = (int)decAbs;
            double decMinutes = (decAbs - decH) * 60.0;
            int decM = (int)decMinutes;
            double decS = (decMinutes - decM) * 60.0;
            // The D/M/S parts go through Numbers.NormalizeDms before formatting.
            Numbers.NormalizeDms(ref decH, ref decM, ref decS);
            CoordinateLine = $"RA: {raH:D2}h {raM:D2}m {raS:F1}s   Dec: {decSign}{decH:D2}° {decM:D2}' {decS:F1}\"";
            CoordinateLine += $"   Rotation: {project.RotationDeg:F1}°";

            CatalogLine = !string.IsNullOrEmpty(project.CatalogNames)
                ? "Catalog: " + project.CatalogNames
                : "";
            HasCatalog = !string.IsNullOrEmpty(project.CatalogNames) ? Visibility.Visible : Visibility.Collapsed;

            var equipmentParts = new List<string>();
            if (project.Telescope != null) equipmentParts.Add(project.Telescope.Name);
            if (project.Camera != null) equipmentParts.Add(project.Camera.Name);
            if (project.ObservingSite != null) equipmentParts.Add(project.ObservingSite.Name);
            // Parts that are missing are left out, so no empty separators appear.
            EquipmentLine = equipmentParts.Count > 0 ? string.Join("  |  ", equipmentParts) : "";

            TelescopeName = project.Telescope?.Name ?? "";
            var equipmentRestParts = new List<string>();
            if (project.Camera != null) equipmentRestParts.Add(project.Camera.Name);
            if (project.ObservingSite != null) equipmentRestParts.Add(project.ObservingSite.Name);
            // The leading separator lets this text follow TelescopeName directly on the same line.
            EquipmentRest = equipmentRestParts.Count > 0 ? "  |  " + string.Join("  |  ", equipmentRestParts) : "";
            HasEquipment = equipmentParts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            StatusText = project.Status switch
            {
                ProjectStatus.Draft => "Ready to Inspect",
                ProjectStatus.ReadyToProcess => "Ready to Process",
                ProjectStatus.OnHold => "On Hold",
                _ => project.Status.ToString(),
            };
            StatusColor = project.Status switch
            {
                ProjectStatus.Active => new SolidColorBrush(Color.FromRgb(0x00, 0x7A, 0xCC)),
                ProjectStatus.OnHold => new SolidColorBrush(Color.FromRgb(0xCC, 0x99, 0x00)),
                ProjectStatus.Draft => new SolidColorBrush(Color.FromRgb(136, 136, 136)),
                ProjectStatus.ReadyToProcess => new SolidColorBrush(Color.FromRgb(204, 102, 204)),
                ProjectStatus.Completed => new SolidColorBrush(Color.FromRgb(106, 176, 76)),
                ProjectStatus.Unfinished => new SolidColorBrush(Color.FromRgb(204, 136, 0)),
                _ => new SolidColorBrush(Color.FromRgb(85, 85, 85)),
            };

            // Preview priority is final image, then reference image, then thumbnail. A non-null
            // but empty array is treated the same as a missing image.
            byte[]? imgData = project.FinalImagePng ?? project.ReferenceImagePng ?? project.ThumbnailPng;
            if (imgData != null && imgData.Length > 0)
            {
                try
                {
                    var bmp = new BitmapImage();
                    using (var stream = new MemoryStream(imgData))
                    {
                        bmp.BeginInit();
                        // OnLoad makes EndInit decode the whole image right away, so the
                        // MemoryStream can be disposed when the using block ends. Without it the
                        // bitmap would read from a closed stream later.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.StreamSource = stream;
                        bmp.EndInit();
                    }
                    // Freezing makes the bitmap read-only, so it can be shared across threads and
                    // bound without change tracking.
                    bmp.Freeze();
                    ThumbnailSource = bmp;
                    ImageVisibility = Visibility.Visible;
                    PlaceholderVisibility = Visibility.Collapsed;
                }
                catch
                {
                    ImageVisibility = Visibility.Collapsed;
                    PlaceholderVisibility = Visibility.Visible;
                }
            }
            else
            {
                ImageVisibility = Visibility.Collapsed;
                PlaceholderVisibility = Visibility.Visible;
            }

            // Cache filtered subs folder presence once in code — avoids Any() enumeration inside XAML Trigger
            var allExposureSetsForCheck = project.Panels.SelectMany(p => p.ExposureSets).ToList();

            // Multi-panel: populate panel ComboBox and per-panel filter data
            var sortedPanels = project.Panels.OrderBy(p => p.PanelIndex).ToList();
            // The panel selector appears only with more than one panel and at least one panel
            // holding exposure sets. Otherwise _panelFilterGroups stays empty.
            bool hasMultiplePanels = sortedPanels.Count > 1 && sortedPanels.Any(p => p.ExposureSets.Any());
            var allFilterDetails = new List<FilterDetailViewModel>();

            foreach (var panel in sortedPanels)
            {
                if (panel.ExposureSets.Any())
                {
                    var panelFilters = new List<FilterDetailViewModel>();
                    // PanelIndex is zero-based, so index 0 is shown as "Panel 1".
                    string panelLabel = $"Panel {panel.PanelIndex + 1}";

                    // Sets without a filter still count toward totals below but get no filter row.
                    foreach (var es in panel.ExposureSets.Where(es => es.FilterId.HasValue))
                    {
                        string filterName = es.Filter?.Name ?? "?";
                        var color = FilterDetailViewModel.GetFilterColor(filterName);
                        // A PlannedCount of 0 gives 0% instead of dividing by zero.
                        double progress = es.PlannedCount > 0
                            ? (double)es.AcceptedCount / es.PlannedCount * 100.0 : 0.0;
                        var fd = new FilterDetailViewModel
                        {
                            Summary = $"{filterName}: {es.AcceptedCount}/{es.PlannedCount} × {es.ExposureLengthSec:N0}s",
                            ExposureDetail = $"{es.AcceptedCount}/{es.PlannedCount} × {es.ExposureLengthSec:N0}s",
                            FilterLabel = filterName,
                            ChipColor = new SolidColorBrush(color),
                            ProgressPercent = progress,
                        };
                        panelFilters.Add(fd);
                        allFilterDetails.Add(fd);
                    }

                    // Panels without sets are skipped above, so PanelNames and _panelFilterGroups
                    // stay index-aligned with each other. They are not aligned with PanelIndex.
                    if (hasMultiplePanels)
                    {
                        PanelNames.Add(panelLabel);
                        _panelFilterGroups.Add(panelFilters);
                    }
                }
            }

            FilterDetails = allFilterDetails;
            IsMultiPanel = hasMultiplePanels ? Visibility.Visible : Visibility.Collapsed;
            // Backing fields are set directly because no binding listens yet during construction.
            _selectedPanelIndex = 0;
            // Without panel groups, every filter row is visible.
            _visibleFilterDetails = _panelFilterGroups.Count > 0 ? _panelFilterGroups[0] : allFilterDetails;
            HasFilters = FilterDetails.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Any failure while reading the folder paths hides the SubInspector button rather than
            // breaking the card.
            try { HasLocalFolder = allExposureSetsForCheck.Any(es => !string.IsNullOrEmpty(es.SubsFolderPath)); }
            catch { HasLocalFolder = false; }
            // Sync needs both a local subs folder and a remote folder on the same exposure set.
            try { HasSyncAvailable = allExposureSetsForCheck.Any(es => !string.IsNullOrEmpty(es.SubsFolderPath) && !string.IsNullOrEmpty(es.RemoteFolderPath)); }
            catch { HasSyncAvailable = false; }

            double totalPlanned = allExposureSetsForCheck
                .Sum(es => es.PlannedCount * es.ExposureLengthSec);
            double totalAccepted = allExposureSetsForCheck
                .Sum(es => (double)es.AcceptedCount * es.ExposureLengthSec);
            // A total planned time of 0 gives 0% progress.
            double pct = totalPlanned > 0 ? totalAccepted / totalPlanned * 100.0 : 0.0;

            ProgressPercent = pct;

            // Unsynced subs indicator
            int totalUnsynced = allExposureSetsForCheck.Sum(es => es.UnsyncedCount);
            NeedsSync = totalUnsynced > 0;

            // Remote fill: best-case total integration = accepted + estimated remote subs (converted to time)
            // Each set's unsynced subs are valued at that set's own exposure length. For example,
            // 5 unsynced 300s subs are 1500s and 5 unsynced 60s subs are 300s.
            double remoteSubsTime = allExposureSetsForCheck.Sum(es => (double)es.UnsyncedCount * es.ExposureLengthSec);
            // Capped at 100 because the unsynced estimate can push accepted plus remote past the
            // planned total.
            double remotePct = totalPlanned > 0 ? Math.Min(100.0, (totalAccepted + remoteSubsTime) / totalPlanned * 100.0) : 0.0;
            // When nothing is unsynced the remote bar falls back to ProgressPercent through
            // RemoteBarPercent.
            RemotePercent = NeedsSync ? remotePct : 0;

            TotalsLine = $"Progress: {pct:N1}%";

            // Inspected badge
            int totalAcquired = allExposureSetsForCheck.Sum(es => es.AcquiredCount);
            int totalInspected = allExposureSetsForCheck.Sum(es => es.InspectedCount);
            // If inspected exceeds acquired, this goes negative and the badge shows "All
            // Inspected".
            int toInspect = totalAcquired - totalInspected;

            // With no acquired subs the badge is hidden, but all brushes and the cursor are still
            // set because they are get-only properties.
            if (totalAcquired == 0)
            {
                InspectedBadgeText = "";
                InspectedBadgeVisibility = Visibility.Collapsed;
                InspectedBadgeBackground = new SolidColorBrush(Color.FromRgb(0xDC, 0xDC, 0xDC));
                InspectedBadgeForeground = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A));
                InspectedBadgeCursor = System.Windows.Input.Cursors.Arrow;
            }
            else if (toInspect > 0)
            {
                InspectedBadgeText = $"{toInspect} to inspect";
                InspectedBadgeVisibility = Visibility.Visible;
                InspectedBadgeBackground = new SolidColorBrush(Color.FromRgb(0xDC, 0xDC, 0xDC));
                InspectedBadgeForeground = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A));
                InspectedBadgeCursor = System.Windows.Input.Cursors.Hand;
            }
            else
            {
                InspectedBadgeText = "All Inspected";
                InspectedBadgeVisibility = Visibility.Visible;
                InspectedBadgeBackground = new SolidColorBrush(Color.FromRgb(0x4E, 0xC9, 0x3A));
                InspectedBadgeForeground = new SolidColorBrush(Color.FromRgb(0x0F, 0x1F, 0x0F));
                InspectedBadgeCursor = System.Windows.Input.Cursors.Arrow;
            }

            // Integration line — completed projects show only accepted time
            if (project.Status == ProjectStatus.Completed)
            {
                // A completed project with no accepted time shows the planned total instead of
                // "0s".
                double completedTime = totalAccepted > 0 ? totalAccepted : totalPlanned;
                IntegrationLine = "Total Integration:  " + FormatTime(completedTime);
            }
            else
            {
                // The acquired suffix is added only once some accepted time exists.
                IntegrationLine = "Total Estimated Integration:  " + FormatTime(totalPlanned);
                if (totalAccepted > 0)
                    IntegrationLine += $"  ({FormatTime(totalAccepted)} acquired)";
            }
        }

        /// <summary>
        /// Update card display numbers from fresh DB data without rebuilding the entire card.
        /// Called by the migration timer when only file counts/progress change, not structure.
        /// </summary>
        public void UpdateProgress(List<ExposureSet> allSets)
        {
            double totalPlanned = allSets.Sum(es => es.PlannedCount * es.ExposureLengthSec);
            double totalAccepted = allSets.Sum(es => (double)es.AcceptedCount * es.ExposureLengthSec);
            double pct = totalPlanned > 0 ? totalAccepted / totalPlanned * 100.0 : 0.0;

            ProgressPercent = pct;
            TotalsLine = $"Progress: {pct:N1}%";

            int totalUnsynced = allSets.Sum(es => es.UnsyncedCount);
            NeedsSync = totalUnsynced > 0;

            // Remote fill: best-case total = accepted + estimated remote subs
            // Each set's unsynced subs are valued at its own exposure length, as in the
            // constructor, so a refresh gives the same estimate for the same data.
            double remoteSubsTime = allSets.Sum(es => (double)es.UnsyncedCount * es.ExposureLengthSec);
            double remotePct = totalPlanned > 0 ? Math.Min(100.0, (totalAccepted + remoteSubsTime) / totalPlanned * 100.0) : 0.0;
            RemotePercent = NeedsSync ? remotePct : 0;

            // Rebuild FilterDetails from fresh sets — preserving panel groupings for multi-panel ComboBox updates
            var sortedPanels = allSets.Select(es => es.MosaicPanel).Where(p => p != null).Distinct().OrderBy(p => p!.PanelIndex).ToList();
            // Unlike the constructor, this counts only panels that have sets in allSets.
            bool hasMultiplePanels = sortedPanels.Count > 1;
            var allFilterDetails = new List<FilterDetailViewModel>();
            var panelGroups = new List<List<FilterDetailViewModel>>();

            foreach (var panel in sortedPanels)
            {
                var panelSets = allSets.Where(es => es.MosaicPanelId == panel!.Id).ToList();
                if (panelSets.Any())
                {
                    var panelFilters = new List<FilterDetailViewModel>();
                    foreach (var es in panelSets.Where(es => es.FilterId.HasValue))
                    {
                        string filterName = es.Filter?.Name ?? "?";
                        var color = FilterDetailViewModel.GetFilterColor(filterName);
                        double progress = es.PlannedCount > 0 ? (double)es.AcceptedCount / es.PlannedCount * 100.0 : 0.0;
                        var fd = new FilterDetailViewModel
                        {
                            Summary = $"{filterName}: {es.AcceptedCount}/{es.PlannedCount} × {es.ExposureLengthSec:N0}s",
                            ExposureDetail = $"{es.AcceptedCount}/{es.PlannedCount} × {es.ExposureLengthSec:N0}s",
                            FilterLabel = filterName,
                            ChipColor = new SolidColorBrush(color),
                            ProgressPercent = progress,
                        };
                        panelFilters.Add(fd);
                        allFilterDetails.Add(fd);
                    }
                    // Groups are added in PanelIndex order so they line up with the PanelNames
                    // built at construction.
                    if (hasMultiplePanels) panelGroups.Add(panelFilters);
                }
            }
            FilterDetails = allFilterDetails;

            // Update per-panel groups with fresh data
            if (hasMultiplePanels && panelGroups.Count > 0)
            {
                // Panel groups were built during the initial constructor — replace them with fresh data
                _panelFilterGroups.Clear();
                _panelFilterGroups.AddRange(panelGroups);
                // The current selection is kept when it is still in range, and otherwise every
                // filter is shown. SelectedPanelIndex itself is not reset.
                VisibleFilterDetails = _selectedPanelIndex < _panelFilterGroups.Count
                    ? _panelFilterGroups[_selectedPanelIndex]
                    : allFilterDetails;
            }
            else
            {
                // Single panel — all filter details are visible
                VisibleFilterDetails = allFilterDetails;
            }
            // FilterDetails has a plain private setter, so its change must be raised explicitly.
            OnPropertyChanged(nameof(FilterDetails));
        }

        private static string FormatTime(double totalSeconds)
        {
            // Hours are not wrapped into days. For example, 52200s gives "14h 30m" and 90000s
            // gives "25h 0m". Under an hour shows minutes and seconds, and under a minute shows
            // seconds only.
            var span = TimeSpan.FromSeconds(totalSeconds);

            // Days are not an output
            if (span.TotalHours >= 1)
                return $"{(int)span.TotalHours}h {span.Minutes}m";
            if (span.TotalMinutes >= 1)
                return $"{span.Minutes}m {span.Seconds}s";
            return $"{span.Seconds}s";
        }
    }
}
