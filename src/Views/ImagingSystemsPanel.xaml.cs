/*
 * Edits imaging systems, each a named combination of an observing site, a telescope and a camera
 * stored through LogbookDbContext, and shows read-only cards for the current choice: site and map,
 * telescope, the telescope's filters, camera, and a sensor-size comparison diagram. RefreshList
 * reloads the combo sources and the system list, then LoadSystem copies the chosen system into the
 * form. The _loading flag mutes the change handlers while code sets controls, so only user edits
 * enable Save. Every database step opens its own short-lived context and looks rows up again by
 * Id. UpdateSpecCards drives all cards from whatever the three equipment combos hold right now,
 * saved or not.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using Microsoft.EntityFrameworkCore;

namespace JALVOTRO.AstroPM.Views;

public partial class ImagingSystemsPanel : UserControl
{
    /// <summary>
    /// System shown in the form, or null when none is selected. Its context is disposed, so the
    /// handlers reload the row by its Id before writing. RefreshList uses its Id to reselect it
    /// after a reload.
    /// </summary>
    private ImagingSystem? _current;
    /// <summary>
    /// True while code fills controls. The selection and field handlers return early, so
    /// programmatic changes neither enable Save nor write a default plan to the database.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Camera last read from the camera combo, kept so DrawSensorDiagram can redraw on a size
    /// change without going back through UpdateSpecCards.
    /// </summary>
    private Camera? _diagramCamera;

    public ImagingSystemsPanel()
    {
        InitializeComponent();

        Loaded += (_, _) => RefreshList();

        // Refresh whenever the panel becomes visible.
        IsVisibleChanged += (_, e) =>
        {
            // NewValue arrives boxed, and the pattern matches only a true bool, so hiding the
            // panel does not reload.
            if (e.NewValue is true)
                RefreshList();
        };

        // Redraw the sensor diagram for the new palette (its fills are hard-coded).
        ThemeManager.ThemeChanged += _ =>
        {
            // A reload runs UpdateSpecCards through LoadSystem or ClearForm, which rebuilds the
            // filter rows and the diagram with the new theme brushes.
            if (IsLoaded) RefreshList();
        };

        // The diagram scale depends on the canvas ActualWidth, so every resize needs a full
        // redraw.
        SensorDiagram.SizeChanged += (_, _) => DrawSensorDiagram();
    }

    /// <summary>
    /// Reloads sites, telescopes, cameras and systems, then reselects the current system by Id, or
    /// the first by name, or clears the form when there are none.
    /// </summary>
    public void RefreshList()
    {
        // Setting ItemsSource and the selection would otherwise fire
        // SystemSelector_SelectionChanged and the equipment handlers halfway through the refresh.
        _loading = true;
        try
        {
            using var db = new LogbookDbContext();
            // The equipment combos are filled before any system is loaded, because SelectById in
            // LoadSystem searches their Items.
            CmbSite.ItemsSource = db.ObservingSites.OrderBy(s => s.Name).ToList();
            CmbTelescope.ItemsSource = db.Telescopes.OrderBy(t => t.Name).ToList();
            CmbCamera.ItemsSource = db.Cameras.OrderBy(c => c.Name).ToList();

            var systems = db.ImagingSystems.OrderBy(s => s.Name).ToList();
            SystemSelector.ItemsSource = systems;

            ImagingSystem? toSelect = null;
            if (_current != null)
            {
                // If the current system's row is gone, toSelect stays null, nothing is selected,
                // and LoadSystem is not called.
                toSelect = systems.FirstOrDefault(s => s.Id == _current.Id);
                SystemSelector.SelectedItem = toSelect;
            }
            else if (systems.Count > 0)
            {
                // With nothing current, as on first load, the first system by name is shown.
                SystemSelector.SelectedIndex = 0;
                toSelect = systems[0];
            }
            else
            {
                ClearForm();
            }

            // The flag is cleared before LoadSystem, which sets and clears it itself.
            _loading = false;

            if (toSelect != null)
                LoadSystem(toSelect);
        }
        finally
        {
            // Clears the flag even when a query throws, so the handlers don't stay muted for good.
            _loading = false;
        }
    }

    private void SystemSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        if (SystemSelector.SelectedItem is ImagingSystem sys)
            LoadSystem(sys);
    }

    /// <summary>
    /// Copies a system into the form. It ends with Save disabled because the controls now match the
    /// stored values.
    /// </summary>
    private void LoadSystem(ImagingSystem system)
    {
        _loading = true;
        _current = system;
        try
        {
            TxtName.Text  = system.Name;
            TxtNotes.Text = system.Notes;

            // These selections raise Equipment_Changed, which returns under _loading, so the cards
            // are refreshed by the explicit call below instead.
            SelectById(CmbSite,      system.ObservingSiteId);
            SelectById(CmbTelescope, system.TelescopeId);
            SelectById(CmbCamera,    system.CameraId);

            UpdateSpecCards();

            SetEnabledBadge(system.Enabled);

            // The plan list follows the stored telescope, not the one currently picked in the
            // combo.
            PopulateDefaultPlanCombo(system);

            BtnEnabledToggle.IsEnabled = true;
            BtnSave.IsEnabled   = false;
            BtnDelete.IsEnabled = true;
        }
        finally
        {
            _loading = false;
        }
    }

    private void PopulateDefaultPlanCombo(ImagingSystem system)
    {
        using var db = new LogbookDbContext();
        var plans = db.ExposurePlanTemplates
                      .AsNoTracking()
                      .Where(p => p.TelescopeId == system.TelescopeId)
                      .OrderBy(p => p.Name)
                      .ToList();

        // Entry with Id 0 stands for no default plan, and CmbDefaultPlan_SelectionChanged maps Id
        // 0 back to null.
        var options = new List<ExposurePlanTemplate>
        {
            new ExposurePlanTemplate { Id = 0, Name = "(None)" }
        };
        options.AddRange(plans);

        CmbDefaultPlan.ItemsSource  = options;
        // A stored plan Id that is missing from the list falls back to "(None)" in the combo. A
        // plan belongs to its telescope, so Save clears the stored plan when the telescope changes.
        CmbDefaultPlan.SelectedItem = options.FirstOrDefault(p => p.Id == (system.DefaultExposurePlanId ?? 0)) ?? options[0];
    }

    /// <summary>
    /// Writes the chosen default plan straight to the database, with no Save step. For a real plan
    /// on a system with a telescope, it also sets DefaultOnNewProject on each of that telescope's
    /// filters to whether the plan's items use it. Example: items with FilterId 5 and FilterName
    /// "Ha" turn on the filter with Id 5 and any filter named "ha" in any case, and turn off all
    /// others.
    /// </summary>
    private void CmbDefaultPlan_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _current == null) return;
        var selected = CmbDefaultPlan.SelectedItem as ExposurePlanTemplate;
        // A null selection, as after ClearForm empties the list, and the Id 0 entry both give a
        // null plan Id.
        int? planId  = (selected != null && selected.Id != 0) ? selected.Id : (int?)null;

        int? scopeId = null;
        try
        {
            using var db     = new LogbookDbContext();
            // Returns without writing when the system row no longer exists.
            var      system = db.ImagingSystems.Find(_current.Id);
            if (system == null) return;
            system.DefaultExposurePlanId = planId;

            // Choosing "(None)", or a system without a telescope, only clears the plan Id and
            // leaves the filter defaults as they were.
            if (planId.HasValue && system.TelescopeId.HasValue)
            {
                var pid   = planId.Value;
                var items = db.ExposurePlanItems.AsNoTracking()
                              .Where(i => i.ExposurePlanTemplateId == pid)
                              .ToList();

                // An item counts through its FilterId, through its FilterName, or both. Blank
                // names are dropped, so they cannot match anything.
                var saveIds   = items.Where(i => i.FilterId.HasValue).Select(i => i.FilterId!.Value).ToHashSet();
                var saveNames = items.Select(i => i.FilterName)
                                    .Where(n => !string.IsNullOrWhiteSpace(n))
                                    .ToHashSet(System.StringComparer.OrdinalIgnoreCase);

                scopeId = system.TelescopeId.Value;
                // These filters are tracked by the same context, so their flags commit in the same
                // SaveChanges as the plan Id.
                foreach (var f in db.Filters.Where(f => f.TelescopeId == scopeId))
                    f.DefaultOnNewProject = saveIds.Contains(f.Id) || saveNames.Contains(f.Name);
            }

            db.SaveChanges();
        }
        catch { return; }

        // Any failure returns from the catch above, so the local copy changes only after a
        // successful commit.
        _current.DefaultExposurePlanId = planId;
        // scopeId is set only when filter defaults were rewritten. The telescope is then reloaded
        // so the filter card's Default chips show the new values.
        if (scopeId is int sid)
        {
            using var adb = new LogbookDbContext();
            UpdateFilters(adb.Telescopes.AsNoTracking().FirstOrDefault(t => t.Id == sid));
        }
    }

    /// <summary>
    /// ON uses fixed colours; OFF uses theme brushes looked up through RB.
    /// </summary>
    private void SetEnabledBadge(bool on)
    {
        EnabledBadgeText.Text      = on ? "ON" : "OFF";
        EnabledBadge.Background    = on
            ? new SolidColorBrush(Color.FromRgb(0x23, 0x4A, 0x2B))
            : RB("ThemeButtonBg");
        EnabledBadgeText.Foreground = on
            ? new SolidColorBrush(Color.FromRgb(0x9D, 0xD9, 0xA0))
            : RB("ThemeTextMuted");
    }

    /// <summary>
    /// Flips the stored Enabled flag at once, outside the Save flow, and leaves other unsaved edits
    /// in the form untouched.
    /// </summary>
    private void BtnEnabledToggle_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;

        bool newVal = !_current.Enabled;
        try
        {
            using var db  = new LogbookDbContext();
            var      ent = db.ImagingSystems.Find(_current.Id);
            if (ent == null) return;
            ent.Enabled = newVal;
            db.SaveChanges();
        }
        catch { return; }

        // Local state and the badge follow only after the commit succeeded.
        _current.Enabled = newVal;
        SetEnabledBadge(newVal);
        // The task is discarded so the click returns without waiting for the push.
        _ = ImagingSystemSyncService.PushAllAsync();
    }

    /// <summary>
    /// Empties the form when no system exists. Clearing _current makes Save, Delete and the toggle
    /// return early, besides being disabled.
    /// </summary>
    private void ClearForm()
    {
        _loading = true;
        _current = null;
        try
        {
            TxtName.Text  = "";
            TxtNotes.Text = "";

            CmbSite.SelectedIndex      = -1;
            CmbTelescope.SelectedIndex = -1;
            CmbCamera.SelectedIndex    = -1;

            // With all combos cleared, this shows dashes, the select-a-telescope message, no
            // connect button, and a diagram with reference sensors only.
            UpdateSpecCards();

            SetEnabledBadge(true);
            CmbDefaultPlan.ItemsSource = null;

            BtnEnabledToggle.IsEnabled = false;
            BtnSave.IsEnabled   = false;
            BtnDelete.IsEnabled = false;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// The second parameter is typed object, so one handler can be attached to events whose
    /// argument types differ.
    /// </summary>
    private void Field_Changed(object sender, object e)
    {
        if (_loading) return;
        BtnSave.IsEnabled = true;
    }

    /// <summary>
    /// Refreshes the cards at once, so the chosen equipment can be previewed before it is saved.
    /// </summary>
    private void Equipment_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        BtnSave.IsEnabled = true;
        UpdateSpecCards();
    }

    /// <summary>
    /// Creates a system named with the lowest free number, for example "Imaging Rig #2" when #1 and
    /// #3 exist. It is prefilled with the first site, telescope and camera by name, or null where a
    /// table is empty, since FirstOrDefault on int? gives null. It is saved at once.
    /// </summary>
    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        using var db = new LogbookDbContext();
        int n = 1;
        // Names are read once into memory, and Contains compares them case-sensitively.
        var names = db.ImagingSystems.Select(s => s.Name).ToList();
        while (names.Contains($"Imaging Rig #{n}")) n++;

        var sys = new ImagingSystem
        {
            Name             = $"Imaging Rig #{n}",
            ObservingSiteId  = db.ObservingSites.OrderBy(s => s.Name).Select(s => (int?)s.Id).FirstOrDefault(),
            TelescopeId      = db.Telescopes.OrderBy(t => t.Name).Select(t => (int?)t.Id).FirstOrDefault(),
            CameraId         = db.Cameras.OrderBy(c => c.Name).Select(c => (int?)c.Id).FirstOrDefault(),
        };
        db.ImagingSystems.Add(sys);
        db.SaveChanges();
        // SaveChanges has filled in sys.Id, which RefreshList needs to select the new row.
        _current = sys;
        RefreshList();
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;

        // The helper does the removal; when it returns false, this panel changes nothing.
        if (!EquipmentDeleteHelper.DeleteImagingSystem(_current))
            return;

        // With _current null, RefreshList falls back to the first system, or to ClearForm when
        // none remain.
        _current = null;
        RefreshList();
        _ = ImagingSystemSyncService.PushAllAsync();
    }

    /// <summary>
    /// Copies the form into a freshly loaded row and commits it.
    /// </summary>
    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;

        using var db  = new LogbookDbContext();
        var ent = db.ImagingSystems.Find(_current.Id);
        if (ent == null) return;

        // A blank name keeps the stored name instead of saving an empty one.
        ent.Name            = string.IsNullOrWhiteSpace(TxtName.Text) ? ent.Name : TxtName.Text.Trim();
        ent.ObservingSiteId = (CmbSite.SelectedItem as ObservingSite)?.Id;
        var telescopeId     = (CmbTelescope.SelectedItem as Telescope)?.Id;
        // A plan belongs to its telescope, so a new telescope clears the default plan.
        if (telescopeId != ent.TelescopeId) ent.DefaultExposurePlanId = null;
        ent.TelescopeId     = telescopeId;
        ent.CameraId        = (CmbCamera.SelectedItem as Camera)?.Id;
        ent.Notes           = TxtNotes.Text.Trim();

        db.SaveChanges();
        // Keeping the saved row as current makes RefreshList reselect it and rebuild the
        // default-plan list for the possibly new telescope.
        _current          = ent;
        BtnSave.IsEnabled = false;
        RefreshList();
        _ = ImagingSystemSyncService.PushAllAsync();
    }

    // ── Spec + diagram updates ──────────────────────────────────────────────

    private void UpdateSpecCards()
    {
        // Reads the combos rather than _current, so unsaved choices show at once. Each value falls
        // back to "—" when its source is missing or not positive.
        var site = CmbSite.SelectedItem      as ObservingSite;
        var scope = CmbTelescope.SelectedItem as Telescope;
        var cam = CmbCamera.SelectedItem      as Camera;

        // Site card
        SStatLat.Text       = site != null ? $"{site.LatitudeDeg:F4}°"  : "—";
        SStatLon.Text       = site != null ? $"{site.LongitudeDeg:F4}°" : "—";
        SStatElevation.Text = site != null ? $"{site.ElevationM:F0} m"  : "—";
        // A class of zero or less is treated as unset.
        SStatBortle.Text    = site != null && site.BortleClass > 0
            ? site.BortleClass.ToString("G") : "—";
        SStatTimeZone.Text  = !string.IsNullOrEmpty(site?.TimeZoneId)        ? site!.TimeZoneId        : "—";
        SStatObsType.Text   = !string.IsNullOrEmpty(site?.ObservatoryType)   ? site!.ObservatoryType   : "—";
        // Reports only whether custom horizon text is present, not its contents.
        SStatHorizon.Text   = site != null && !string.IsNullOrEmpty(site.CustomHorizonHrz) ? "Yes" : "No";

        UpdateSiteConnectButton(site?.Id);
        UpdateSiteMap(site);

        // Telescope card
        TStatAperture.Text    = scope != null && scope.ApertureMm  > 0
            ? $"{scope.ApertureMm:F0} mm" : "—";
        TStatFocalLength.Text = scope != null && scope.FocalLengthMm > 0
            ? $"{scope.FocalLengthMm:F0} mm" : "—";
        TStatFocalRatio.Text  = scope != null && scope.FocalRatio    > 0
            ? $"f/{scope.FocalRatio:F1}" : "—";

        // Reducer
        bool hasReducer = scope != null && scope.ReducerFactor > 0 && System.Math.Abs(scope.ReducerFactor - 1.0) > 0.0001;
        // A reducer counts only when its factor is positive and differs from 1 by more than
        // 0.0001. For example, 0.8 shows "0.8×" and the reduced figures, while 1.0 counts as none
        // and the effective lines fall back to the native focal length and ratio.
        TStatReducer.Text = hasReducer
            ? $"{scope!.ReducerFactor:G}×" : "—";
        TStatEffFL.Text   = hasReducer
            ? $"{scope!.ReducedFocalLengthMm:F0} mm"
            : (scope != null && scope.FocalLengthMm > 0 ? $"{scope.FocalLengthMm:F0} mm" : "—");
        TStatEffFR.Text   = hasReducer
            ? $"f/{scope!.ReducedFocalRatio:F1}"
            : (scope != null && scope.FocalRatio > 0 ? $"f/{scope.FocalRatio:F1}" : "—");

        TStatDesign.Text = !string.IsNullOrEmpty(scope?.OpticalDesign)
            ? scope!.OpticalDesign : "—";

        // A missing design becomes "", which matches nothing, so the button is hidden.
        BtnTelescopeFocalCalc.Visibility = IsAdjustableDesign(scope?.OpticalDesign ?? "")
            ? Visibility.Visible : Visibility.Collapsed;

        // The filter card follows the telescope in the combo, not the stored one.
        UpdateFilters(scope);

        // Camera card
        CStatResolution.Text = cam != null && cam.SensorWidthPx > 0
            ? $"{cam.SensorWidthPx} × {cam.SensorHeightPx}" : "—";
        CStatPixelSize.Text  = cam != null && cam.PixelSizeUm > 0
            ? $"{cam.PixelSizeUm:F2} µm" : "—";
        CStatSensorSize.Text = cam != null && cam.SensorWidthMm > 0
            ? $"{cam.SensorWidthMm:F2} × {cam.SensorHeightMm:F2} mm" : "—";
        CStatType.Text = cam != null
            ? (cam.IsColor ? "Color" : "Mono") + (cam.IsCooled ? ", Cooled" : "") : "—";
        CStatReadNoise.Text  = cam != null && cam.ReadNoiseE > 0
            ? $"{cam.ReadNoiseE:F1} e⁻" : "—";
        CStatFullWell.Text   = cam != null && cam.FullWellCapacityE > 0
            ? $"{cam.FullWellCapacityE:F0} e⁻" : "—";
        CStatBitDepth.Text   = cam != null && cam.BitDepth > 0
            ? $"{cam.BitDepth}-bit" : "—";

        // Stored before drawing so later resize redraws use the same camera.
        _diagramCamera = cam;
        DrawSensorDiagram();
    }

    private void DrawSensorDiagram()
    {
        // Each call clears the canvas, legend and label and draws from scratch, so repeated
        // resize, theme and selection calls don't stack shapes.
        if (SensorDiagram == null) return;
        SensorDiagram.Children.Clear();
        SensorLegend.Children.Clear();
        SensorCurrentLabel.Text = "";

        // Reference sensor sizes (mm)
        var refs = new List<(string Name, double W, double H, string Color)>
        {
            ("Medium Format", 43.8, 32.9, "#4A3A2A"),
            ("Full Frame",    36.0, 24.0, "#2A3A4A"),
            ("APS-C",         23.5, 15.6, "#2A4A3A"),
            ("ASI 1600",      17.71, 13.37, "#3A4A5A"),
            ("ASI 533",       11.31, 11.31, "#5A3A5A"),
        };

        // Current camera
        var cam = _diagramCamera;
        string? currentName = null;
        double cw = 0, ch = 0;
        // The camera joins the diagram only when its pixel counts and pixel size are positive; its
        // drawn size comes from the millimetre fields.
        if (cam != null && cam.SensorWidthPx > 0 && cam.SensorHeightPx > 0 && cam.PixelSizeUm > 0)
        {
            cw = cam.SensorWidthMm;
            ch = cam.SensorHeightMm;
            currentName = string.IsNullOrWhiteSpace(cam.Name) ? "Camera" : cam.Name;
            SensorCurrentLabel.Text = $"◄ {currentName}  ({cw:F1} × {ch:F1} mm)";
        }

        // Build combined list (refs + current), sorted by area
        var list = new List<(string Name, double W, double H, string Color, bool IsCurrent)>();
        foreach (var r in refs)
            list.Add((r.Name, r.W, r.H, r.Color, false));
        if (currentName != null)
            list.Add((currentName, cw, ch, "#007ACC", true));
        // Sorted from largest to smallest area, so small rectangles are added last and sit on top
        // of the large ones.
        list.Sort((a, b) => (b.W * b.H).CompareTo(a.W * a.H));

        // Scale to fit
        double canvasW = SensorDiagram.ActualWidth > 0 ? SensorDiagram.ActualWidth : 320;
        // Before layout, ActualWidth is 0 and a width of 320 is assumed. The height always comes
        // from the canvas's set Height.
        double canvasH = SensorDiagram.Height;
        double maxW = list.Max(s => s.W), maxH = list.Max(s => s.H);
        // One mm-to-pixel scale fits the bounding box of the widest and tallest sensors, keeping
        // 20 px across and 30 px down as margin. Example: width 320, height 160, box 43.8×32.9 mm
        // gives min(300/43.8, 130/32.9) = min(6.85, 3.95) = 3.95 px per mm.
        double scale = Math.Min((canvasW - 20) / maxW, (canvasH - 30) / maxH);
        // The offsets centre that bounding box on the canvas.
        double offsetX = (canvasW - maxW * scale) / 2;
        double offsetY = (canvasH - maxH * scale) / 2;

        foreach (var s in list)
        {
            double rw = s.W * scale, rh = s.H * scale;
            // Each rectangle is centred inside the bounding box, so all sensors share one centre
            // and nest for comparison.
            double x = offsetX + (maxW * scale - rw) / 2;
            double y = offsetY + (maxH * scale - rh) / 2;
            // The current camera gets a fixed fill, with its own colour kept for the outline.
            // Reference sensors use one colour for both.
            string col = s.IsCurrent ? "#1A3050" : s.Color;

            var rect = new Rectangle
            {
                Width = rw, Height = rh,
                Stroke = new SolidColorBrush(C(s.Color)),
                StrokeThickness = s.IsCurrent ? 2 : 1,
                Fill = new SolidColorBrush(C(col)),
                Opacity = s.IsCurrent ? 0.9 : 0.4,
                RadiusX = 2, RadiusY = 2,
                ToolTip = $"{s.Name}: {s.W:F1} × {s.H:F1} mm"
            };
            if (s.IsCurrent)
                rect.StrokeDashArray = new DoubleCollection(new[] { 4.0, 2.0 });

            Canvas.SetLeft(rect, x); Canvas.SetTop(rect, y);
            SensorDiagram.Children.Add(rect);

            if (!s.IsCurrent)
            {
                // Names go inside rectangles larger than 50×16 px. Otherwise a smaller label is
                // placed just right of the rectangle.
                if (rw > 50 && rh > 16)
                {
                    var t = new TextBlock
                    {
                        Text = s.Name, FontSize = 9,
                        Foreground = new SolidColorBrush(C("#999999"))
                    };
                    Canvas.SetLeft(t, x + 4); Canvas.SetTop(t, y + 2);
                    SensorDiagram.Children.Add(t);
                }
                else
                {
                    var t = new TextBlock
                    {
                        Text = s.Name, FontSize = 8,
                        Foreground = new SolidColorBrush(C("#888888"))
                    };
                    Canvas.SetLeft(t, x + rw + 3); Canvas.SetTop(t, y);
                    SensorDiagram.Children.Add(t);
                }
            }
        }

        // Legend
        foreach (var s in list)
        {
            // The legend lists every sensor in the same area order, adding a swatch and a name per
            // entry.
            SensorLegend.Children.Add(new Border
            {
                Width = 10, Height = 10,
                Background = new SolidColorBrush(C(s.Color)),
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(8, 0, 3, 0),
                Opacity = s.IsCurrent ? 0.9 : 0.5
            });
            SensorLegend.Children.Add(new TextBlock
            {
                Text = s.Name, FontSize = 9,
                Foreground = new SolidColorBrush(C(s.IsCurrent ? "#CCCCCC" : "#888888")),
                VerticalAlignment = VerticalAlignment.Center
            });
        }
    }

    // ── Filters card ────────────────────────────────────────────────────────

    /// <summary>
    /// Lists the filters that physically exist on the selected rig's
    /// telescope. Filters attach to a specific telescope via
    /// <see cref="Filter.TelescopeId"/>, so there is nothing that has to be
    /// "defined" per rig — this is a read-out so the user can see, at a
    /// glance, what is available before planning a project. Editing lives in
    /// the Equipment → Filters panel.
    /// </summary>
    private void UpdateFilters(Telescope? scope)
    {
        FiltersPanel.Children.Clear();

        if (scope == null)
        {
            FiltersPanel.Children.Add(EmptyFiltersMessage("Select a telescope to see its filters."));
            return;
        }

        List<Filter> filters;
        try
        {
            using var db = new LogbookDbContext();
            filters = db.Filters
                        .Where(f => f.TelescopeId == scope.Id)
                        .OrderBy(f => f.Name)
                        .ToList();
        }
        catch
        {
            // A failed query shows the same message as a telescope with no filters.
            filters = new List<Filter>();
        }

        if (filters.Count == 0)
        {
            FiltersPanel.Children.Add(EmptyFiltersMessage(
                "No filters attached. Create filters and attach them to this telescope in Equipment → Filters."));
            return;
        }

        FiltersPanel.Children.Add(BuildFilterHeader());
        foreach (var f in filters)
            FiltersPanel.Children.Add(BuildFilterRow(f));
    }

    private static TextBlock EmptyFiltersMessage(string text) => new TextBlock
    {
        Text              = text,
        FontSize          = 11,
        Foreground        = RB("ThemeTextMuted"),
        FontStyle         = FontStyles.Italic,
        TextWrapping      = TextWrapping.Wrap
    };

    /// <summary>
    /// A fixed 24 px swatch column plus five equal star columns. Header and rows each build their
    /// own grid from this, so their columns line up.
    /// </summary>
    private static Grid NewFilterGrid()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });   // swatch
        for (var i = 0; i < 5; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return grid;
    }

    /// <summary>
    /// Looks the brush up in application resources at call time, so elements built here keep the
    /// theme current when built. A theme change needs the rebuild that ThemeChanged triggers.
    /// </summary>
    private static System.Windows.Media.Brush RB(string key) =>
        (System.Windows.Media.Brush)Application.Current.FindResource(key);

    /// <summary>
    /// Text is cut with an ellipsis when the column is narrow. The right margin keeps adjacent
    /// columns apart.
    /// </summary>
    private static FrameworkElement Cell(string text, int col, System.Windows.Media.Brush color,
                                        bool bold = false, TextAlignment align = TextAlignment.Left)
    {
        var tb = new TextBlock
        {
            Text              = text,
            FontSize          = 12,
            Foreground        = color,
            FontWeight        = bold ? FontWeights.SemiBold : FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment     = align,
            TextTrimming      = TextTrimming.CharacterEllipsis,
            Margin            = new Thickness(0, 0, 14, 0)
        };
        Grid.SetColumn(tb, col);
        return tb;
    }

    private static Grid BuildFilterHeader()
    {
        var grid = NewFilterGrid();
        grid.Margin = new Thickness(10, 0, 10, 4);
        grid.Children.Add(Cell("Name",    1, RB("ThemeTextMuted"), bold: true));
        grid.Children.Add(Cell("Maker",   2, RB("ThemeTextMuted"), bold: true));
        grid.Children.Add(Cell("Size",    3, RB("ThemeTextMuted"), bold: true));
        grid.Children.Add(Cell("Band",    4, RB("ThemeTextMuted"), bold: true));
        // Right-aligned to sit over the chips, which are right-aligned in their cells.
        grid.Children.Add(Cell("Default", 5, RB("ThemeTextMuted"), bold: true, align: TextAlignment.Right));
        return grid;
    }

    private static Border BuildFilterRow(Filter f)
    {
        // Guarded so one malformed hex string can't take the whole panel down.
        var fill = ParseColor(f.ColorHex, "#888888");

        var grid = NewFilterGrid();

        var swatch = new Border
        {
            Width = 14, Height = 14, CornerRadius = new CornerRadius(3),
            Background          = new SolidColorBrush(fill),
            BorderBrush         = RB("ThemeControlBorder"),
            BorderThickness     = new Thickness(1),
            VerticalAlignment   = VerticalAlignment.Center,
            Margin              = new Thickness(0, 0, 10, 0)
        };
        Grid.SetColumn(swatch, 0);
        grid.Children.Add(swatch);

        // A blank name is shown as "Filter" so the row is never empty.
        grid.Children.Add(Cell(string.IsNullOrWhiteSpace(f.Name) ? "Filter" : f.Name,
                               1, RB("ThemeTextPrimary"), bold: true));
        grid.Children.Add(Cell(f.Brand ?? "", 2, RB("ThemeTextMuted")));
        grid.Children.Add(Cell(f.Size ?? "", 3, RB("ThemeTextMuted")));
        // Shows the bandwidth when it is positive, for example 7 gives "7nm"; otherwise it shows
        // the type text.
        grid.Children.Add(Cell(f.BandwidthNm > 0
                                   ? $"{f.BandwidthNm:G}nm"
                                   : (f.Type ?? ""),
                               4, RB("ThemeTextMuted")));

        // Mirrors the flag that CmbDefaultPlan_SelectionChanged rewrites from the chosen plan.
        var def = f.DefaultOnNewProject;
        var chip = new Border
        {
            CornerRadius        = new CornerRadius(3),
            Background          = def ? new SolidColorBrush(Color.FromRgb(0x23, 0x4A, 0x2B))
                                      : RB("ThemeButtonBg"),
            Padding             = new Thickness(8, 1, 8, 1),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment   = VerticalAlignment.Center,
            Child               = new TextBlock
            {
                Text       = def ? "ON" : "OFF",
                FontSize   = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = def ? new SolidColorBrush(Color.FromRgb(0x9D, 0xD9, 0xA0))
                                 : RB("ThemeTextMuted")
            }
        };
        Grid.SetColumn(chip, 5);
        grid.Children.Add(chip);

        return new Border
        {
            Background      = RB("ThemePanelBg"),
            BorderBrush     = RB("ThemeDivider"),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(4),
            Padding         = new Thickness(10, 6, 10, 6),
            Margin          = new Thickness(0, 0, 0, 6),
            Child           = grid
        };
    }

    private void BtnEditFilters_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is MainWindow mw)
            mw.NavigateToPanel("Equipment_Filters");
    }

    private void BtnEditSite_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is MainWindow mw)
            mw.OpenSiteEditor((CmbSite.SelectedItem as ObservingSite)?.Id);
    }

    private void BtnEditTelescope_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is MainWindow mw)
            mw.OpenTelescopeEditor((CmbTelescope.SelectedItem as Telescope)?.Id);
    }

    private void BtnEditCamera_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is MainWindow mw)
            mw.OpenCameraEditor((CmbCamera.SelectedItem as Camera)?.Id);
    }

    // ── Export ──────────────────────────────────────────────────────────────

    private void BtnExportRig_Click(object sender, RoutedEventArgs e)
    {
        // Exports what the combos hold now, which may differ from the saved system.
        var siteId = (CmbSite.SelectedItem as ObservingSite)?.Id;
        var scopeId = (CmbTelescope.SelectedItem as Telescope)?.Id;
        var camId = (CmbCamera.SelectedItem as Camera)?.Id;

        if (siteId == null && scopeId == null && camId == null)
        {
            DarkMessageBox.Show("Select a site, telescope or camera to export.",
                            "Export Rig", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var name     = string.IsNullOrWhiteSpace(TxtName.Text) ? "Rig" : TxtName.Text.Trim();
        // Splitting on invalid file-name characters and joining the pieces removes them; for
        // example "Rig: A/B" becomes "Rig AB".
        var safeName = string.Concat(name.Split(System.IO.Path.GetInvalidFileNameChars()));

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title      = "Export imaging system",
            FileName   = $"AstroPM-{safeName}_{DateTime.Now:yyyyMMdd}.astropmeq",
            Filter     = "Astro PM shared equipment (*.astropmeq)|*.astropmeq",
            DefaultExt = ".astropmeq"
        };
        if (dlg.ShowDialog() != true) return;

        // Each list holds zero or one Id, matching the single selection in each combo.
        var siteIds = siteId  != null ? [siteId.Value]  : new List<int>();
        var scopeIds = scopeId != null ? [scopeId.Value] : new List<int>();
        var camIds = camId  != null ? [camId.Value]   : new List<int>();

        try
        {
            // The wait cursor is reset on both the success and the failure path.
            Mouse.OverrideCursor = Cursors.Wait;
            SharedEquipmentService.Export(siteIds, scopeIds, camIds, dlg.FileName);
            Mouse.OverrideCursor = null;

            DarkMessageBox.Show(
                $"\"{name}\" exported to:\n\n{dlg.FileName}\n\n" +
                $"Share this file — it can be imported into any Astro PM library.",
                "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            DarkMessageBox.Show("Failed to export:\n\n" + ex.Message,
                            "Export Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns the parsed colour, or the fallback when the text is blank or does not parse. The
    /// fallback goes through C, which throws, so it must be a valid literal.
    /// </summary>
    private static Color ParseColor(string? hex, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(hex))
        {
            try { return (Color)ColorConverter.ConvertFromString(hex); }
            catch { }
        }
        return C(fallback);
    }

    /// <summary>
    /// Throws on text it cannot parse. Here it is only given colour literals from this class.
    /// </summary>
    private static Color C(string hex) =>
        (Color)ColorConverter.ConvertFromString(hex);

    private void BtnCalcSampling_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is MainWindow mw)
            mw.OpenSamplingCalculatorFor(SelectedScopeId(), SelectedCameraId());
    }

    private void BtnCalcExposure_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is MainWindow mw)
            mw.OpenExposureCalculatorFor(SelectedScopeId(), SelectedCameraId());
    }

    private void BtnCalcFocalLength_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is MainWindow mw)
            mw.OpenFocalLengthCalculatorFor(SelectedScopeId());
    }

    /// <summary>
    /// Null when nothing, or an item of another type, is selected.
    /// </summary>
    private int?   SelectedScopeId()  => (CmbTelescope.SelectedItem as Telescope)?.Id;
    private int? SelectedCameraId() => (CmbCamera.SelectedItem      as Camera)?.Id;

    /// <summary>
    /// Selects the item whose Id matches, looking at the three entity types. Any other item reads
    /// as -1. A null Id or no match clears the selection.
    /// </summary>
    private static void SelectById(ComboBox cmb, int? id)
    {
        if (id == null) { cmb.SelectedIndex = -1; return; }
        foreach (var item in cmb.Items)
        {
            int itemId = item is ObservingSite s ? s.Id
                       : item is Telescope    t ? t.Id
                       : item is Camera       c ? c.Id
                       : -1;
            if (itemId == id.Value) { cmb.SelectedItem = item; return; }
        }
        cmb.SelectedIndex = -1;
    }

    /// <summary>Optical designs for which the focal length calculator is offered.</summary>
    private static bool IsAdjustableDesign(string design) =>
        design.Contains("Ritchey", System.StringComparison.OrdinalIgnoreCase) ||
        design.Contains("RC",      System.StringComparison.OrdinalIgnoreCase) ||
        design.Contains("Cassegrain", System.StringComparison.OrdinalIgnoreCase) ||
        design.Contains("Dall",    System.StringComparison.OrdinalIgnoreCase) ||
        design.Contains("Schmidt", System.StringComparison.OrdinalIgnoreCase) ||
        design.Contains("ACF",     System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Shows a connect button for the site's default remote connection, keeping its Id in Tag for
    /// the click handler. No site, no default, or a failed query hides the button and clears Tag.
    /// </summary>
    private void UpdateSiteConnectButton(int? siteId)
    {
        if (siteId == null || siteId.Value <= 0)
        {
            BtnSiteConnect.Visibility = Visibility.Collapsed;
            BtnSiteConnect.Tag = null;
            return;
        }
        try
        {
            using var db = new Data.LogbookDbContext();
            var rc = db.RemoteConnections
                       .Where(r => r.ObservingSiteId == siteId.Value && r.IsDefault)
                       .Select(r => new { r.Id, r.ConnectionName, r.ServiceType })
                       .FirstOrDefault();
            if (rc != null)
            {
                BtnSiteConnect.Tag = rc.Id;
                // Uses the connection name when set, otherwise the service type.
                BtnSiteConnect.Content = string.IsNullOrEmpty(rc.ConnectionName)
                    ? $"Connect ({rc.ServiceType})"
                    : $"Connect: {rc.ConnectionName}";
                BtnSiteConnect.Visibility = Visibility.Visible;
            }
            else
            {
                BtnSiteConnect.Visibility = Visibility.Collapsed;
                BtnSiteConnect.Tag = null;
            }
        }
        catch
        {
            BtnSiteConnect.Visibility = Visibility.Collapsed;
            BtnSiteConnect.Tag = null;
        }
    }

    private void BtnSiteConnect_Click(object sender, RoutedEventArgs e)
    {
        // The Tag check ignores clicks made while no connection Id is stored.
        if (BtnSiteConnect.Tag is int id && id > 0)
            RemoteConnectionLauncher.Launch(id);
    }

    /// <summary>
    /// Latitude and longitude both 0 count as unset and show the placeholder. While the panel is
    /// hidden it returns without touching the map; the refresh on becoming visible calls this
    /// again.
    /// </summary>
    private async void UpdateSiteMap(ObservingSite? site)
    {
        if (!IsVisible) return;   // don't spawn the WebView2 while the panel is hidden
        if (site == null || (site.LatitudeDeg == 0 && site.LongitudeDeg == 0))
        {
            SiteMapView.Visibility = Visibility.Collapsed;
            SiteMapPlaceholder.Visibility = Visibility.Visible;
            return;
        }

        SiteMapPlaceholder.Visibility = Visibility.Collapsed;
        SiteMapView.Visibility = Visibility.Visible;

        try
        {
            // The browser core is created once, on first use, and later calls only navigate.
            if (SiteMapView.CoreWebView2 == null)
            {
                await SiteMapView.EnsureCoreWebView2Async();
                // Matches the page's body background.
                SiteMapView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 17, 17, 17);
            }
            // Loads the generated page as a string, so no file is written.
            SiteMapView.NavigateToString(BuildSiteMapHtml(site));
        }
        catch
        {
            // WebView2 runtime may be missing or map tiles blocked.
            SiteMapView.Visibility = Visibility.Collapsed;
            SiteMapPlaceholder.Text = "Map unavailable";
            SiteMapPlaceholder.Visibility = Visibility.Visible;
        }
    }

    private static string BuildSiteMapHtml(ObservingSite site)
    {
        // Invariant formatting keeps '.' as the decimal point. A culture using ',' would turn 47.5
        // into "47,500000", which splits the JavaScript coordinate array.
        var ci = CultureInfo.InvariantCulture;
        string lat = site.LatitudeDeg.ToString("F6", ci);
        string lon = site.LongitudeDeg.ToString("F6", ci);
        // The name lands in HTML and inside a single-quoted JavaScript string, so markup
        // characters are entity-escaped and backslashes, single quotes and line breaks are
        // backslash-escaped. Double quotes are not touched.
        string name = (site.Name ?? "Site").Replace("\\", "\\\\").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "\\'")
            .Replace("\r", "\\r").Replace("\n", "\\n").Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029");

        // Doubled braces are literal braces in this interpolated verbatim string, so {{s}}, {{z}},
        // {{x}}, {{y}} and {{r}} reach Leaflet as its tile URL placeholders. The map opens at zoom
        // 6 with the popup already showing, and its coordinates rounded to three decimals in
        // JavaScript.
        return $@"<!DOCTYPE html>
<html>
<head>
    <meta charset=""utf-8""/>
    <style>
        body {{ margin: 0; background: #111111; }}
        #map {{ width: 100vw; height: 100vh; }}
        .leaflet-popup-content-wrapper {{ background: #2A2A2A; color: #DCDCDC; border-radius: 6px; }}
        .leaflet-popup-tip {{ background: #2A2A2A; }}
        .leaflet-popup-close-button {{ color: #888 !important; }}
        .leaflet-control-zoom a {{ background: #2A2A2A !important; color: #DCDCDC !important; border-color: #3F3F46 !important; }}
        .leaflet-control-attribution {{ background: rgba(30,30,30,0.7) !important; color: #666 !important; }}
        .leaflet-control-attribution a {{ color: #888 !important; }}
    </style>
    <link rel=""stylesheet"" href=""https://unpkg.com/leaflet@1.9.4/dist/leaflet.css""/>
    <script src=""https://unpkg.com/leaflet@1.9.4/dist/leaflet.js""></script>
</head>
<body>
    <div id=""map""></div>
    <script>
        var map = L.map('map').setView([{lat}, {lon}], 6);
        L.tileLayer('https://{{s}}.basemaps.cartocdn.com/dark_all/{{z}}/{{x}}/{{y}}{{r}}.png', {{
            attribution: '&copy; OSM &copy; CARTO', maxZoom: 19
        }}).addTo(map);
        var m = L.circleMarker([{lat}, {lon}],
            {{ radius: 9, fillColor: '#007ACC', color: '#00AAFF', weight: 2, fillOpacity: 0.85 }}).addTo(map);
        m.bindPopup('<b>{name}</b><br>' + ({lat}).toFixed(3) + '&deg;, ' + ({lon}).toFixed(3) + '&deg;');
        m.openPopup();
    </script>
</body>
</html>";
    }
}
