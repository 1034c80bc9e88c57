/*
 * Fills the observatory, telescope, camera, imaging-system and second-setup pickers from the
 * logbook database and restores the last choices from AppSettings keys. RefreshSelectors sets
 * _loading while it assigns items, so the change handlers still record the selected objects but
 * skip saving and redrawing. Outside loading, each handler saves the new id, and a manual change
 * of site, telescope or camera clears the imaging-system choice under _suppressSystemChange.
 * Picking an imaging system copies its site, telescope and camera into the other pickers under
 * _loading, then saves those ids and refreshes the timeline and field of view once. Every save
 * opens its own short-lived context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Web.WebView2.Core;

namespace JALVOTRO.AstroPM.Views;

public partial class DSSFramingPanel : UserControl
{
    // ══════════════════════════════════════════════════════════════
    // Selectors
    // ══════════════════════════════════════════════════════════════

    private void RefreshSelectors()
    {
        // Assigning SelectedItem below raises the change handlers; this flag keeps them from
        // writing settings or redrawing for each intermediate assignment.
        _loading = true;
        try
        {
            using var db = new LogbookDbContext();

            // The in-memory selection wins over the stored id, so a refresh keeps this session's
            // choice; with neither, id 0 matches nothing and the first item by name is used.
            var prevSiteId    = _selectedSite?.Id ?? LoadSavedId(db, "DSS_LastObservatoryId");
            var prevScopeId   = _selectedTelescope?.Id ?? LoadSavedId(db, "DSS_LastTelescopeId");
            var prevCamId     = _selectedCamera?.Id ?? LoadSavedId(db, "DSS_LastCameraId");

            var sites = db.ObservingSites.OrderBy(s => s.Name).ToList();
            ObservatorySelector.ItemsSource  = sites;
            // With an empty table both lookups give null and the picker stays unselected.
            ObservatorySelector.SelectedItem = sites.FirstOrDefault(s => s.Id == prevSiteId) ?? sites.FirstOrDefault();

            var scopes = db.Telescopes.OrderBy(t => t.Name).ToList();
            TelescopeSelector.ItemsSource  = scopes;
            TelescopeSelector.SelectedItem = scopes.FirstOrDefault(t => t.Id == prevScopeId) ?? scopes.FirstOrDefault();

            var cams = db.Cameras.OrderBy(c => c.Name).ToList();
            CameraSelector.ItemsSource  = cams;
            CameraSelector.SelectedItem = cams.FirstOrDefault(c => c.Id == prevCamId) ?? cams.FirstOrDefault();

            var prevSystemId = LoadSavedId(db, "DSS_LastImagingSystemId");
            var systems = db.ImagingSystems.Where(s => s.Enabled).OrderBy(s => s.Name).ToList();
            ImagingSystemSelector.ItemsSource  = systems;
            // Unlike the pickers above there is no fallback, so a stored 0 or a system that is now
            // disabled leaves no system selected.
            ImagingSystemSelector.SelectedItem = systems.FirstOrDefault(s => s.Id == prevSystemId);

            var prevScope2Id = _selectedTelescope2?.Id ?? LoadSavedId(db, "DSS_LastTelescope2Id");
            // ToList gives the second picker its own list; an id of 0 leaves it with no selection
            // instead of the first item.
            Telescope2Selector.ItemsSource  = scopes.ToList();
            if (prevScope2Id > 0) Telescope2Selector.SelectedItem = scopes.FirstOrDefault(t => t.Id == prevScope2Id);

            var prevCam2Id = _selectedCamera2?.Id ?? LoadSavedId(db, "DSS_LastCamera2Id");
            Camera2Selector.ItemsSource  = cams.ToList();
            if (prevCam2Id > 0) Camera2Selector.SelectedItem = cams.FirstOrDefault(c => c.Id == prevCam2Id);

            var secondSetup = db.AppSettings.FirstOrDefault(s => s.Key == "DSS_SecondSetupEnabled");
            // This only ever checks the box: a missing, unparsable or "False" value leaves the
            // checkbox as it is.
            if (secondSetup != null && bool.TryParse(secondSetup.Value, out var enabled) && enabled)
                SecondSetupCheck.IsChecked = true;
        }
        finally
        {
            // Reset in finally so a failing query does not leave every handler permanently muted.
            _loading = false;
        }
    }

    /// <summary>
    /// Returns 0 when the key is missing or its value is not an integer, which callers treat as "no
    /// saved choice".
    /// </summary>
    private static int LoadSavedId(LogbookDbContext db, string key)
    {
        var setting = db.AppSettings.FirstOrDefault(s => s.Key == key);
        return setting != null && int.TryParse(setting.Value, out var id) ? id : 0;
    }

    private static void SaveId(string key, int id) => SaveSetting(key, id.ToString());

    /// <summary>
    /// Updates the row when the key exists and inserts it otherwise, committing immediately on its
    /// own context.
    /// </summary>
    private static void SaveSetting(string key, string value)
    {
        using var db = new LogbookDbContext();
        var s = db.AppSettings.FirstOrDefault(s => s.Key == key);
        if (s != null) s.Value = value;
        else db.AppSettings.Add(new AppSetting { Key = key, Value = value });
        db.SaveChanges();
    }

    private async void ObservatorySelector_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The field is assigned even while loading, which is how RefreshSelectors' assignments
        // reach _selectedSite.
        _selectedSite = ObservatorySelector.SelectedItem as ObservingSite;
        if (!_loading && _selectedSite != null)
        {
            SaveId("DSS_LastObservatoryId", _selectedSite.Id);
            // A hand-picked site no longer matches the chosen imaging system, so that selection is
            // dropped.
            ClearImagingSystemSelection();
            await ApplyObservatorySettings();
            DrawTimeline();
        }
    }

    private async void TelescopeSelector_Changed(object sender, SelectionChangedEventArgs e)
    {
        _selectedTelescope = TelescopeSelector.SelectedItem as Telescope;
        if (!_loading && _selectedTelescope != null)
        {
            SaveId("DSS_LastTelescopeId", _selectedTelescope.Id);
            ClearImagingSystemSelection();
            await UpdateFov();
        }
    }

    private async void CameraSelector_Changed(object sender, SelectionChangedEventArgs e)
    {
        _selectedCamera = CameraSelector.SelectedItem as Camera;
        if (!_loading && _selectedCamera != null)
        {
            SaveId("DSS_LastCameraId", _selectedCamera.Id);
            ClearImagingSystemSelection();
            await UpdateFov();
        }
    }

    private async void ImagingSystemSelector_Changed(object sender, SelectionChangedEventArgs e)
    {
        // _suppressSystemChange covers the deselection made by ClearImagingSystemSelection;
        // _loading covers refreshes and this handler's own work.
        if (_loading || _suppressSystemChange) return;
        if (ImagingSystemSelector.SelectedItem is not ImagingSystem system) return;
        SaveId("DSS_LastImagingSystemId", system.Id);
        using var db = new LogbookDbContext();
        // Loads the system by primary key to read its site, telescope and camera ids.
        var full = db.ImagingSystems.Find(system.Id);
        if (full == null) return;
        // Without this, each picker assignment below would run its handler, which would clear this
        // very system selection and redraw three times.
        _loading = true;
        try
        {
            if (full.ObservingSiteId != null)
            {
                // An id absent from the picker's list yields null, which also clears that picker.
                _selectedSite = (ObservatorySelector.ItemsSource as IEnumerable<ObservingSite>)?.FirstOrDefault(s => s.Id == full.ObservingSiteId);
                ObservatorySelector.SelectedItem = _selectedSite;
            }
            if (full.TelescopeId != null)
            {
                _selectedTelescope = (TelescopeSelector.ItemsSource as IEnumerable<Telescope>)?.FirstOrDefault(t => t.Id == full.TelescopeId);
                TelescopeSelector.SelectedItem = _selectedTelescope;
            }
            if (full.CameraId != null)
            {
                _selectedCamera = (CameraSelector.ItemsSource as IEnumerable<Camera>)?.FirstOrDefault(c => c.Id == full.CameraId);
                CameraSelector.SelectedItem = _selectedCamera;
            }
        }
        finally
        {
            _loading = false;
        }
        // Saved here, after the flag is reset, because the handlers skipped saving while _loading
        // was set.
        if (_selectedSite != null) SaveId("DSS_LastObservatoryId", _selectedSite.Id);
        if (_selectedTelescope != null) SaveId("DSS_LastTelescopeId", _selectedTelescope.Id);
        if (_selectedCamera != null) SaveId("DSS_LastCameraId", _selectedCamera.Id);
        // The timeline is redrawn only when a site is known; the field of view is updated in every
        // case.
        if (_selectedSite != null) { await ApplyObservatorySettings(); DrawTimeline(); }
        await UpdateFov();
    }

    /// <summary>Deselect imaging system without triggering its change handler.</summary>
    private void ClearImagingSystemSelection()
    {
        // Returning early leaves the stored system id untouched when nothing was selected.
        if (ImagingSystemSelector.SelectedItem == null) return;
        _suppressSystemChange = true;
        try
        {
            ImagingSystemSelector.SelectedItem = null;
        }
        finally
        {
            _suppressSystemChange = false;
        }
        // Storing 0 makes RefreshSelectors leave the system unselected next time.
        SaveId("DSS_LastImagingSystemId", 0);
    }

    private async void Telescope2Selector_Changed(object sender, SelectionChangedEventArgs e)
    {
        _selectedTelescope2 = Telescope2Selector.SelectedItem as Telescope;
        if (!_loading && _selectedTelescope2 != null)
        {
            SaveId("DSS_LastTelescope2Id", _selectedTelescope2.Id);
            await UpdateSecondaryFov();
        }
    }

    private async void Camera2Selector_Changed(object sender, SelectionChangedEventArgs e)
    {
        _selectedCamera2 = Camera2Selector.SelectedItem as Camera;
        if (!_loading && _selectedCamera2 != null)
        {
            SaveId("DSS_LastCamera2Id", _selectedCamera2.Id);
            await UpdateSecondaryFov();
        }
    }

    private async void SecondSetupCheck_Changed(object sender, RoutedEventArgs e)
    {
        bool isChecked = SecondSetupCheck.IsChecked == true;

        Telescope2Selector.IsEnabled = isChecked;
        Telescope2Selector.Opacity   = isChecked ? 1.0 : 0.4;
        Camera2Selector.IsEnabled    = isChecked;
        Camera2Selector.Opacity      = isChecked ? 1.0 : 0.4;
        Fov2ColorChip.IsEnabled      = isChecked;
        Fov2ColorChip.Opacity        = isChecked ? 1.0 : 0.4;
        Fov2InfoLabel.Visibility     = isChecked ? Visibility.Visible : Visibility.Collapsed;

        // Loading sets the checkbox from the stored value, so writing it back then would be
        // redundant.
        if (!_loading)
            SaveSetting("DSS_SecondSetupEnabled", isChecked.ToString());

        // Checking draws the second outline in the page; unchecking removes it.
        if (_webViewReady)
        {
            if (isChecked)
                await UpdateSecondaryFov();
            else
                await ExecuteJs("dssApi.clearSecondaryFov()");
        }
    }

}
