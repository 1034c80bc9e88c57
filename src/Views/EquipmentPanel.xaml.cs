/*
 * Edits observing sites with their remote connections, telescopes, cameras, and a telescope's
 * filters and exposure-plan templates, all stored through LogbookDbContext. Each read and write
 * opens a short-lived context. The grids are bound to ObservableCollections filled by AsNoTracking
 * queries, so edits change detached objects. Save then attaches each row as an insert (Id 0) or an
 * update, and Reload rebuilds the lists while keeping the selected site and filter telescope by
 * id. The Add, Save and Delete buttons share handlers and name their page through Tag, which Page
 * maps to a collection and grid. Plan items are edited as in-memory rows and written only by Save
 * Plan, which replaces the stored items.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace JALVOTRO.AstroPM.Views
{
    /// <summary>
    /// The equipment editors: a page each for observing sites, telescopes, cameras, and the
    /// filters and exposure-plan templates of a telescope. Rows are edited in place and written
    /// with Save; "Add from library" copies an entry of the bundled equipment library.
    /// </summary>
    public partial class EquipmentPanel : UserControl
    {
        /// <summary>
        /// Reload and the filter and connection loaders replace these collections with new
        /// instances, so code reaches them through the fields, or through Page, at the moment of
        /// use rather than keeping a reference. The exception is _planItems, which is bound once in
        /// the constructor and is only cleared and refilled.
        /// </summary>
        private ObservableCollection<ObservingSite> _sites = new();
        private ObservableCollection<Telescope> _telescopes = new();
        private ObservableCollection<Camera> _cameras = new();
        private ObservableCollection<Filter> _filters = new();
        private ObservableCollection<RemoteConnection> _connections = new();
        private ObservableCollection<PlanItemRow> _planItems = new();

        public EquipmentPanel()
        {
            InitializeComponent();
            // The library lists are bound once here. Reload refills only the database-backed
            // lists, and it has to run after InitializeComponent because it reads and sets the
            // named grids and combo.
            CmbTelescopeLibrary.ItemsSource = TelescopeLibraryService.GetAll();
            CmbCameraLibrary.ItemsSource = CameraLibraryService.GetAll();
            CmbFilterLibrary.ItemsSource = FilterLibraryService.GetAll();
            PlanItemsGrid.ItemsSource = _planItems;
            Reload();
        }

        // ── Pages ──

        /// <summary>Shows a page ("Sites", "Telescopes", "Cameras" or "Filters") with a row selected (none when null).</summary>
        public void ShowPage(string? page, int? id = null)
        {
            // Reload runs first so the requested row is in the fresh collection. An id that is
            // null or not found matches nothing, which clears that grid's selection. The Filters
            // page only switches tab.
            Reload();
            switch (page)
            {
                case "Sites": EquipmentTabs.SelectedItem = TabSites; Select(SitesGrid, _sites.FirstOrDefault(s => s.Id == id)); break;
                case "Telescopes": EquipmentTabs.SelectedItem = TabTelescopes; Select(TelescopesGrid, _telescopes.FirstOrDefault(t => t.Id == id)); break;
                case "Cameras": EquipmentTabs.SelectedItem = TabCameras; Select(CamerasGrid, _cameras.FirstOrDefault(c => c.Id == id)); break;
                case "Filters": EquipmentTabs.SelectedItem = TabFilters; break;
            }
        }

        private static void Select(DataGrid grid, object? row)
        {
            grid.SelectedItem = row;
            // A null row clears the selection and skips scrolling.
            if (row != null) grid.ScrollIntoView(row);
        }

        private void Reload()
        {
            using var db = new LogbookDbContext();
            // Selections are read as ids before the collections are replaced, because the reloaded
            // rows are new objects and the old instance would match nothing in them.
            int? siteId = (SitesGrid.SelectedItem as ObservingSite)?.Id;
            _sites = new(db.ObservingSites.AsNoTracking().OrderBy(s => s.Name).ToList());
            _telescopes = new(db.Telescopes.AsNoTracking().OrderBy(t => t.Name).ToList());
            _cameras = new(db.Cameras.AsNoTracking().OrderBy(c => c.Name).ToList());
            SitesGrid.ItemsSource = _sites;
            TelescopesGrid.ItemsSource = _telescopes;
            CamerasGrid.ItemsSource = _cameras;
            // The selected site stays selected, so its connections stay shown after a save.
            SitesGrid.SelectedItem = _sites.FirstOrDefault(s => s.Id == siteId);

            int? scopeId = (CmbFilterScope.SelectedItem as Telescope)?.Id;
            CmbFilterScope.ItemsSource = _telescopes;
            // The filter telescope is kept by id too. It falls back to the first telescope, or to
            // none when there are no telescopes.
            CmbFilterScope.SelectedItem = _telescopes.FirstOrDefault(t => t.Id == scopeId) ?? _telescopes.FirstOrDefault();
            // Called directly as well as through the combo's SelectionChanged, so filters and
            // plans are refreshed even when the assignment raises no selection change.
            LoadFiltersAndPlans();
        }

        /// <summary>Shows only the plain fields of a model: no key, timestamps, links or computed values.</summary>
        private void Grid_AutoGeneratingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            var type = e.PropertyType;
            var prop = (e.PropertyDescriptor as System.ComponentModel.PropertyDescriptor);
            // For example, double and bool count as primitive and are kept, as are double?, int?
            // and decimal. DateTime, bool?, enums and navigation properties are not primitive, so
            // they are dropped.
            bool plain = type.IsPrimitive || type == typeof(string) || type == typeof(double?) || type == typeof(int?) || type == typeof(decimal);
            // Read-only properties, such as computed values, are cancelled too, along with the
            // key, link and JSON columns named here.
            if (!plain || prop?.IsReadOnly == true || e.PropertyName is "Id" or "TelescopeId" or "ObservingSiteId" or "GainModesJson" or "ReadoutModesJson")
                e.Cancel = true;
        }

        /// <summary>
        /// IList lets the row handlers add and remove rows without knowing the model type. Any tag
        /// other than the four named ones, such as "Filters", falls through to the filters page.
        /// </summary>
        private (IList Items, DataGrid Grid) Page(string tag) => tag switch
        {
            "Sites" => (_sites, SitesGrid),
            "Telescopes" => (_telescopes, TelescopesGrid),
            "Cameras" => (_cameras, CamerasGrid),
            "Connections" => (_connections, ConnectionsGrid),
            _ => (_filters, FiltersGrid),
        };

        /// <summary>Shows the remote connections (the rig panel's and editor's Connect targets) of the selected site.</summary>
        private void SitesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int? siteId = (SitesGrid.SelectedItem as ObservingSite)?.Id;
            using var db = new LogbookDbContext();
            // Runs on every selection change, including the assignment in Reload, so after a save
            // the connections are read fresh from the database.
            _connections = new(db.RemoteConnections.AsNoTracking().Where(c => c.ObservingSiteId == siteId).OrderBy(c => c.ConnectionName).ToList());
            ConnectionsGrid.ItemsSource = _connections;
        }

        // ── Rows ──

        private void BtnAddRow_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag names the page; the same handler serves every page's Add
            // button.
            var tag = (string)((FrameworkElement)sender).Tag;
            object? row = tag switch
            {
                "Sites" => new ObservingSite { Name = "New site", TimeZoneId = TimeZoneInfo.Local.Id },
                "Telescopes" => new Telescope { Name = "New telescope", ReducerFactor = 1.0 },
                "Cameras" => new Camera { Name = "New camera" },
                // A connection belongs to a saved site.
                "Connections" when SitesGrid.SelectedItem is ObservingSite { Id: > 0 } site =>
                    new RemoteConnection { ObservingSiteId = site.Id, ConnectionName = "New connection" },
                "Connections" => null,
                _ => new Filter { Name = "New filter", TelescopeId = (CmbFilterScope.SelectedItem as Telescope)?.Id },
            };
            // The new row exists only in the collection until that page's Save. With no saved site
            // selected, nothing is added for Connections. A new filter takes the telescope chosen
            // on the filter page, or none.
            if (row == null) return;
            var (items, grid) = Page(tag);
            items.Add(row);
            Select(grid, row);
        }

        private void BtnSaveRows_Click(object sender, RoutedEventArgs e)
        {
            var tag = (string)((FrameworkElement)sender).Tag;
            var (items, grid) = Page(tag);
            // Commits a pending cell edit so the typed value is in the row object before it is
            // written; otherwise the last edited cell would be lost.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            try
            {
                using var db = new LogbookDbContext();
                foreach (var row in items)
                {
                    // The rows come from AsNoTracking queries, so this new context tracks none of
                    // them. Id 0 marks an unsaved row to insert, and every other row, changed or
                    // not, is attached as an update. Reflection is used because items holds any of
                    // the model types, each of which needs an int Id.
                    if ((int)row.GetType().GetProperty("Id")!.GetValue(row)! == 0) db.Add(row);
                    else db.Update(row);
                }
                // All inserts and updates go in one SaveChanges. If it throws, the message is
                // shown and the grid keeps the edited rows unsaved.
                db.SaveChanges();
                TxtStatus.Text = $"{tag} saved at {DateTime.Now:T}.";
                // Reload replaces the rows with database copies, so newly inserted rows show their
                // generated ids.
                Reload();
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show("Could not save:\n" + ex.Message, "Equipment", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnDeleteRow_Click(object sender, RoutedEventArgs e)
        {
            var tag = (string)((FrameworkElement)sender).Tag;
            var (items, grid) = Page(tag);
            if (grid.SelectedItem is not { } row) return;
            // The prompt names the row through its ToString.
            if (DarkMessageBox.Show($"Delete \"{row}\"? Projects and rigs that use it keep their other equipment.", "Equipment",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                using var db = new LogbookDbContext();
                // Before an entity is removed, each row that refers to it has that reference set
                // to null in this same context, so the single SaveChanges writes the unlinking and
                // the removal together. A row with Id 0 matches no case, so nothing is written and
                // the row only leaves the grid.
                switch (row)
                {
                    case ObservingSite s when s.Id > 0:
                        foreach (var p in db.Projects.Where(p => p.ObservingSiteId == s.Id)) p.ObservingSiteId = null;
                        foreach (var r in db.ImagingSystems.Where(r => r.ObservingSiteId == s.Id)) r.ObservingSiteId = null;
                        // Find loads the stored entity so this context tracks it for removal; the
                        // grid row is a detached copy.
                        db.ObservingSites.Remove(db.ObservingSites.Find(s.Id)!);
                        break;
                    case Telescope t when t.Id > 0:
                        foreach (var p in db.Projects.Where(p => p.TelescopeId == t.Id)) p.TelescopeId = null;
                        foreach (var r in db.ImagingSystems.Where(r => r.TelescopeId == t.Id)) r.TelescopeId = null;
                        foreach (var x in db.ExposurePlanTemplates.Where(x => x.TelescopeId == t.Id)) x.TelescopeId = null;
                        // The telescope's plans and filters are kept but unassigned, so they no
                        // longer show under any telescope on the filter page.
                        foreach (var f in db.Filters.Where(f => f.TelescopeId == t.Id)) f.TelescopeId = null;
                        db.Telescopes.Remove(db.Telescopes.Find(t.Id)!);
                        break;
                    case Camera c when c.Id > 0:
                        foreach (var p in db.Projects.Where(p => p.CameraId == c.Id)) p.CameraId = null;
                        foreach (var r in db.ImagingSystems.Where(r => r.CameraId == c.Id)) r.CameraId = null;
                        foreach (var x in db.ExposurePlanTemplates.Where(x => x.CameraId == c.Id)) x.CameraId = null;
                        db.Cameras.Remove(db.Cameras.Find(c.Id)!);
                        break;
                    case Filter f when f.Id > 0:
                        foreach (var es in db.ExposureSets.Where(es => es.FilterId == f.Id)) es.FilterId = null;
                        foreach (var i in db.ExposurePlanItems.Where(i => i.FilterId == f.Id)) i.FilterId = null;
                        db.Filters.Remove(db.Filters.Find(f.Id)!);
                        break;
                    case RemoteConnection c when c.Id > 0:
                        db.RemoteConnections.Remove(db.RemoteConnections.Find(c.Id)!);
                        break;
                }
                db.SaveChanges();
                // The row leaves the list only after SaveChanges succeeds; on failure it stays.
                items.Remove(row);
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show("Could not delete:\n" + ex.Message, "Equipment", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnAddFromLibrary_Click(object sender, RoutedEventArgs e)
        {
            var tag = (string)((FrameworkElement)sender).Tag;
            // A row is produced only for the page whose tag matches and whose library combo has a
            // selection; otherwise the click does nothing.
            object? row = tag switch
            {
                "Telescopes" when CmbTelescopeLibrary.SelectedItem is TelescopeLibraryEntry t => TelescopeLibraryService.ToTelescope(t),
                "Cameras" when CmbCameraLibrary.SelectedItem is CameraLibraryEntry c => CameraLibraryService.ToCamera(c),
                "Filters" when CmbFilterLibrary.SelectedItem is FilterLibraryEntry f => FilterLibraryService.ToFilter(f),
                _ => null,
            };
            if (row == null) return;
            // A library filter is attached to the telescope chosen on the filter page, like a
            // filter added by hand.
            if (row is Filter filter) filter.TelescopeId = (CmbFilterScope.SelectedItem as Telescope)?.Id;
            var (items, grid) = Page(tag);
            items.Add(row);
            Select(grid, row);
            TxtStatus.Text = $"Added \"{row}\"; press Save to keep it.";
        }

        // ── Filters and exposure plans of a telescope ──

        private void CmbFilterScope_SelectionChanged(object sender, SelectionChangedEventArgs e) => LoadFiltersAndPlans();

        private void LoadFiltersAndPlans(int? selectPlanId = null)
        {
            int? scopeId = (CmbFilterScope.SelectedItem as Telescope)?.Id;
            using var db = new LogbookDbContext();
            // Filters are loaded before the plans. ShowPlan, which runs when the plan selection
            // changes, builds the filter choices from _filters, so _filters must already hold the
            // new telescope's filters.
            _filters = new(db.Filters.AsNoTracking().Where(f => f.TelescopeId == scopeId).OrderBy(f => f.Name).ToList());
            FiltersGrid.ItemsSource = _filters;
            var plans = db.ExposurePlanTemplates.AsNoTracking().Where(p => p.TelescopeId == scopeId).OrderBy(p => p.Name).ToList();
            CmbPlans.ItemsSource = plans;
            // selectPlanId reselects a plan just created or saved. Otherwise, or if that id is not
            // found, the first plan is selected; an empty list leaves no selection.
            CmbPlans.SelectedItem = plans.FirstOrDefault(p => p.Id == selectPlanId) ?? plans.FirstOrDefault();
            // With no plans the plan selection may not change, so the editor is cleared
            // explicitly.
            if (plans.Count == 0) ShowPlan(null);
        }

        private void CmbPlans_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowPlan(CmbPlans.SelectedItem as ExposurePlanTemplate);

        private void ShowPlan(ExposurePlanTemplate? plan)
        {
            // Cleared first, so a null plan leaves an empty grid and a blank name.
            _planItems.Clear();
            TxtPlanName.Text = plan?.Name ?? "";
            if (plan == null) return;
            using var db = new LogbookDbContext();
            foreach (var item in db.ExposurePlanItems.AsNoTracking().Where(i => i.ExposurePlanTemplateId == plan.Id).OrderBy(i => i.OrderIndex))
            {
                var row = NewPlanRow(db, plan.CameraId);
                // The filter is matched by id, then by its stored name, and otherwise falls to
                // "(none)" at index 0.
                row.SelectedFilter = row.FilterChoices.FirstOrDefault(f => f.Id == item.FilterId)
                                     ?? row.FilterChoices.FirstOrDefault(f => f.Name == item.FilterName) ?? row.FilterChoices[0];
                row.ExposureSec = item.ExposureLengthSec;
                row.Count = item.PlannedCount;
                row.Gain = item.Gain;
                row.Offset = item.Offset;
                row.Binning = item.Binning;
                row.ReadoutMode = item.ReadoutMode;
                // Save writes 0 for "(none)". When no choice carries the stored id, the row shows
                // "(none)".
                row.SelectedMoonProfile = row.MoonProfileChoices.FirstOrDefault(m => m.Id == item.MoonProfileSel) ?? row.MoonProfileChoices[0];
                _planItems.Add(row);
            }
        }

        /// <summary>A plan row with the telescope's filters, the camera's readout modes and the moon profiles to choose from.</summary>
        private PlanItemRow NewPlanRow(LogbookDbContext db, int? cameraId)
        {
            // The "(none)" entry has a null Id so a plan item can leave the filter unset. Index 0
            // is also the default selection.
            var filters = new List<FilterOption> { new() { Id = null, Name = "(none)" } };
            // Only saved filters (Id > 0) are offered, since a plan item stores a FilterId.
            filters.AddRange(_filters.Where(f => f.Id > 0).Select(f => new FilterOption { Id = f.Id, Name = f.Name }));
            var moon = new List<MoonProfileChoice> { new() { Id = null, Name = "(none)" } };
            moon.AddRange(db.MoonAvoidanceProfiles.AsNoTracking().OrderBy(p => p.Name).Select(p => new MoonProfileChoice { Id = p.Id, Name = p.Name }));
            var camera = cameraId.HasValue ? db.Cameras.AsNoTracking().FirstOrDefault(c => c.Id == cameraId) : null;
            // Uses the camera's readout modes, or a single "Default" when there is no camera id,
            // no such camera, or an empty list. Gain and offset take the camera's defaults, or 0
            // without a camera.
            var modes = camera?.GetReadoutModes() is { Count: > 0 } m ? m : new List<string> { "Default" };
            return new PlanItemRow
            {
                FilterChoices = filters,
                SelectedFilter = filters[0],
                MoonProfileChoices = moon,
                SelectedMoonProfile = moon[0],
                ReadoutModeChoices = modes,
                ReadoutMode = modes[0],
                Gain = camera?.DefaultGain ?? 0,
                Offset = camera?.DefaultOffset ?? 0,
            };
        }

        private void BtnNewPlan_Click(object sender, RoutedEventArgs e)
        {
            if (CmbFilterScope.SelectedItem is not Telescope scope) return;
            using var db = new LogbookDbContext();
            // The plan is saved at once so it gets an id; LoadFiltersAndPlans then selects it,
            // which shows its empty item grid.
            var plan = new ExposurePlanTemplate { Name = string.IsNullOrWhiteSpace(TxtPlanName.Text) ? "New plan" : TxtPlanName.Text.Trim(), TelescopeId = scope.Id };
            db.ExposurePlanTemplates.Add(plan);
            db.SaveChanges();
            LoadFiltersAndPlans(plan.Id);
        }

        private void BtnSavePlan_Click(object sender, RoutedEventArgs e)
        {
            if (CmbPlans.SelectedItem is not ExposurePlanTemplate selected) return;
            PlanItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            using var db = new LogbookDbContext();
            // Loaded tracked, with its items, so the old items can be removed.
            var plan = db.ExposurePlanTemplates.Include(p => p.Items).First(p => p.Id == selected.Id);
            if (!string.IsNullOrWhiteSpace(TxtPlanName.Text)) plan.Name = TxtPlanName.Text.Trim();
            // Items are replaced wholesale: the old ones are removed and each grid row is written
            // anew.
            db.ExposurePlanItems.RemoveRange(plan.Items);
            int order = 0;
            foreach (var row in _planItems)
            {
                // OrderIndex counts from 0 in grid order, so three rows get 0, 1 and 2, the order
                // ShowPlan reads back. FilterName is blank for "(none)", and a missing moon
                // profile is stored as 0.
                plan.Items.Add(new ExposurePlanItem
                {
                    FilterId = row.SelectedFilter?.Id,
                    FilterName = row.SelectedFilter?.Id != null ? row.SelectedFilter.Name : "",
                    ExposureLengthSec = row.ExposureSec,
                    PlannedCount = row.Count,
                    Gain = row.Gain,
                    Offset = row.Offset,
                    Binning = row.Binning,
                    ReadoutMode = row.ReadoutMode,
                    MoonProfileSel = row.SelectedMoonProfile?.Id ?? 0,
                    OrderIndex = order++,
                });
            }
            db.SaveChanges();
            TxtStatus.Text = $"Plan \"{plan.Name}\" saved.";
            // Reloading with the plan's id keeps it selected and rebuilds its rows from the saved
            // items.
            LoadFiltersAndPlans(plan.Id);
        }

        private void BtnDeletePlan_Click(object sender, RoutedEventArgs e)
        {
            if (CmbPlans.SelectedItem is not ExposurePlanTemplate selected) return;
            if (DarkMessageBox.Show($"Delete the plan \"{selected.Name}\"?", "Exposure plans",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            using var db = new LogbookDbContext();
            // Imaging systems that use this plan as their default are unlinked first. The template
            // is loaded with its items so the context tracks them when it is removed.
            foreach (var r in db.ImagingSystems.Where(r => r.DefaultExposurePlanId == selected.Id)) r.DefaultExposurePlanId = null;
            db.ExposurePlanTemplates.Remove(db.ExposurePlanTemplates.Include(p => p.Items).First(p => p.Id == selected.Id));
            db.SaveChanges();
            // No id is passed, so the first remaining plan is selected.
            LoadFiltersAndPlans();
        }

        private void BtnAddPlanItem_Click(object sender, RoutedEventArgs e)
        {
            if (CmbPlans.SelectedItem is not ExposurePlanTemplate plan) return;
            using var db = new LogbookDbContext();
            // The new row uses the plan's camera for readout modes and the default gain and
            // offset. It stays in memory until Save Plan.
            _planItems.Add(NewPlanRow(db, plan.CameraId));
        }

        private void BtnRemovePlanItem_Click(object sender, RoutedEventArgs e)
        {
            if (PlanItemsGrid.SelectedItem is PlanItemRow row) _planItems.Remove(row);
        }

        // ── Import ──

        private void BtnImportEquipment_Click(object sender, RoutedEventArgs e)
        {
            // The dialog lists only .astropmeq files.
            var dlg = new OpenFileDialog { Filter = "Astro PM shared equipment (*.astropmeq)|*.astropmeq" };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // The preview reads the package and the names already stored, without writing
                // anything. CommitImport runs only after the user confirms, and it is given the
                // file name and the include choices.
                var preview = SharedEquipmentService.ReadPreview(dlg.FileName);
                var pkg = preview.Package;
                var choices = new EquipmentImportChoices();
                var lines = new List<string>();
                // Offer fills an include map keyed by each package name and adds one line to the
                // prompt per name; a null list offers nothing. New names are included, and
                // existing ones are skipped, except telescopes.
                void Offer(IEnumerable<string>? names, HashSet<string> existing, Dictionary<string, bool> include, string kind)
                {
                    foreach (var name in names ?? Enumerable.Empty<string>())
                    {
                        bool isNew = !existing.Contains(name);
                        // An existing telescope is still offered: the import skips it but adds its filters.
                        include[name] = isNew || kind == "Telescope";
                        lines.Add($"{kind}: {name}{(isNew ? "" : "  (already here, skipped)")}");
                    }
                }
                Offer(pkg.ObservingSites?.Select(s => s.Name), preview.ExistingSiteNames, choices.IncludeSiteByOriginalName, "Site");
                Offer(pkg.Telescopes?.Select(t => t.Name), preview.ExistingTelescopeNames, choices.IncludeTelescopeByOriginalName, "Telescope");
                Offer(pkg.Cameras?.Select(c => c.Name), preview.ExistingCameraNames, choices.IncludeCameraByOriginalName, "Camera");
                // Filters are not offered one by one; the prompt shows only their count.
                lines.Add($"Filters: {pkg.Filters?.Count ?? 0}");
                if (DarkMessageBox.Show("Import this equipment?\n\n" + string.Join("\n", lines), "Import Equipment",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                var result = SharedEquipmentService.CommitImport(dlg.FileName, choices);
                // Reload so the grids and the filter-page telescope list show the imported rows.
                Reload();
                DarkMessageBox.Show(result.Summary(), "Import Equipment", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show("Could not import:\n" + ex.Message, "Import Equipment", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
