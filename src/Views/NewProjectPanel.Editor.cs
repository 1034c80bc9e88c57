/*
 * Holds the project editor's form logic: it reads the coordinate boxes, writes the whole form to
 * the database through a new context opened per operation, and keeps one exposure-row collection
 * per mosaic panel in _panelExposureRows, keyed by panel index. _activePanelIndex picks which
 * collection the grid shows, and UpdateTotals keeps a totals row at the end of each list, which
 * SavePanels and the pill and refresh loops skip. Edits set _hasUnsavedChanges unless
 * _suppressChanges is on, and SaveProject clears it. The nightly graph reads the _nightly* fields
 * and _currentMinAlt, which this file only reads, so those must be set before DrawNightlyGraph and
 * the axis methods run. The three image slots, the moon-profile buttons and the sync callbacks
 * also update the form.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace JALVOTRO.AstroPM.Views
{
    /// <summary>
    /// The project editor's form work: coordinates, saving the project with its panels and
    /// exposure sets, the exposure grid and its panel tabs, the images, the nightly graph and the
    /// handlers of the view's buttons.
    /// </summary>
    public partial class NewProjectPanel
    {
        // ── Coordinates ──

        /// <summary>The RA the form holds, in hours; blank parts count as 0.</summary>
        private double ParseRA()
        {
            // Example: 5 h, 30 m and 36 s give 5 + 30/60 + 36/3600 = 5.51 hours.
            Numbers.TryParseUser(TxtRAh?.Text, out var h);
            Numbers.TryParseUser(TxtRAm?.Text, out var m);
            Numbers.TryParseUser(TxtRAs?.Text, out var s);
            return h + m / 60.0 + s / 3600.0;
        }

        /// <summary>The Dec the form holds, in degrees; the sign is read from the degrees box, so "-0" keeps it.</summary>
        private double ParseDec()
        {
            // The sign is stripped before parsing, so d is never negative and minutes and seconds
            // add in the sign's direction: "-12", "30", "0" give -(12 + 0.5) = -12.5, not -12 +
            // 0.5 = -11.5.
            var degText = TxtDecD?.Text?.Trim() ?? "";
            Numbers.TryParseUser(degText.TrimStart('+', '-'), out var d);
            Numbers.TryParseUser(TxtDecM?.Text, out var m);
            Numbers.TryParseUser(TxtDecS?.Text, out var s);
            // The sign is applied last, to the whole sum of degrees, minutes and seconds.
            double dec = d + m / 60.0 + s / 3600.0;
            return degText.StartsWith('-') ? -dec : dec;
        }

        // ── New project ──

        /// <summary>
        /// Empties the form for a new project: no id, target, equipment, images, mosaic or exposure
        /// rows, the sky boxes at the XAML's values. Changes stay suppressed: the caller
        /// (LoadDefaults) writes the stored defaults and then marks the form clean.
        /// </summary>
        private void ResetForNewProject()
        {
            // Set first so the box writes below do not mark the form dirty; handlers such as
            // ChkMoonAvoidance_Changed and ExposureGrid_CellEditEnding check this flag.
            _suppressChanges = true;
            // With no id, the next SaveProject inserts a new project row instead of updating one.
            _editingProjectId = null;
            _importedTelescopeId = _importedCameraId = _importedObservingSiteId = _importedImagingSystemId = null;
            _referenceImagePath = _finalImagePath = null;
            // A 1x1 mosaic means one panel, so SavePanels writes a single "Main" panel at the
            // project's own coordinates.
            _mosaicRows = _mosaicCols = _mosaicPanelCount = 1;
            _mosaicOverlapPct = 20;
            _mosaicPanelCenters = new();
            _yearlyChartData = null;
            foreach (var box in new[] { TxtTargetName, TxtCatalogNames, TxtDescription, TxtRAh, TxtRAm, TxtRAs, TxtDecD, TxtDecM, TxtDecS, TxtFOV })
                box.Text = "";
            TxtRotation.Text = "0";
            TxtMinAltitude.Text = "30";
            TxtMoonSeparation.Text = "60";
            TxtMoonAvoidWidth.Text = "7";
            TxtMoonRelaxScale.Text = "0";
            TxtMinMoonAlt.Text = "-15";
            TxtMaxMoonAlt.Text = "5";
            TxtMinTimeOnTarget.Text = "1";
            CmbTwilightType.SelectedIndex = 0;
            ChkMoonAvoidance.IsChecked = false;
            CmbTargetType.SelectedIndex = -1;
            DpStartDate.SelectedDate = DateTime.Today;
            foreach (var img in new[] { TargetImage, ReferenceImage, FinalImage }) { img.Source = null; img.Visibility = Visibility.Collapsed; }
            ImagePlaceholder.Visibility = Visibility.Visible;
            ImageLabel.Visibility = Visibility.Collapsed;
            BtnDeleteImage.Visibility = Visibility.Collapsed;
            EquipmentInfoPanel.Visibility = Visibility.Collapsed;
            // The clear runs before the rebuild because RebuildExposureTabs only adds lists for
            // missing indexes and would otherwise keep the old project's rows.
            ClearAllPanelExposures();
            RebuildExposureTabs(1);
            LoadFilters();
            PopulateExposurePlanCombo(null);
            UpdateImageButtonStates();
            ShowChartPlaceholder();
            // The previous project's night is not left drawn behind the placeholder, nor read by
            // the hover.
            _nightlyHasGreen = false;
            NightlyGraphCanvas.Children.Clear();
            NightlyYAxisCanvas.Children.Clear();
            NightlyXAxisCanvas.Children.Clear();
        }

        // ── Saving ──

        private void BtnSaveProject_Click(object sender, RoutedEventArgs e)
        {
            var mw = Window.GetWindow(this) as MainWindow;
            // Falls back to Active when the view is not hosted in MainWindow or no status is
            // selected there.
            SaveProject(mw?.GetSelectedProjectStatus() ?? ProjectStatus.Active);
        }

        /// <summary>
        /// Writes the form to the database: a new project gets a new row, an edited one is
        /// updated. Panels are matched by index and exposure sets by filter and exposure length,
        /// so sets keep their ids (and their inspection records); rows removed from the grid are
        /// deleted.
        /// </summary>
        private void SaveProject(ProjectStatus status)
        {
            // Commits a cell that is still being edited, so its value is in the row before
            // SavePanels reads it.
            ExposureGrid.CommitEdit(DataGridEditingUnit.Row, true);
            if (string.IsNullOrWhiteSpace(TxtTargetName.Text))
            {
                DarkMessageBox.Show("Enter a target name before saving.", "Save Project", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                // Panels and their exposure sets are loaded with the project so SavePanels can
                // match the existing rows instead of inserting duplicates.
                using var db = new LogbookDbContext();
                var project = _editingProjectId.HasValue
                    ? db.Projects.Include(p => p.Panels).ThenInclude(m => m.ExposureSets).FirstOrDefault(p => p.Id == _editingProjectId.Value)
                    : null;
                // Also taken when the edited id no longer exists in the database, in which case
                // the form is saved as a new project.
                if (project == null)
                {
                    project = new Project { CreatedAt = DateTime.UtcNow };
                    db.Projects.Add(project);
                }

                project.Name = TxtTargetName.Text.Trim();
                project.TargetName = TxtTargetName.Text.Trim();
                // Uses the selected item's text, or the typed text when nothing from the list is
                // selected.
                project.TargetType = (CmbTargetType.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? CmbTargetType.Text ?? "";
                project.CatalogNames = TxtCatalogNames.Text.Trim();
                project.Description = TxtDescription.Text;
                project.RaHours = ParseRA();
                project.DecDegrees = ParseDec();
                // An unparseable rotation or field of view is stored as 0.
                project.RotationDeg = Numbers.TryParseUser(TxtRotation.Text, out var rot) ? rot : 0;
                project.FieldOfViewArcmin = Numbers.TryParseUser(TxtFOV.Text, out var fov) ? fov : 0;
                // Stored as at least 1 even if the mosaic fields hold 0.
                project.PanelRows = Math.Max(1, _mosaicRows);
                project.PanelColumns = Math.Max(1, _mosaicCols);
                project.PanelOverlapPercent = _mosaicOverlapPct;
                project.TelescopeId = _importedTelescopeId;
                project.CameraId = _importedCameraId;
                project.ObservingSiteId = _importedObservingSiteId;
                project.ImagingSystemId = _importedImagingSystemId;
                project.Status = status;
                // CompletedAt is stamped only the first time the project is saved as Completed;
                // saving it later with another status leaves the stamp in place.
                if (status == ProjectStatus.Completed && project.CompletedAt == null) project.CompletedAt = DateTime.UtcNow;
                // The picked start date replaces CreatedAt; ToUniversalTime reads a date whose
                // Kind is not UTC as local time.
                if (DpStartDate.SelectedDate is DateTime start) project.CreatedAt = start.ToUniversalTime();
                // When no target image is shown, EncodePng returns null and the stored thumbnail
                // is kept.
                project.ThumbnailPng = EncodePng(TargetImage.Source as BitmapSource) ?? project.ThumbnailPng;
                project.ReferenceImagePath = _referenceImagePath;
                project.FinalImagePath = _finalImagePath;
                // Stored image blobs are dropped only when their slot is empty; a filled slot
                // leaves the stored blob unchanged.
                if (ReferenceImage.Source == null) project.ReferenceImagePng = null;
                if (FinalImage.Source == null) project.FinalImagePng = null;
                SaveImagingConstraintsToProject(project);

                // Panels and sets are added and removed on the same context, so the single
                // SaveChanges below commits the project, its panels and its sets together.
                SavePanels(db, project);
                db.SaveChanges();

                // After SaveChanges a new project has its generated Id, so recording it makes the
                // next save an update.
                _editingProjectId = project.Id;
                _hasUnsavedChanges = false;
                AppLog.Log("Project", $"SaveProject: saved project {project.Id} ({project.Name}) as {status}");
                SetHeaderStatus($"Saved project #{project.Id}");
                if (Window.GetWindow(this) is MainWindow mw) mw.ContentHeader!.Text = "Projects > Editing: " + project.TargetName;
                // The returned task is not awaited; the save does not wait for the cloud push.
                SyncManager.PushCountsToCloudAsync(project.Id);
                UpdateVisibilityChart();
            }
            catch (Exception ex)
            {
                // Any failure, including a database error, only shows a message.
                // _hasUnsavedChanges stays true, so the form still counts as unsaved.
                DarkMessageBox.Show("Could not save the project:\n" + ex.Message, "Save Project", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Panel i is found by PanelIndex or created. Each grid row then claims one exposure set
        /// with the same filter and length, and keptSets stops two rows from claiming the same set.
        /// Two identical rows therefore get one existing set and one new one. Any set left
        /// unclaimed is deleted at the end, as is any panel whose index is at or above the count.
        /// Example: shrinking a 2x2 mosaic to 1x1 deletes panels 1–3, because none of their sets is
        /// claimed.
        /// </summary>
        private void SavePanels(LogbookDbContext db, Project project)
        {
            int panelCount = Math.Max(1, _mosaicPanelCount);
            var keptSets = new HashSet<ExposureSet>();
            for (int i = 0; i < panelCount; i++)
            {
                var panel = project.Panels.FirstOrDefault(p => p.PanelIndex == i);
                if (panel == null)
                {
                    panel = new MosaicPanel { PanelIndex = i };
                    project.Panels.Add(panel);
                }
                // A single panel is labelled "Main"; in a mosaic panel 0 becomes "Panel 1".
                panel.Label = panelCount > 1 ? $"Panel {i + 1}" : "Main";
                // Mosaic centres are kept in degrees and stored as hours: 150° / 15 = 10 h. A
                // single panel, or a panel with no computed centre, takes the project's
                // coordinates.
                if (i < _mosaicPanelCenters.Count && panelCount > 1)
                {
                    panel.RaHours = _mosaicPanelCenters[i].RaDeg / 15.0;
                    panel.DecDegrees = _mosaicPanelCenters[i].DecDeg;
                }
                else
                {
                    panel.RaHours = project.RaHours;
                    panel.DecDegrees = project.DecDegrees;
                }
                panel.RotationDeg = project.RotationDeg;

                // A panel with no row list gets no rows, so all of its stored sets are deleted
                // below.
                var rows = _panelExposureRows.TryGetValue(i, out var list) ? list.Where(r => !r.IsTotalsRow).ToList() : new();
                foreach (var row in rows)
                {
                    int? filterId = GetRowFilterId(row);
                    // Exposure lengths match within 0.01 s, and a null filter id matches only a
                    // set whose filter id is also null.
                    var es = panel.ExposureSets.FirstOrDefault(s => !keptSets.Contains(s) && s.FilterId == filterId
                                                                    && Math.Abs(s.ExposureLengthSec - row.ExposureSec) < 0.01)
                             ?? new ExposureSet { MosaicPanel = panel };
                    // Only a newly created set (Id 0) not already in the collection is added; a
                    // matched set is already tracked.
                    if (es.Id == 0 && !panel.ExposureSets.Contains(es)) panel.ExposureSets.Add(es);
                    keptSets.Add(es);
                    var (binX, binY) = ParseBinning(row.Binning);
                    int? moonId = row.SelectedMoonProfile?.Id;
                    es.FilterId = filterId;
                    es.ExposureLengthSec = row.ExposureSec;
                    es.PlannedCount = row.Planned;
                    es.AcquiredCount = row.Acquired;
                    es.AcceptedCount = row.Accepted;
                    es.Gain = row.Gain;
                    es.Offset = row.Offset;
                    es.BinningX = binX;
                    es.BinningY = binY;
                    es.ReadoutMode = row.ReadoutMode ?? "";
                    // AvoidLunar is false only for the "No LA" choice. Only a stored profile's
                    // positive id is kept: "Project Default" stores no profile with AvoidLunar
                    // true, and "No LA" stores no profile with AvoidLunar false.
                    es.AvoidLunar = moonId != NoLaChoiceId;
                    es.MoonAvoidanceProfileId = moonId > 0 ? moonId : null;
                    es.Enabled = row.Enabled;
                    es.SubsFolderPath = row.SubsFolderPath ?? "";
                    es.RemoteFolderPath = row.RemoteFolderPath ?? "";
                    es.InspectedCount = row.Inspected;
                    es.RemoteAcquiredCount = row.RemoteAcquired;
                    es.UnsyncedCount = row.UnsyncedCount;
                }
            }
            // Snapshots are taken with ToList because the loop removes sets and panels from the
            // collections it walks.
            foreach (var panel in project.Panels.ToList())
            {
                foreach (var es in panel.ExposureSets.Where(s => !keptSets.Contains(s)).ToList())
                    db.ExposureSets.Remove(es);
                if (panel.PanelIndex >= panelCount) db.MosaicPanels.Remove(panel);
            }
        }

        private static (int X, int Y) ParseBinning(string? binning)
        {
            // Lower-casing lets "2X2" parse, and both 'x' and '×' split. Examples: "2x2" gives (2,
            // 2); "3" gives (3, 3), because Y copies X when there is no second part; "0x2" gives
            // (1, 2); "abc" and null give (1, 1).
            var parts = (binning ?? "1x1").ToLowerInvariant().Split('x', '×');
            int x = parts.Length > 0 && int.TryParse(parts[0], out var bx) ? Math.Max(1, bx) : 1;
            int y = parts.Length > 1 && int.TryParse(parts[1], out var by) ? Math.Max(1, by) : x;
            return (x, y);
        }

        private static byte[]? EncodePng(BitmapSource? image)
        {
            if (image == null) return null;
            // Encodes the shown bitmap as one PNG frame in memory; no image means no bytes.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return ms.ToArray();
        }

        /// <summary>The database id of a row's filter: its id, or the telescope's filter of that name.</summary>
        private int? GetRowFilterId(ExposureRowViewModel row)
        {
            // A row added from a template may carry only a filter name in FilterTag; that name is
            // looked up here.
            if (ExpRowFilter(row) is int id) return id;
            if (row.FilterTag is not string name || string.IsNullOrWhiteSpace(name)) return null;
            using var db = new LogbookDbContext();
            // Among filters sharing the name, the one belonging to the imported telescope sorts
            // first. When no filter has the name, FirstOrDefault on int? gives null, so the set is
            // saved with no filter.
            return db.Filters.Where(f => f.Name == name)
                .OrderByDescending(f => f.TelescopeId == _importedTelescopeId)
                .Select(f => (int?)f.Id).FirstOrDefault();
        }

        /// <summary>
        /// True when the row's folder holds no sub-frames at all (a new or emptied folder), so the
        /// counts stored for the set are kept rather than overwritten by the empty scan.
        /// </summary>
        private static bool NewDirectoryScanValuesMatchDb(ExposureRowViewModel row) =>
            !SubFolderScanner.EnumerateSubs(row.SubsFolderPath ?? "").Any();

        // ── Exposure grid ──

        /// <summary>Refreshes the grid's rows; ignored while a cell is being edited.</summary>
        private void SafeRefreshExposureGrid()
        {
            try
            {
                // Committing first matters because Items.Refresh throws InvalidOperationException
                // while an edit is open; if it throws anyway, the refresh is skipped.
                ExposureGrid.CommitEdit(DataGridEditingUnit.Row, true);
                ExposureGrid.Items.Refresh();
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>Rebuilds the totals row at the end of every panel's list.</summary>
        private void UpdateTotals()
        {
            foreach (var rows in _panelExposureRows.Values)
            {
                // The old totals row is removed first so the sums below do not count it and each
                // list ends with exactly one totals row.
                foreach (var old in rows.Where(r => r.IsTotalsRow).ToList()) rows.Remove(old);
                var sets = rows.ToList();
                // An empty panel gets no totals row.
                if (sets.Count == 0) continue;
                // Planned and accepted time are in seconds, so the percentage below weighs each
                // row by its exposure length. Example: 20 planned and 15 accepted at 300 s give
                // 6000 s and 4500 s, so 75 %.
                double plannedSec = sets.Sum(r => r.Planned * r.ExposureSec);
                double acceptedSec = sets.Sum(r => r.Accepted * r.ExposureSec);
                // Time formats: 6000 s shows as "1h 40m" and 600 s shows as "10m 0s".
                var span = TimeSpan.FromSeconds(plannedSec);
                rows.Add(new ExposureRowViewModel
                {
                    IsTotalsRow = true,
                    FilterName = "Total",
                    Planned = sets.Sum(r => r.Planned),
                    Acquired = sets.Sum(r => r.Acquired),
                    Accepted = sets.Sum(r => r.Accepted),
                    Inspected = sets.Sum(r => r.Inspected),
                    TotalTime = span.TotalHours >= 1 ? $"{(int)span.TotalHours}h {span.Minutes}m" : $"{span.Minutes}m {span.Seconds}s",
                    PercentComplete = plannedSec > 0 ? acceptedSec / plannedSec * 100.0 : 0,
                });
            }
            SafeRefreshExposureGrid();
        }

        /// <summary>Empties every panel's rows and shows panel 0.</summary>
        private void ClearAllPanelExposures()
        {
            // Every panel's list is dropped and the grid is bound to the new, empty panel-0 list.
            _panelExposureRows.Clear();
            _panelExposureRows[0] = new ObservableCollection<ExposureRowViewModel>();
            _activePanelIndex = 0;
            ExposureGrid.ItemsSource = _panelExposureRows[0];
        }

        /// <summary>One tab per mosaic panel over the exposure grid; no tabs for a single panel.</summary>
        private void RebuildExposureTabs(int panelCount)
        {
            panelCount = Math.Max(1, panelCount);
            // Lists for panels past the new count are kept, not removed; SavePanels ignores
            // indexes at or above the panel count.
            for (int i = 0; i < panelCount; i++)
                if (!_panelExposureRows.ContainsKey(i)) _panelExposureRows[i] = new ObservableCollection<ExposureRowViewModel>();
            // The flag keeps ExposurePanelTabs_SelectionChanged from acting while tabs are
            // cleared, added and selected in code.
            _suppressTabChange = true;
            ExposurePanelTabs.Items.Clear();
            for (int i = 0; i < panelCount; i++)
                ExposurePanelTabs.Items.Add(new TabItem { Header = $"Panel {i + 1}", Tag = i });
            ExposurePanelTabs.Visibility = panelCount > 1 ? Visibility.Visible : Visibility.Collapsed;
            // A shrinking mosaic pulls the active panel into range: with active panel 3 and a new
            // count of 2, panel 1 becomes active.
            _activePanelIndex = Math.Clamp(_activePanelIndex, 0, panelCount - 1);
            ExposurePanelTabs.SelectedIndex = _activePanelIndex;
            _suppressTabChange = false;
            ExposureGrid.ItemsSource = ActiveExposureRows;
            UpdateMosaicPanelList();
        }

        private void ExposurePanelTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors inside the tabs, such as combo boxes in
            // the grid, so only the tab control's own events switch panels.
            if (_suppressTabChange || e.Source != ExposurePanelTabs || ExposurePanelTabs.SelectedItem is not TabItem { Tag: int idx }) return;
            // A pending edit is committed before the grid switches lists, so it lands in the old
            // panel's row.
            ExposureGrid.CommitEdit(DataGridEditingUnit.Row, true);
            _activePanelIndex = idx;
            ExposureGrid.ItemsSource = ActiveExposureRows;
        }

        /// <summary>Keeps the panel count in step with the mosaic and shows each panel's centre on its tab.</summary>
        private void UpdateMosaicPanelList()
        {
            // Example: a 2x3 mosaic has 6 panels; 0 rows or columns still gives 1.
            _mosaicPanelCount = Math.Max(1, _mosaicRows * _mosaicCols);
            foreach (TabItem tab in ExposurePanelTabs.Items)
            {
                int i = (int)tab.Tag;
                // A tab with no computed centre gets no tooltip; Dec is always shown with a sign.
                tab.ToolTip = i < _mosaicPanelCenters.Count
                    ? FormattableString.Invariant($"{_mosaicPanelCenters[i].Label}: RA {_mosaicPanelCenters[i].RaDeg / 15.0:F4}h, Dec {_mosaicPanelCenters[i].DecDeg:+0.000;-0.000}°")
                    : null;
            }
        }

        /// <summary>The camera's default gain, offset and binning; 0, 0 and 1x1 without a camera.</summary>
        private (int gain, int offset, string binning) GetCameraDefaults()
        {
            if (!_importedCameraId.HasValue) return (0, 0, "1x1");
            using var db = new LogbookDbContext();
            // A camera id that no longer exists also gives the plain defaults.
            var cam = db.Cameras.Find(_importedCameraId.Value);
            return cam == null ? (0, 0, "1x1")
                : (cam.DefaultGain, cam.DefaultOffset, string.IsNullOrWhiteSpace(cam.DefaultBinning) ? "1x1" : cam.DefaultBinning);
        }

        /// <summary>Adds the rows of an exposure-plan template to the active panel, replacing its rows when asked.</summary>
        private void ApplyExposurePlan(int planId, bool clearExisting)
        {
            using var db = new LogbookDbContext();
            // Read without tracking, since the template items are only copied into rows.
            var items = db.ExposurePlanItems.AsNoTracking().Include(i => i.Filter)
                .Where(i => i.ExposurePlanTemplateId == planId).OrderBy(i => i.OrderIndex).ToList();
            var rows = ActiveExposureRows;
            // Clearing also removes the totals row, which UpdateTotals rebuilds below.
            if (clearExisting) rows.Clear();
            var (readoutModes, defaultReadout) = GetCameraReadout();
            foreach (var item in items)
            {
                // A new choice list is built for each row, so no two rows share one list.
                var moon = BuildMoonProfileChoices();
                // FilterTag holds the filter id when the item has one and otherwise its name,
                // which GetRowFilterId resolves at save time. The template's moon profile is used
                // only when it is positive and still present; otherwise the first choice is
                // selected.
                rows.Add(new ExposureRowViewModel
                {
                    PanelIndex = _activePanelIndex,
                    FilterName = item.Filter?.Name ?? (string.IsNullOrEmpty(item.FilterName) ? "?" : item.FilterName),
                    FilterTag = item.FilterId ?? (object?)item.FilterName,
                    ExposureSec = item.ExposureLengthSec,
                    Planned = item.PlannedCount,
                    Gain = item.Gain,
                    Offset = item.Offset,
                    Binning = string.IsNullOrWhiteSpace(item.Binning) ? "1x1" : item.Binning,
                    ReadoutMode = string.IsNullOrEmpty(item.ReadoutMode) ? defaultReadout : item.ReadoutMode,
                    ReadoutModeChoices = ReadoutChoicesFor(readoutModes, item.ReadoutMode, defaultReadout),
                    MoonProfileChoices = moon,
                    SelectedMoonProfile = moon.FirstOrDefault(c => item.MoonProfileSel > 0 && c.Id == item.MoonProfileSel) ?? moon[0],
                    Enabled = true,
                });
            }
            _hasUnsavedChanges = true;
            UpdateTotals();
            UpdateVisibilityChart();
        }

        /// <summary>Gives every row the current camera's readout modes, keeping each row's own choice.</summary>
        private void RefreshExposureRowReadoutChoices()
        {
            var (modes, fallback) = GetCameraReadout();
            foreach (var row in _panelExposureRows.Values.SelectMany(r => r).Where(r => !r.IsTotalsRow))
            {
                // A row with no readout mode is given the camera's fallback before its choice list
                // is rebuilt, so the list is built with that value.
                if (string.IsNullOrEmpty(row.ReadoutMode)) row.ReadoutMode = fallback;
                row.ReadoutModeChoices = ReadoutChoicesFor(modes, row.ReadoutMode, fallback);
            }
            SafeRefreshExposureGrid();
        }

        /// <summary>Gives every row the current moon profiles, keeping each row's choice by id.</summary>
        private void RefreshExposureRowMoonChoices()
        {
            foreach (var row in _panelExposureRows.Values.SelectMany(r => r).Where(r => !r.IsTotalsRow))
            {
                // Each row gets its own list of choices, selected again by id because the list
                // holds new objects.
                var choices = BuildMoonProfileChoices();
                int? selected = row.SelectedMoonProfile?.Id;
                row.MoonProfileChoices = choices;
                // A row whose profile no longer exists, such as a deleted one, falls back to the
                // choice with no id.
                row.SelectedMoonProfile = choices.FirstOrDefault(c => c.Id == selected) ?? choices.First(c => c.Id == null);
            }
            SafeRefreshExposureGrid();
        }

        private void BtnAddExposure_Click(object sender, RoutedEventArgs e)
        {
            // Only items tagged with an int filter id add a row; any other selected item does
            // nothing.
            if (CmbFilterSelect.SelectedItem is not ComboBoxItem { Tag: int filterId } item) return;
            using var db = new LogbookDbContext();
            var filter = db.Filters.Find(filterId);
            if (filter == null) return;
            var (gain, offset, binning) = GetCameraDefaults();
            var (readoutModes, readout) = GetCameraReadout();
            var moon = BuildMoonProfileChoices();
            // The new row gets the filter's default exposure, or 300 s when it has none, 20
            // planned subs, the camera defaults and the first moon choice.
            ActiveExposureRows.Add(new ExposureRowViewModel
            {
                PanelIndex = _activePanelIndex,
                FilterName = filter.Name,
                FilterTag = filter.Id,
                ExposureSec = filter.DefaultExposureSec > 0 ? filter.DefaultExposureSec : 300,
                Planned = 20,
                Gain = gain,
                Offset = offset,
                Binning = binning,
                ReadoutMode = readout,
                ReadoutModeChoices = new List<string>(readoutModes),
                MoonProfileChoices = moon,
                SelectedMoonProfile = moon[0],
                Enabled = true,
            });
            // Resets the filter picker so the same filter is not added again by accident.
            CmbFilterSelect.SelectedIndex = 0;
            _hasUnsavedChanges = true;
            UpdateTotals();
            UpdateVisibilityChart();
        }

        private void BtnDeleteExposure_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries its row; the totals row cannot be removed.
            if ((sender as FrameworkElement)?.Tag is not ExposureRowViewModel row || row.IsTotalsRow) return;
            // The question is asked only for a row with acquired subs, and not at all while
            // _skipExposureDeleteConfirm is set.
            if (!_skipExposureDeleteConfirm && row.Acquired > 0 &&
                DarkMessageBox.Show($"Remove the {row.FilterName} row? Its {row.Acquired} acquired sub(s) stay on disk.", "Remove Exposure",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            ActiveExposureRows.Remove(row);
            _hasUnsavedChanges = true;
            UpdateTotals();
            UpdateVisibilityChart();
        }

        private void ExposureGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits change nothing.
            if (e.EditAction != DataGridEditAction.Commit) return;
            if (!_suppressChanges) { _hasUnsavedChanges = true; SetHeaderStatus(""); }
            // CellEditEnding fires before the edited value is written into the row, so totals and
            // the chart are recomputed later at Background priority, once the row holds the new
            // value.
            Dispatcher.BeginInvoke(() => { UpdateTotals(); UpdateVisibilityChart(); }, System.Windows.Threading.DispatcherPriority.Background);
        }

        // ── Charts ──

        /// <summary>Recomputes the visibility chart and the completion forecast from the form.</summary>
        private void UpdateVisibilityChart() => DrawVisibilityChart();

        private void ChartRange_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while the XAML is still loading, before the chart exists.
            if (IsLoaded) ApplyChartTimeScale();
        }

        /// <summary>Shows or hides the chart's series by the legend's checkboxes (each tagged with the start of a series title).</summary>
        private void ChartLegend_Changed(object sender, RoutedEventArgs e)
        {
            var model = VisibilityChart?.Model;
            if (model == null || ChartLegendPanel == null) return;
            foreach (var box in ChartLegendPanel.Children.OfType<CheckBox>())
                if (box.Tag is string prefix)
                    foreach (var series in model.Series.Where(s => s.Title != null && s.Title.StartsWith(prefix)))
                        series.IsVisible = box.IsChecked == true;
            // Passing false redraws the plot without refreshing its data.
            model.InvalidatePlot(false);
        }

        /// <summary>The chart's tooltip: the night under the pointer, read through the plot's date axis once it has been laid out.</summary>
        private void ChartMouseMove(object sender, MouseEventArgs e)
        {
            var axis = VisibilityChart.Model?.Axes.FirstOrDefault(a => a.Key == "BottomAxis");
            // Before layout the axis has no screen extent and a pixel cannot be converted to a
            // date.
            if (axis == null || _yearlyChartData == null || axis.ScreenMax.X <= axis.ScreenMin.X) return;
            // The pointer's x pixel is turned into an axis value, then into a date; the time of
            // day is dropped so the date matches a day of the yearly data.
            var date = OxyPlot.Axes.DateTimeAxis.ToDateTime(axis.InverseTransform(e.GetPosition(VisibilityChart).X)).Date;
            // Outside the computed days the tooltip is cleared.
            var day = _yearlyChartData.FirstOrDefault(d => d.Date.Date == date);
            VisibilityChart.ToolTip = day == null ? null
                : $"{day.Date:ddd d MMM}\nTarget max {day.TargetMaxAltDeg:F0}°\nDark {day.DarkHours:F1} h, usable {day.UsableHours:F1} h\nMoon {day.MoonIlluminationPct:F0} %, {day.MoonSeparationDeg:F0}° away";
        }

        private void ChartMouseLeave(object sender, MouseEventArgs e) => VisibilityChart.ToolTip = null;

        // ── Nightly graph ──

        /// <summary>The moon rule a row's profile choice stands for: none for "No LA", the form's values for "Project Default", else the stored profile.</summary>
        private ObservingConstraints? ConstraintsForChoice(MoonProfileChoice? choice, LogbookDbContext db)
        {
            // Order matters: "No LA" gives no rule, then a stored profile that still exists gives
            // its own rule. Everything else uses the form's "Project Default", which covers a null
            // id and a deleted profile's id.
            if (choice?.Id == NoLaChoiceId) return null;
            if (choice?.Id is int id && id > 0 && db.MoonAvoidanceProfiles.Find(id) is { } p)
                return SimulatorPanel.ConstraintsOf(p);
            // With no entry named "Project Default", FirstOrDefault returns a default tuple whose
            // Constraints is null, so avoidance is enabled with default values.
            return CollectFilterMoonProfiles().FirstOrDefault(m => m.Name == "Project Default").Constraints
                   ?? new ObservingConstraints { MoonAvoidanceEnabled = true };
        }

        /// <summary>One pill per filter with planned subs: its colour, its moon profile's name (the hover tip's), and whether and how it avoids the Moon.</summary>
        private List<(string Name, bool Allowed, Color Color, ObservingConstraints Constraints, string Profile, bool Avoid)> BuildNightlyPillInfo()
        {
            var pills = new List<(string, bool, Color, ObservingConstraints, string, bool)>();
            using var db = new LogbookDbContext();
            // With moon avoidance off, every pill has no rule and Avoid is false, so the Moon
            // never blocks a filter.
            bool moonAvoidanceOn = ChkMoonAvoidance?.IsChecked == true;
            foreach (var row in _panelExposureRows.Values.SelectMany(r => r).Where(r => !r.IsTotalsRow && r.Planned > 0))
            {
                // One pill per filter name; the first row met with that name sets its profile and
                // its Allowed flag (the row's Enabled).
                if (pills.Any(p => p.Item1 == row.FilterName)) continue;
                var constraints = moonAvoidanceOn ? ConstraintsForChoice(row.SelectedMoonProfile, db) : null;
                // A pill with no moon rule is named "No LA", as in the choice list, also when moon
                // avoidance is off.
                pills.Add((row.FilterName, row.Enabled, FilterDetailViewModel.GetFilterColor(row.FilterName), constraints!,
                           constraints == null ? "No LA" : row.SelectedMoonProfile?.Name ?? "Project Default", constraints != null));
            }
            return pills;
        }

        /// <summary>
        /// Example: with a 12-hour graph 600 px wide, a time 3 h after the start sits at 150 px.
        /// </summary>
        private double NightlyX(DateTime local, double width) => (local - _nightlyGraphStart).TotalHours / _nightlyTotalHours * width;

        /// <summary>
        /// The y axis is flipped so 90° is at the top: with a height of 200, 45° maps to 100. Any
        /// altitude below 0 is clamped to the bottom edge.
        /// </summary>
        private static double NightlyY(double alt, double height) => height - Math.Clamp(alt, 0, 90) / 90.0 * height;

        /// <summary>
        /// Draws the night: twilight shading from the Sun's altitude, the minimum-altitude line,
        /// the target's and the Moon's altitude, and in green the stretches where the target is
        /// up in the dark and at least one filter may image; the recommended hours are noted at
        /// the top.
        /// </summary>
        private void DrawNightlyGraph(DateTime startUtc, DateTime endUtc, double? recHours)
        {
            var canvas = NightlyGraphCanvas;
            double w = canvas.ActualWidth, h = canvas.ActualHeight;
            canvas.Children.Clear();
            // Clearing the canvas removes the hover element too, so the reference to it is
            // dropped.
            _nightlyHoverBorder = null;
            // Nothing is drawn before the canvas has a usable size or while the night has no
            // length.
            if (w < 10 || h < 10 || _nightlyTotalHours <= 0) return;

            // About one sample per 3 px, never fewer than 24: a 600 px canvas gives 200 steps.
            int steps = Math.Max(24, (int)(w / 3));
            var target = new Polyline { Stroke = new SolidColorBrush(Color.FromRgb(0x00, 0x7A, 0xCC)), StrokeThickness = 2 };
            var moon = new Polyline { Stroke = new SolidColorBrush(Color.FromRgb(0xCC, 0x33, 0x33)), StrokeThickness = 1.5 };
            double stepW = w / steps;
            for (int i = 0; i <= steps; i++)
            {
                var local = _nightlyGraphStart.AddHours(_nightlyTotalHours * i / steps);
                // Samples are spaced in site time and converted to UTC for the sky positions.
                var utc = AstroCalculator.SiteTimeToUtc(local, _nightlySiteTz);
                double sunAlt = AstroCalculator.SunAltitudeAtTime(utc, _nightlyLatDeg, _nightlyLonDeg);
                double targetAlt = AstroCalculator.TargetAltitudeAtTime(utc, _nightlyRaHours, _nightlyDecDeg, _nightlyLatDeg, _nightlyLonDeg);
                double moonAlt = AstroCalculator.MoonAltitudeAtMidnight(utc, _nightlyLatDeg, _nightlyLonDeg);
                double x = w * i / steps;

                // Four shades: Sun up 70, Sun between 0° and -6° 50, down to the twilight
                // threshold 34, and darker than that 18. Blue is 8 higher for a slight blue tint.
                byte shade = sunAlt >= 0 ? (byte)70 : sunAlt >= -6 ? (byte)50 : sunAlt >= _nightlySunAltThreshold ? (byte)34 : (byte)18;
                // Each column is one pixel wider than a step and centred on its sample, so
                // neighbouring columns overlap and leave no seams.
                var column = new Rectangle { Width = stepW + 1, Height = h, Fill = new SolidColorBrush(Color.FromRgb(shade, shade, (byte)(shade + 8))), IsHitTestVisible = false };
                Canvas.SetLeft(column, x - stepW / 2);
                canvas.Children.Add(column);

                // A sample counts as usable when the Sun is below the threshold, the target is at
                // least at the minimum altitude and at least one filter passes the moon test.
                bool usable = sunAlt < _nightlySunAltThreshold && targetAlt >= _currentMinAlt && PillsAllow(utc, moonAlt);
                if (usable)
                {
                    var band = new Rectangle { Width = stepW + 1, Height = 6, Fill = new SolidColorBrush(Color.FromRgb(0x00, 0xCC, 0x66)), IsHitTestVisible = false };
                    Canvas.SetLeft(band, x - stepW / 2);
                    Canvas.SetTop(band, h - 6);
                    canvas.Children.Add(band);
                }
                target.Points.Add(new Point(x, NightlyY(targetAlt, h)));
                moon.Points.Add(new Point(x, NightlyY(moonAlt, h)));
            }

            // Drawing order sets stacking: shading and green bands first, then the
            // minimum-altitude line, the dusk and dawn lines, the Moon and the target on top.
            var minLine = new Line { X1 = 0, X2 = w, Y1 = NightlyY(_currentMinAlt, h), Y2 = NightlyY(_currentMinAlt, h),
                Stroke = Brushes.Gray, StrokeDashArray = new DoubleCollection { 4, 3 }, IsHitTestVisible = false };
            canvas.Children.Add(minLine);
            foreach (var edge in new[] { startUtc, endUtc })
            {
                double x = NightlyX(edge, w);
                canvas.Children.Add(new Line { X1 = x, X2 = x, Y1 = 0, Y2 = h, Stroke = Brushes.DimGray, IsHitTestVisible = false });
            }
            // No drawn element takes hit tests, so the mouse reaches the canvas for the hover.
            target.IsHitTestVisible = moon.IsHitTestVisible = false;
            canvas.Children.Add(moon);
            canvas.Children.Add(target);
            // The note is drawn only for a positive number; null skips it.
            if (recHours is > 0)
            {
                var label = new TextBlock { Text = $"Recommended: {recHours:F1} h", Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xCC, 0x66)), FontSize = 11 };
                Canvas.SetLeft(label, 6);
                Canvas.SetTop(label, 4);
                canvas.Children.Add(label);
            }
        }

        /// <summary>Whether at least one filter pill may image with the Moon where it is (the same test the hover uses).</summary>
        private bool PillsAllow(DateTime utc, double moonAlt)
        {
            // With no pills, nothing is planned and the Moon never blocks a sample.
            if (_nightlyFilterPills == null || _nightlyFilterPills.Count == 0) return true;
            double sep = double.NaN;
            foreach (var pill in _nightlyFilterPills)
            {
                // A pill passes when it does not avoid the Moon, has no rule, or the Moon is below
                // the horizon or at or below its maximum moon altitude.
                if (!pill.Avoid || pill.Constraints == null || moonAlt <= 0 || moonAlt <= pill.Constraints.MaxMoonAltitude) return true;
                // The Moon–target separation is computed at most once per sample, on the first
                // pill that needs it, and shared by the rest.
                if (double.IsNaN(sep)) sep = AstroCalculator.MoonTargetSeparation(utc, _nightlyRaHours, _nightlyDecDeg, _nightlyLonDeg);
                // A pill with a separation rule passes when the Moon is at least as far away as
                // its required separation at that time and altitude.
                if (pill.Constraints.MinMoonSeparationDeg > 0 && sep >= AstroCalculator.RequiredMoonSeparation(utc, moonAlt, pill.Constraints)) return true;
            }
            return false;
        }

        /// <summary>Altitude labels (0–90°) beside the nightly graph.</summary>
        private void DrawNightlyYAxis()
        {
            var axis = NightlyYAxisCanvas;
            axis.Children.Clear();
            double h = NightlyGraphCanvas.ActualHeight;
            if (h < 10) return;
            foreach (var alt in new[] { 0, 30, 60, 90 })
            {
                var label = new TextBlock { Text = $"{alt}°", FontSize = 10, Foreground = Brushes.Gray };
                // Labels are about 14 px tall and shifted up 7 px to centre on their line; the
                // clamp keeps 90° (at y = -7) and 0° inside the canvas.
                Canvas.SetTop(label, Math.Clamp(NightlyY(alt, h) - 7, 0, h - 14));
                Canvas.SetLeft(label, 2);
                axis.Children.Add(label);
            }
        }

        /// <summary>Hour labels in site time under the nightly graph, with dusk and dawn marked.</summary>
        private void DrawNightlyXAxis(DateTime startUtc, DateTime endUtc)
        {
            var axis = NightlyXAxisCanvas;
            axis.Children.Clear();
            double w = NightlyGraphCanvas.ActualWidth;
            if (w < 10 || _nightlyTotalHours <= 0) return;
            // The first label is at the next full hour: a start of 18:40 gives 19:00, and a start
            // of exactly 18:00 also gives 19:00.
            var firstHour = _nightlyGraphStart.Date.AddHours(_nightlyGraphStart.Hour + 1);
            // Nights over 14 hours are labelled every third hour, shorter ones every second hour.
            // Only hours divisible by the step are shown, for example 20:00, 22:00 and 00:00.
            int every = _nightlyTotalHours > 14 ? 3 : 2;
            for (var t = firstHour; t < _nightlyGraphStart.AddHours(_nightlyTotalHours); t = t.AddHours(1))
            {
                if (t.Hour % every != 0) continue;
                var label = new TextBlock { Text = t.ToString("HH:mm"), FontSize = 10, Foreground = Brushes.Gray };
                // Shifted 14 px left so the label is centred on its hour.
                Canvas.SetLeft(label, NightlyX(t, w) - 14);
                axis.Children.Add(label);
            }
            foreach (var (edge, text) in new[] { (startUtc, "dusk"), (endUtc, "dawn") })
            {
                var label = new TextBlock { Text = text, FontSize = 9, Foreground = Brushes.DimGray };
                // Kept within the canvas so a dusk or dawn at an edge is still readable.
                Canvas.SetLeft(label, Math.Clamp(NightlyX(edge, w) - 10, 0, w - 24));
                Canvas.SetTop(label, 0);
                axis.Children.Add(label);
            }
        }

        // ── Images ──

        private void ShowImage(Image image, string view, string label)
        {
            // Exactly one slot is shown; the others are collapsed.
            foreach (var img in new[] { TargetImage, ReferenceImage, FinalImage })
                img.Visibility = img == image ? Visibility.Visible : Visibility.Collapsed;
            _currentImageView = view;
            _showingFinalImage = view == "final";
            ImagePlaceholder.Visibility = Visibility.Collapsed;
            ImageLabel.Visibility = Visibility.Visible;
            TxtImageLabel.Text = label;
            // The target slot holds the Sky View framing, and BtnDeleteImage_Click only clears the
            // reference and final slots, so no delete button is shown for it.
            BtnDeleteImage.Visibility = view == "target" ? Visibility.Collapsed : Visibility.Visible;
            UpdateImageButtonStates();
        }

        private void ShowTargetImage() => ShowImage(TargetImage, "target", "Sky View framing");
        private void ShowReferenceImage() => ShowImage(ReferenceImage, "reference", "Reference image");
        private void ShowFinalImage() => ShowImage(FinalImage, "final", "Final image");

        /// <summary>Highlights the button of the image shown and dims those with no image.</summary>
        private void UpdateImageButtonStates()
        {
            foreach (var (button, image, view) in new[] { (BtnShowTarget, TargetImage, "target"), (BtnShowReference, ReferenceImage, "reference"), (BtnShowFinal, FinalImage, "final") })
            {
                // A button counts as selected only when its slot is the current view and is
                // actually visible.
                bool shown = _currentImageView == view && image.Visibility == Visibility.Visible;
                button.Background = FindBrush(shown ? "ThemeSelectedBg" : "ThemeButtonBg");
                button.Foreground = FindBrush(image.Source != null ? "ThemeTextPrimary" : "ThemeTextMuted");
            }
        }

        private void BtnShowTarget_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing while there is no framing image.
            if (TargetImage.Source != null) ShowTargetImage();
        }

        private void BtnShowReference_Click(object sender, RoutedEventArgs e)
        {
            // An empty slot opens the file picker first; the slot is shown only when an image was
            // loaded.
            if (ReferenceImage.Source != null || PickImage(ReferenceImage, ref _referenceImagePath)) ShowReferenceImage();
        }

        private void BtnShowFinal_Click(object sender, RoutedEventArgs e)
        {
            if (FinalImage.Source != null || PickImage(FinalImage, ref _finalImagePath)) ShowFinalImage();
        }

        /// <summary>Lets the user choose an image file for the reference or final slot.</summary>
        private bool PickImage(Image target, ref string? path)
        {
            // Writes the chosen file's path into the field passed by ref and marks the form
            // unsaved.
            var dlg = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.bmp|All files|*.*" };
            if (dlg.ShowDialog() != true) return false;
            try
            {
                var bmp = new BitmapImage();
                using (var fs = File.OpenRead(dlg.FileName))
                {
                    // OnLoad makes EndInit read the whole file, so the stream can be closed as the
                    // using block ends.
                    bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = fs; bmp.EndInit();
                }
                // Freezing makes the bitmap read-only, so WPF can share it across threads.
                bmp.Freeze();
                target.Source = bmp;
                path = dlg.FileName;
                _hasUnsavedChanges = true;
                return true;
            }
            catch (Exception ex)
            {
                // An unreadable or non-image file leaves the slot and its path unchanged.
                DarkMessageBox.Show("Could not open the image:\n" + ex.Message, "Image", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        private void BtnDeleteImage_Click(object sender, RoutedEventArgs e)
        {
            // Only the reference and final slots can be emptied; for any other view nothing
            // changes. Stored blobs are cleared only at the next save, when SaveProject sees the
            // empty slot.
            if (_currentImageView == "reference") { ReferenceImage.Source = null; _referenceImagePath = null; }
            else if (_currentImageView == "final") { FinalImage.Source = null; _finalImagePath = null; }
            else return;
            _hasUnsavedChanges = true;
            // After a delete, the next image is shown in the order final, reference, target; with
            // none left, the placeholder comes back.
            if (FinalImage.Source != null) ShowFinalImage();
            else if (ReferenceImage.Source != null) ShowReferenceImage();
            else if (TargetImage.Source != null) ShowTargetImage();
            else
            {
                foreach (var img in new[] { TargetImage, ReferenceImage, FinalImage }) img.Visibility = Visibility.Collapsed;
                ImagePlaceholder.Visibility = Visibility.Visible;
                ImageLabel.Visibility = Visibility.Collapsed;
                BtnDeleteImage.Visibility = Visibility.Collapsed;
                UpdateImageButtonStates();
            }
        }

        // ── Site connection, sync ──

        /// <summary>Shows a Connect button for the site's default remote connection.</summary>
        private void UpdateRemoteConnectButton(int? siteId)
        {
            // Hidden first, so every early return leaves no button for a site without a default
            // connection.
            BtnRemoteConnect.Visibility = Visibility.Collapsed;
            if (!siteId.HasValue) return;
            using var db = new LogbookDbContext();
            var rc = db.RemoteConnections.AsNoTracking().FirstOrDefault(r => r.ObservingSiteId == siteId.Value && r.IsDefault);
            if (rc == null) return;
            // The connection's id rides in Tag for the click handler; the label uses the
            // connection's string form.
            BtnRemoteConnect.Tag = rc.Id;
            BtnRemoteConnect.Content = $"Connect: {rc}";
            BtnRemoteConnect.Visibility = Visibility.Visible;
        }

        private void BtnRemoteConnect_Click(object sender, RoutedEventArgs e)
        {
            if (BtnRemoteConnect.Tag is int id) RemoteConnectionLauncher.Launch(id);
        }

        /// <summary>Shows the open project's sync progress in the header.</summary>
        private void OnSyncProgress(int projectId)
        {
            // Events for other projects are ignored; with no project open, the null id never
            // matches.
            if (projectId != _editingProjectId) return;
            // The header is updated on the UI thread through the dispatcher.
            Dispatcher.BeginInvoke(() =>
            {
                if (SyncManager.GetProgress(projectId) is { } p && Window.GetWindow(this) is MainWindow mw)
                {
                    mw.TxtHeaderSaveStatus.Text = p.Status;
                    mw.SaveStatusBorder.Opacity = 1;
                }
            });
        }

        /// <summary>Rescans the open project's folders once its sync has finished.</summary>
        private void OnSyncCompleted(int projectId)
        {
            if (projectId != _editingProjectId) return;
            Dispatcher.BeginInvoke(() =>
            {
                // Shows the final progress text, or "Sync finished" when none is left. The count
                // rescan is started without waiting for it.
                SetHeaderStatus(SyncManager.GetProgress(projectId)?.Status ?? "Sync finished");
                _ = RefreshExposureCountsAsync();
            });
        }

        // ── Moon avoidance controls ──

        private void ChkMoonAvoidance_Changed(object sender, RoutedEventArgs e)
        {
            // Visibility follows the checkbox even while changes are suppressed, so a loaded
            // project shows its panel; only user changes mark the form dirty and redraw.
            PnlMoonAvoidance.Visibility = ChkMoonAvoidance.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            if (_suppressChanges || !IsLoaded) return;
            OnFieldChanged(sender, e);
            UpdateVisibilityChart();
            UpdateNightlyGraph();
        }

        private void BtnMoonProfileRename_Click(object sender, RoutedEventArgs e)
        {
            // Only stored profiles, with positive ids, can be renamed; the "No LA" and "Project
            // Default" entries cannot.
            if (CmbMoonProfile.SelectedItem is not MoonAvoidanceProfile { Id: > 0 } profile) return;
            var name = AskName("Rename moon profile", profile.Name);
            // A blank name or the same name does nothing.
            if (string.IsNullOrWhiteSpace(name) || name == profile.Name) return;
            using (var db = new LogbookDbContext())
            {
                // Names stay unique: another profile with the new name stops the rename.
                if (db.MoonAvoidanceProfiles.Any(p => p.Name == name && p.Id != profile.Id))
                {
                    DarkMessageBox.Show($"A profile named \"{name}\" already exists.", "Rename", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var row = db.MoonAvoidanceProfiles.Find(profile.Id);
                if (row == null) return;
                row.Name = name;
                db.SaveChanges();
            }
            LoadMoonProfiles();
            // The profile is selected again by id rather than by object after the list is
            // reloaded.
            CmbMoonProfile.SelectedItem = CmbMoonProfile.Items.OfType<MoonAvoidanceProfile>().FirstOrDefault(p => p.Id == profile.Id);
            // Rows rebuild their choices so the new name shows in the grid.
            RefreshExposureRowMoonChoices();
        }

        private void BtnMoonProfileDelete_Click(object sender, RoutedEventArgs e)
        {
            if (CmbMoonProfile.SelectedItem is not MoonAvoidanceProfile { Id: > 0 } profile) return;
            if (DarkMessageBox.Show($"Delete the moon profile \"{profile.Name}\"? Exposure sets that use it fall back to the project default.",
                    "Delete Profile", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            using (var db = new LogbookDbContext())
            {
                // Every exposure set in the database using the profile, in any project, is
                // unlinked first, then the profile is removed; one SaveChanges commits both.
                foreach (var es in db.ExposureSets.Where(s => s.MoonAvoidanceProfileId == profile.Id)) es.MoonAvoidanceProfileId = null;
                if (db.MoonAvoidanceProfiles.Find(profile.Id) is { } row) db.MoonAvoidanceProfiles.Remove(row);
                db.SaveChanges();
            }
            LoadMoonProfiles();
            // Grid rows that held the deleted profile fall back to the choice with no id.
            RefreshExposureRowMoonChoices();
        }

        /// <summary>A small dialog asking for a name.</summary>
        private string? AskName(string title, string current)
        {
            var box = new TextBox { Text = current, MinWidth = 240, Margin = new Thickness(12) };
            var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 70, Margin = new Thickness(0, 0, 12, 12), HorizontalAlignment = HorizontalAlignment.Right };
            var panel = new StackPanel();
            panel.Children.Add(box);
            panel.Children.Add(ok);
            var window = new Window { Title = title, Content = panel, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
                                      Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner };
            // Follows the theme's window background as a dynamic resource.
            window.SetResourceReference(BackgroundProperty, "ThemeWindowBg");
            // Setting DialogResult closes the dialog; IsDefault lets Enter press OK.
            ok.Click += (_, _) => window.DialogResult = true;
            box.SelectAll();
            box.Focus();
            // Returns the trimmed text on OK, and null when the window is closed any other way.
            return window.ShowDialog() == true ? box.Text.Trim() : null;
        }
    }
}
