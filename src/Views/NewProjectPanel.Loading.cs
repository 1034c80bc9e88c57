/*
 * Loads a saved project into the editor panel and fills the equipment summary, the readout choices
 * and the per-panel exposure rows. LoadProject raises `_suppressChanges` while it populates
 * controls and clears it, along with `_hasUnsavedChanges`, only at the end. It restores mosaic
 * geometry before the panel list is rebuilt, and it stores the equipment ids before any readout
 * lookup reads them. GetCameraReadout and ReadoutChoicesFor build the readout combo lists for each
 * row, and RefreshEquipmentInfoPanel re-reads equipment from the database using the stored ids.
 * After loading, a background task rescans linked folders, saves the new counts, and then
 * refreshes totals and the grid on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;

namespace JALVOTRO.AstroPM.Views;

public partial class NewProjectPanel : UserControl
{
    /// <summary>
    /// Camera readout modes + the chosen default, for the readout combo. Falls back
    /// to a single "Default" entry when no camera is selected or it has no list.
    /// </summary>
    private (List<string> Choices, string Default) GetCameraReadout()
    {
        // Starts as a one-entry list. It is returned unchanged when no camera id is set, the
        // camera is not found, or the camera has no readout modes.
        var choices = new List<string> { "Default" };
        var preferred = "Default";
        if (_importedCameraId.HasValue)
        {
            using var db = new LogbookDbContext();
            var cam = db.Cameras.Find(_importedCameraId.Value);
            if (cam != null)
            {
                var list = cam.GetReadoutModes();
                // The camera list replaces the fallback only when it is non-empty, so `choices[0]`
                // below always exists.
                if (list.Count > 0) choices = list;
                // The camera's own default is used only if it appears in the choices. For example,
                // with modes ["High Gain","Low Noise"] and a default of "Fast", the result is
                // "High Gain". With no modes, any default other than "Default" also falls back to
                // "Default".
                preferred = !string.IsNullOrWhiteSpace(cam.DefaultReadoutMode) && choices.Contains(cam.DefaultReadoutMode)
                    ? cam.DefaultReadoutMode : choices[0];
            }
        }
        return (choices, preferred);
    }

    /// <summary>
    /// Build a readout combo's choices for a row: the camera's modes, falling back to
    /// the project default when the saved value isn't in the camera's list (e.g. a
    /// cleared per-exposure readout) so that value stays visible rather than vanishing.
    /// </summary>
    private static List<string> ReadoutChoicesFor(List<string> modes, string? saved, string fallback)
    {
        // The list is copied so the insert below does not change the shared camera list that every
        // row is given.
        var list = new List<string>(modes);
        // A null or empty saved value selects the fallback.
        var sel = string.IsNullOrEmpty(saved) ? fallback : saved!;
        // A missing value is put at the front. For example, modes ["A","B"] with saved "C" give
        // ["C","A","B"]. A null saved value with fallback "A" leaves ["A","B"] as it is.
        if (!list.Contains(sel)) list.Insert(0, sel);
        return list;
    }

    /// <summary>
    /// Re-queries the telescope, camera and site by the stored imported ids. The panel is shown if
    /// any of them is found and collapsed if none is.
    /// </summary>
    private void RefreshEquipmentInfoPanel()
    {
        using var db = new LogbookDbContext();
        var tel = _importedTelescopeId.HasValue ? db.Telescopes.FirstOrDefault(t => t.Id == _importedTelescopeId.Value) : null;
        var cam = _importedCameraId.HasValue ? db.Cameras.FirstOrDefault(c => c.Id == _importedCameraId.Value) : null;
        var site = _importedObservingSiteId.HasValue ? db.ObservingSites.FirstOrDefault(s => s.Id == _importedObservingSiteId.Value) : null;

        if (tel != null || cam != null || site != null)
        {
            EquipmentInfoPanel.Visibility = Visibility.Visible;
            if (tel != null)
            {
                // When the reducer factor is positive, the reduced focal length is used in place
                // of the native one.
                double fl = tel.ReducerFactor > 0 ? tel.ReducedFocalLengthMm : tel.FocalLengthMm;
                TxtEquipScope.Text = $"{tel.Name}\n{fl:F0}mm";
                if (cam != null)
                {
                    // Computes the plate scale in arcseconds per pixel as pixel size in µm divided
                    // by focal length in mm, times 206.265. For example, 3.76 µm at 500 mm gives
                    // 3.76 / 500 × 206.265 ≈ 1.55"/px.
                    double scale = cam.PixelSizeUm / fl * 206.265;
                    // The FOV is taken from the text box as the user entered it, and a second line
                    // is added only when it parses to a value above zero.
                    double fov = Numbers.TryParseUser(TxtFOV.Text, out double parsedFov) ? parsedFov : 0;
                    TxtEquipScale.Text = fov > 0 ? $"{scale:F2}\"/px\nFOV: {fov:F1}'" : $"{scale:F2}\"/px";
                }
                else
                {
                    TxtEquipScale.Text = "";
                }
            }
            else
            {
                TxtEquipScope.Text = "";
                TxtEquipScale.Text = "";
            }
            TxtEquipCamera.Text = cam != null ? $"{cam.Name}\n{cam.SensorWidthPx}x{cam.SensorHeightPx}" : "";
            TxtEquipSite.Text = site != null ? site.Name : "";
            // Passes the site id, or null when no site is found.
            UpdateRemoteConnectButton(site?.Id);
        }
        else
        {
            EquipmentInfoPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Public wrapper for external callers (e.g. MainWindow) that need to
    /// trigger a refresh after the panel is visible without awaiting.
    /// </summary>
    public void RefreshExposureCounts()
    {
        // The task is discarded, so the caller returns at once without waiting for the counts.
        _ = RefreshExposureCountsAsync();
    }

    /// <summary>
    /// Populates every editor control from a project entity and switches the panel into editing
    /// mode for that project id.
    /// </summary>
    public void LoadProject(JALVOTRO.AstroPM.Models.Project project)
    {
        AppLog.Log("Project", $"LoadProject: id={project.Id}, name=\"{project.Name}\", status={project.Status}");
        // Set before any control is touched, so the change handlers do not treat the values being
        // loaded as user edits.
        _suppressChanges = true;
        _editingProjectId = project.Id;

        // Restore mosaic state
        _mosaicRows = Math.Max(1, project.PanelRows);
        // Rows and columns are each clamped to at least 1. For example, a saved 0×3 grid becomes
        // 1×3, which is 3 panels.
        _mosaicCols = Math.Max(1, project.PanelColumns);
        _mosaicOverlapPct = project.PanelOverlapPercent;
        _mosaicPanelCount = _mosaicRows * _mosaicCols;

        // The grid pitch derives from the base, so it must be populated before
        // any centre-offset queries run.
        bool hasLegacyMain = project.Panels.Any(p => p.Label == "Main") && _mosaicPanelCount > 1;
        // Panel centres are stored in degrees, with RA hours multiplied by 15, and are ordered by
        // PanelIndex.
        _mosaicPanelCenters = project.Panels
            .Where(p => !hasLegacyMain || p.Label != "Main")
            .OrderBy(p => p.PanelIndex)
            .Select(p => (p.RaHours * 15.0, p.DecDegrees, p.Label))
            .ToList();
        // The base centre uses the same degree units as the panel centres.
        _mosaicCentersBaseRaDeg = project.RaHours * 15.0;
        _mosaicCentersBaseDecDeg = project.DecDegrees;

        // Runs after the centres and base are set, so the list reflects the restored geometry.
        UpdateMosaicPanelList();
        BtnLoadSkyView.Visibility = Visibility.Visible;
        // The import button is hidden for completed projects, while the load button is always
        // shown.
        BtnImportSkyView.Visibility = project.Status == ProjectStatus.Completed
            ? Visibility.Collapsed : Visibility.Visible;


        // Update header text
        if (Window.GetWindow(this) is MainWindow mw)
        {
            // The header is updated only when the panel is hosted in a MainWindow.
            mw.ContentHeader!.Text = "Projects > Editing: " + project.TargetName;
            mw.TxtHeaderSaveStatus.Text = $"Project #{project.Id}";
        }


        TxtTargetName.Text = project.TargetName;
        // Selects the target type whose item text matches the saved value exactly. If nothing
        // matches, the current selection is left as it is.
        for (int i = 0; i < CmbTargetType.Items.Count; i++)
        {
            if (CmbTargetType.Items[i] is ComboBoxItem item && item.Content?.ToString() == project.TargetType)
            { CmbTargetType.SelectedIndex = i; break; }
        }

        double ra = project.RaHours;
        // Splits decimal hours into hours, minutes and seconds. For example, 5.5881 h gives 5 h,
        // then 0.5881 × 60 = 35.286 gives 35 m, then 0.286 × 60 ≈ 17.2 s.
        int rh = (int)ra; double rr2 = (ra - rh) * 60; int rm = (int)rr2; double rs = (rr2 - rm) * 60;
        Numbers.NormalizeHms(ref rh, ref rm, ref rs);
        TxtRAh.Text = rh.ToString("D2");
        TxtRAm.Text = rm.ToString("D2");
        // Seconds are formatted with the invariant culture, so the decimal separator does not
        // depend on the user's locale.
        TxtRAs.Text = rs.ToString("F1", Numbers.Inv);

        // The sign is taken before Abs and added as text. For example, -0.5° has an integer degree
        // part of 0, which would otherwise lose its minus sign and display as "+0 30".
        double dec = project.DecDegrees; string sign = dec >= 0 ? "+" : "-";
        double d2 = Math.Abs(dec); int dd2 = (int)d2; double rr3 = (d2 - dd2) * 60; int dm2 = (int)rr3; double ds2 = (rr3 - dm2) * 60;
        Numbers.NormalizeDms(ref dd2, ref dm2, ref ds2);
        TxtDecD.Text = sign + dd2; TxtDecM.Text = dm2.ToString("D2"); TxtDecS.Text = ds2.ToString("F1", Numbers.Inv);

        TxtRotation.Text = project.RotationDeg.ToString("F1", Numbers.Inv);
        TxtFOV.Text = project.FieldOfViewArcmin.ToString("F1", Numbers.Inv);
        TxtCatalogNames.Text = project.CatalogNames;
        TxtDescription.Text = project.Description;
        // The stored timestamp is converted to local time for the date picker.
        DpStartDate.SelectedDate = project.CreatedAt.ToLocalTime();

        // These ids must be set here because GetCameraReadout, called further down, and any later
        // RefreshEquipmentInfoPanel call read them.
        _importedTelescopeId = project.TelescopeId;
        _importedCameraId = project.CameraId;
        _importedObservingSiteId = project.ObservingSiteId;
        _importedImagingSystemId = project.ImagingSystemId;


        LoadFilters();

        // Clear image state
        TargetImage.Source = null;
        // All three image slots are cleared first, so images from a previously loaded project do
        // not carry over when this project lacks them.
        TargetImage.Visibility = Visibility.Collapsed;
        ReferenceImage.Source = null;
        ReferenceImage.Visibility = Visibility.Collapsed;
        FinalImage.Source = null;
        FinalImage.Visibility = Visibility.Collapsed;
        ImagePlaceholder.Visibility = Visibility.Visible;
        ImageLabel.Visibility = Visibility.Collapsed;
        BtnDeleteImage.Visibility = Visibility.Collapsed;
        UpdateImageButtonStates();
        _showingFinalImage = false;

        // OnLoad caching reads the whole stream during EndInit, so the stream can be disposed
        // afterwards. Freeze makes the bitmap immutable.
        if (project.ThumbnailPng != null && project.ThumbnailPng.Length > 0)
        {
            var bmp = new BitmapImage();
            using var ms = new System.IO.MemoryStream(project.ThumbnailPng);
            bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = ms; bmp.EndInit();
            bmp.Freeze(); TargetImage.Source = bmp;
        }
        _referenceImagePath = project.ReferenceImagePath;
        // A file on disk takes precedence over the embedded PNG, which is used only when the path
        // is empty or the file is missing. If the file exists but fails to load, the error is
        // swallowed and the embedded copy is not tried.
        if (!string.IsNullOrEmpty(_referenceImagePath) && System.IO.File.Exists(_referenceImagePath))
        {
            try
            {
                var bmp = new BitmapImage();
                using var fs = new System.IO.FileStream(_referenceImagePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = fs; bmp.EndInit();
                bmp.Freeze(); ReferenceImage.Source = bmp;
            }
            catch { }
        }
        else if (project.ReferenceImagePng != null && project.ReferenceImagePng.Length > 0)
        {
            var bmp = new BitmapImage();
            using var ms = new System.IO.MemoryStream(project.ReferenceImagePng);
            bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = ms; bmp.EndInit();
            bmp.Freeze(); ReferenceImage.Source = bmp;
        }

        // The final image follows the same rule: a file on disk first, the embedded PNG only when
        // there is no usable path.
        _finalImagePath = project.FinalImagePath;
        if (!string.IsNullOrEmpty(_finalImagePath) && System.IO.File.Exists(_finalImagePath))
        {
            try
            {
                var bmp = new BitmapImage();
                using var fs = new System.IO.FileStream(_finalImagePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = fs; bmp.EndInit();
                bmp.Freeze(); FinalImage.Source = bmp;
            }
            catch { }
        }
        else if (project.FinalImagePng != null && project.FinalImagePng.Length > 0)
        {
            var bmp = new BitmapImage();
            using var ms = new System.IO.MemoryStream(project.FinalImagePng);
            bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = ms; bmp.EndInit();
            bmp.Freeze(); FinalImage.Source = bmp;
        }
        // Display priority is the final image, then the reference image, then the target
        // thumbnail, then the placeholder.
        if (FinalImage.Source != null) ShowFinalImage();
        else if (ReferenceImage.Source != null) ShowReferenceImage();
        else if (TargetImage.Source != null) ShowTargetImage();
        else
        {
            ImagePlaceholder.Visibility = Visibility.Visible; ImageLabel.Visibility = Visibility.Collapsed; BtnDeleteImage.Visibility = Visibility.Collapsed;
        }
        UpdateImageButtonStates();

        // Show equipment info for imported entities
        if (project.Telescope != null || project.Camera != null)
        {
            // Uses the project's navigation properties rather than a fresh query. When neither
            // telescope nor camera is loaded, the panel is left as it is. When only one of them is
            // present, TxtEquipScale keeps its previous text.
            EquipmentInfoPanel.Visibility = Visibility.Visible;
            if (project.Telescope != null)
            {
                double fl = project.Telescope.ReducerFactor > 0
                    ? project.Telescope.ReducedFocalLengthMm
                    : project.Telescope.FocalLengthMm;
                TxtEquipScope.Text = $"{project.Telescope.Name}\n{fl:F0}mm";
            }
            else
            {
                TxtEquipScope.Text = "";
            }
            TxtEquipCamera.Text = project.Camera != null ? $"{project.Camera.Name}\n{project.Camera.SensorWidthPx}x{project.Camera.SensorHeightPx}" : "";
            if (project.Telescope != null && project.Camera != null)
            {
                double fl = project.Telescope.ReducerFactor > 0
                    ? project.Telescope.ReducedFocalLengthMm
                    : project.Telescope.FocalLengthMm;
                // Uses the same plate-scale formula as RefreshEquipmentInfoPanel, but the FOV
                // comes from the saved project value rather than the text box.
                double scale = project.Camera.PixelSizeUm / fl * 206.265;
                TxtEquipScale.Text = $"{scale:F2}\"/px\nFOV: {project.FieldOfViewArcmin:F1}'";
            }
            TxtEquipSite.Text = project.ObservingSite != null ? project.ObservingSite.Name : "";
            UpdateRemoteConnectButton(project.ObservingSite?.Id);
        }

        // Restore exposure rows — legacy Main-tab panels are skipped when in mosaic mode
        ClearAllPanelExposures();
        // Uses the clamped rows and columns, so the result is at least 1.
        int totalPanels = Math.Max(1, _mosaicRows * _mosaicCols);
        var sortedPanels = project.Panels.OrderBy(p => p.PanelIndex).ToList();

        // Built once for the whole load. Each row below receives its own copy of the list, but the
        // choice items themselves are shared.
        var moonChoices = BuildMoonProfileChoices();
        // Reads the camera id assigned above, so the readout modes match this project's camera.
        var (readoutChoices, defaultReadout) = GetCameraReadout();

        // In single-panel mode, exposure sets from every saved panel, including one labelled
        // "Main", are collected under key 0. Each row still keeps its panel's own PanelIndex.
        if (totalPanels <= 1)
        {
            // Single panel mode — all exposures go into Panel 0
            foreach (var panel in sortedPanels)
            {
                foreach (var es in panel.ExposureSets)
                {
                    var mc = new List<MoonProfileChoice>(moonChoices);
                    // An empty readout mode shows the project default. FilterTag prefers the
                    // filter id and falls back to the filter name. For the moon profile, lunar
                    // avoidance off selects the choice with Id -1. Avoidance on with no profile id
                    // selects the Id-null choice, and an id not found in the list also falls back
                    // to the Id-null choice.
                    var row = new ExposureRowViewModel
                    {
                        PanelIndex = panel.PanelIndex,
                        ReadoutMode = string.IsNullOrEmpty(es.ReadoutMode) ? defaultReadout : es.ReadoutMode,
                        ReadoutModeChoices = ReadoutChoicesFor(readoutChoices, es.ReadoutMode, defaultReadout),
                        FilterName = es.Filter?.Name ?? "?",
                        FilterTag = es.FilterId ?? (object?)es.Filter?.Name, ExposureSec = es.ExposureLengthSec,
                        Planned = es.PlannedCount, Acquired = es.AcquiredCount, Accepted = es.AcceptedCount,
                        Gain = es.Gain, Offset = es.Offset, Binning = $"{es.BinningX}x{es.BinningY}",
                        AvoidLunar = es.AvoidLunar, Enabled = es.Enabled,
                        MoonAvoidanceProfileId = es.MoonAvoidanceProfileId,
                        MoonProfileChoices = mc,
                        SelectedMoonProfile = es.AvoidLunar
                            ? (es.MoonAvoidanceProfileId == null
                                ? mc.First(c => c.Id == null)
                                : mc.FirstOrDefault(c => c.Id == es.MoonAvoidanceProfileId) ?? mc.First(c => c.Id == null))
                            : mc.First(c => c.Id == -1),
                        SubsFolderPath = es.SubsFolderPath,
                        RemoteFolderPath = es.RemoteFolderPath,
                        Inspected = es.InspectedCount,
                        RemoteAcquired = es.RemoteAcquiredCount,
                        UnsyncedCount = es.UnsyncedCount
                    };
                    // Every row in this mode is added to panel 0's collection.
                    _panelExposureRows[0].Add(row);
                }
            }
        }
        else
        {
            // Multi-panel mode — restore into saved panels, leaving out a legacy Main panel.
            var targetPanels = hasLegacyMain ? sortedPanels.Where(p => p.Label != "Main").ToList() : sortedPanels;
            // Panels are renumbered by their position after filtering. For example, saved panels
            // Main=0, A=1, B=2 with a legacy Main become A→0 and B→1, and the rows take these new
            // indices.
            foreach (var (panel, panelIdx) in targetPanels.Select((p, i) => (p, i)))
            {
                // A collection is created for any panel index that does not have one yet.
                if (!_panelExposureRows.ContainsKey(panelIdx))
                    _panelExposureRows[panelIdx] = new System.Collections.ObjectModel.ObservableCollection<ExposureRowViewModel>();
                foreach (var es in panel.ExposureSets)
                {
                    var mc = new List<MoonProfileChoice>(moonChoices);
                    var row = new ExposureRowViewModel
                    {
                        PanelIndex = panelIdx,
                        ReadoutMode = string.IsNullOrEmpty(es.ReadoutMode) ? defaultReadout : es.ReadoutMode,
                        ReadoutModeChoices = ReadoutChoicesFor(readoutChoices, es.ReadoutMode, defaultReadout),
                        FilterName = es.Filter?.Name ?? "?",
                        FilterTag = es.FilterId ?? (object?)es.Filter?.Name, ExposureSec = es.ExposureLengthSec,
                        Planned = es.PlannedCount, Acquired = es.AcquiredCount, Accepted = es.AcceptedCount,
                        Gain = es.Gain, Offset = es.Offset, Binning = $"{es.BinningX}x{es.BinningY}",
                        AvoidLunar = es.AvoidLunar, Enabled = es.Enabled,
                        MoonAvoidanceProfileId = es.MoonAvoidanceProfileId,
                        MoonProfileChoices = mc,
                        SelectedMoonProfile = es.AvoidLunar
                            ? (es.MoonAvoidanceProfileId == null
                                ? mc.First(c => c.Id == null)
                                : mc.FirstOrDefault(c => c.Id == es.MoonAvoidanceProfileId) ?? mc.First(c => c.Id == null))
                            : mc.First(c => c.Id == -1),
                        SubsFolderPath = es.SubsFolderPath,
                        RemoteFolderPath = es.RemoteFolderPath,
                        Inspected = es.InspectedCount,
                        RemoteAcquired = es.RemoteAcquiredCount,
                        UnsyncedCount = es.UnsyncedCount
                    };
                    _panelExposureRows[panelIdx].Add(row);
                }
            }
        }
        // The tabs are rebuilt for the clamped panel count after all rows are in place.
        RebuildExposureTabs(totalPanels);
        UpdateTotals();
        LoadImagingConstraintsFromProject(project);
        // Cleared only after every control is populated, so the freshly loaded project starts in a
        // clean, unmodified state.
        _suppressChanges = false; _hasUnsavedChanges = false;
        SetHeaderStatus($"Loaded project #{project.Id}");
        UpdateVisibilityChart();
        UpdateNightlyGraph();

        // Refresh detected exposure counts in the background. Folder I/O for every
        // row runs off the UI thread, and we marshal back to repopulate observed
        // counts + the grid. The grid was already rendered above with whatever
        // counts existed on the row from the database load, so the user sees
        // something immediately and the observed numbers fill in when ready.
        var refreshRows = _panelExposureRows.Values
            .SelectMany(r => r)
            .Where(r => !r.IsTotalsRow)
            .ToList();
        // Kick off the background refresh ONLY when at least one row has a linked
        // subs or remote folder.
        if (refreshRows.Any(r => r.HasSubsFolder || r.HasRemoteFolder))
        {
            // The id is captured now so the background save targets this project even if another
            // project is loaded before the task finishes.
            var projectId = _editingProjectId;
            // The folder scan and database save run on the thread pool. ContinueWith runs whether
            // or not that work succeeded.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                ExposureRowViewModel.RefreshAllFromFolder(refreshRows);
                // Runs after the rescan, so the counts written are the refreshed ones.
                SaveRefreshedCountsToDb(projectId, refreshRows);
            }).ContinueWith(_ =>
            {
                // Totals and the grid are bound to UI controls, so they are updated through the
                // dispatcher rather than on the worker thread.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateTotals();
                    SafeRefreshExposureGrid();
                }));
            });
        }
    }
}
