/*
 * A WPF user control that lists cloud targets from ProjectSyncService, lets the user filter, sort,
 * group and delete them, and shows a banner for targets that match no local observing site.
 * LoadTargets fetches the list and splits it into _allTargets and _orphanedTargets, which the
 * other methods read. It then builds the filter checkboxes, restores the saved group and sort
 * choices, and calls ApplyFilters, which rebuilds the displayed view each time a filter, sort or
 * grouping changes. Filter selections and group/sort choices are stored as AppSetting rows through
 * short-lived LogbookDbContext instances, and read or write errors are ignored. Every delete path
 * calls the sync service and then reloads the whole list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using Microsoft.EntityFrameworkCore;

namespace JALVOTRO.AstroPM.Views
{
    public partial class CloudProjectsPanel : UserControl
    {
        /// <summary>
        /// Cloud targets whose LocationName matches a local observing site. This stays null until a
        /// load succeeds, and several handlers return early while it is null.
        /// </summary>
        private List<ProjectSyncService.CloudTarget>? _allTargets;
        /// <summary>
        /// Cloud targets whose site matches no local observing site. They are never listed; they
        /// only feed the banner count and BtnCleanOrphaned_Click.
        /// </summary>
        private List<ProjectSyncService.CloudTarget>? _orphanedTargets;
        /// <summary>
        /// Set between the fetch and the end of restoring filters and preferences. Handlers that
        /// check it skip their work, so combo selections set by code do not trigger ApplyFilters or
        /// overwrite saved preferences with half-restored state.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Set while code assigns ChkSelectAll.IsChecked, so ChkSelectAll_Changed does not tick or
        /// untick every visible target in response.
        /// </summary>
        private bool _updatingSelectAll;
        /// <summary>
        /// Limits the automatic active-only cleanup to one run until BtnRefresh_Click clears it.
        /// </summary>
        private bool _cleanupRanThisSession;
        /// <summary>
        /// Sort direction. It defaults to ascending and is restored from the stored "asc"/"desc"
        /// value.
        /// </summary>
        private bool _sortAscending = true;

        // AppSetting keys for persisted filter selections
        private const string FilterSitesKey     = "CloudTargets_FilterSites";
        private const string FilterScopesKey    = "CloudTargets_FilterScopes";
        private const string FilterCamerasKey   = "CloudTargets_FilterCameras";
        /// <summary>
        /// Group and sort choices are stored as combo-box indexes, not labels, so reordering the
        /// combo items changes what a stored value means.
        /// </summary>
        private const string GroupByPrefKey     = "CloudTargets_GroupBy";
        private const string SortByPrefKey      = "CloudTargets_SortBy";
        private const string SortDirPrefKey     = "CloudTargets_SortDir";

        public CloudProjectsPanel()
        {
            InitializeComponent();

            // Both combos share one handler, which reapplies the filters and saves the group/sort
            // choices.
            CmbGroupBy.SelectionChanged += CmbFilter_Changed;
            CmbSortBy.SelectionChanged  += CmbFilter_Changed;

            // Each Loaded event runs a full fetch, so showing the control again refetches from the
            // cloud.
            Loaded         += (_, _) => LoadTargets();
            // Saves only after a list has loaded, so a panel that never loaded cannot overwrite
            // stored choices with the combos' default indexes.
            Unloaded       += (_, _) => { if (_allTargets != null) SaveGroupSortPreferences(); };
            IsVisibleChanged += (_, e) =>
            {
                // Same save when the control becomes hidden; becoming visible does nothing here.
                if (e.NewValue is bool visible && !visible && _allTargets != null)
                    SaveGroupSortPreferences();
            };
        }

        // ── Data loading ──────────────────────────────────────────────────────

        private async void LoadTargets()
        {
            AppLog.Log("CloudTargets", "LoadTargets: fetching cloud targets");
            // Without a sync token the panel shows the no-token message and skips the fetch
            // entirely.
            if (string.IsNullOrEmpty(LicenseService.GetSyncToken()))
            {
                PanelNoToken.Visibility = Visibility.Visible;
                PanelContent.Visibility = Visibility.Collapsed;
                TxtLoading.Visibility   = Visibility.Collapsed;
                return;
            }

            PanelNoToken.Visibility = Visibility.Collapsed;
            PanelContent.Visibility = Visibility.Collapsed;
            TxtLoading.Visibility   = Visibility.Visible;

            // The select-all box is cleared under the guard so the handler does not change any
            // target's IsSelected.
            _updatingSelectAll = true;
            ChkSelectAll.IsChecked = false;
            _updatingSelectAll = false;
            BtnDeleteSelected.Visibility = Visibility.Collapsed;
            OrphanedBanner.Visibility    = Visibility.Collapsed;
            PanelEmptyInstructions.Visibility = Visibility.Collapsed;
            TxtEmpty.Visibility = Visibility.Collapsed;

            try
            {
                // The continuation after this await runs back on the UI thread under WPF's
                // synchronization context, so the control updates below are allowed.
                var (ok, targets, error) = await ProjectSyncService.ListProjectsAsync();
                // _loading is raised before the combos and checkboxes are filled, because
                // RestoreGroupSortPreferences changes SelectedIndex and that fires
                // CmbFilter_Changed.
                _loading                  = true;
                TxtLoading.Visibility     = Visibility.Collapsed;
                PanelContent.Visibility   = Visibility.Visible;

                if (ok)
                {
                    // Partition by whether the target's site matches a local observing site.
                    // A mismatch means another install or an old/renamed site — not
                    // something this app should delete without the user's say-so.
                    var localSiteNames = GetLocalSiteNames();
                    // Names are compared case-insensitively. A null LocationName becomes "", and
                    // GetLocalSiteNames never returns an empty name, so a target with no site
                    // always lands in the orphaned list.
                    _allTargets = targets.Where(t => localSiteNames.Contains(t.LocationName ?? "", StringComparer.OrdinalIgnoreCase)).ToList();
                    _orphanedTargets = targets.Where(t => !localSiteNames.Contains(t.LocationName ?? "", StringComparer.OrdinalIgnoreCase)).ToList();
                    UpdateOrphanedBanner();

                    PopulateFilterCombos();
                    // Restored while _loading is still true, so restoring does not call
                    // ApplyFilters several times or save partial state.
                    RestoreGroupSortPreferences();
                    _loading = false;

                    // A failed load earlier may have replaced the empty-state text.
                    TxtEmpty.Text = "No cloud targets match the current filters.";
                    // The first real filter pass. It fills the list, the count text and the delete
                    // button.
                    ApplyFilters();

                    // Hides any no-match text ApplyFilters may have shown. The instructions panel
                    // appears only when the account has no targets in either list.
                    TxtEmpty.Visibility   = Visibility.Collapsed;
                    PanelEmptyInstructions.Visibility = _allTargets.Count == 0 && _orphanedTargets.Count == 0
                        ? Visibility.Visible : Visibility.Collapsed;

                    // Auto-cleanup starts only when active-only sync is enabled and matched
                    // targets exist. The flag is set before starting, so the reload that cleanup
                    // triggers does not start a second run.
                    if (SettingsPanel.IsSyncActiveOnlyEnabled && _allTargets.Count > 0 && !_cleanupRanThisSession)
                    {
                        _cleanupRanThisSession = true;
                        // Fire-and-forget. CleanupNonActiveTargetsAsync catches its own
                        // exceptions.
                        _ = CleanupNonActiveTargetsAsync(_allTargets);
                    }
                }
                else
                {
                    // On a reported failure the error replaces the empty-state text, and the list
                    // and count are cleared.
                    _loading            = false;
                    TxtEmpty.Text       = $"Failed to load: {error}";
                    TxtEmpty.Visibility = Visibility.Visible;
                    TargetList.ItemsSource = null;
                    TxtTargetCount.Text = "";
                }
            }
            catch (Exception ex)
            {
                _loading            = false;
                TxtLoading.Visibility = Visibility.Collapsed;
                PanelContent.Visibility = Visibility.Visible;
                TxtEmpty.Text       = $"Error loading cloud targets: {ex.Message}";
                TxtEmpty.Visibility = Visibility.Visible;
                TargetList.ItemsSource = null;
                TxtTargetCount.Text = "";
            }
        }

        // ── Filter combos (multi-select checkboxes) ───────────────────────────

        private void PopulateFilterCombos()
        {
            // Saved selections are '|'-joined names. Empty pieces are dropped and each name is
            // trimmed, so "Home||Remote " gives {"Home","Remote"}. Any database error falls back
            // to no selections, which means no filtering.
            if (_allTargets == null) return;

            HashSet<string> savedSites, savedScopes, savedCameras;
            try
            {
                using var db = new LogbookDbContext();
                savedSites   = db.AppSettings.FirstOrDefault(s => s.Key == FilterSitesKey)?.Value is string ss
                    ? ss.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToHashSet()
                    : new();
                savedScopes  = db.AppSettings.FirstOrDefault(s => s.Key == FilterScopesKey)?.Value is string sc
                    ? sc.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToHashSet()
                    : new();
                savedCameras = db.AppSettings.FirstOrDefault(s => s.Key == FilterCamerasKey)?.Value is string sca
                    ? sca.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToHashSet()
                    : new();
            }
            catch { savedSites = new(); savedScopes = new(); savedCameras = new(); }

            // Sites
            PnlFilterSites.Children.Clear();
            // Options are the distinct non-empty site names among matched targets, in alphabetical
            // order. A saved name with no current target gets no checkbox, so the next save drops
            // it.
            foreach (var name in _allTargets.Select(t => t.LocationName).Where(n => !string.IsNullOrEmpty(n)).Distinct().OrderBy(n => n))
            {
                // Tag holds the raw name that GetCheckedNames uses for filtering; Content is only
                // the label.
                var cb = new CheckBox { Content = name, Tag = name, Style = (Style)FindResource("MultiFilterCheckBox"), Margin = new Thickness(0, 2, 0, 2) };
                cb.IsChecked = savedSites.Contains(name);
                // Handlers are attached after IsChecked is set, so restoring a saved tick does not
                // fire FilterCheckBox_Changed.
                cb.Checked   += FilterCheckBox_Changed;
                cb.Unchecked += FilterCheckBox_Changed;
                PnlFilterSites.Children.Add(cb);
            }

            // Telescopes
            PnlFilterScopes.Children.Clear();
            foreach (var name in _allTargets.Select(t => t.TelescopeName).Where(n => !string.IsNullOrEmpty(n)).Distinct().OrderBy(n => n))
            {
                var cb = new CheckBox { Content = name, Tag = name, Style = (Style)FindResource("MultiFilterCheckBox"), Margin = new Thickness(0, 2, 0, 2) };
                cb.IsChecked = savedScopes.Contains(name);
                cb.Checked   += FilterCheckBox_Changed;
                cb.Unchecked += FilterCheckBox_Changed;
                PnlFilterScopes.Children.Add(cb);
            }

            // Cameras
            PnlFilterCameras.Children.Clear();
            foreach (var name in _allTargets.Select(t => t.CameraName).Where(n => !string.IsNullOrEmpty(n)).Distinct().OrderBy(n => n))
            {
                var cb = new CheckBox { Content = name, Tag = name, Style = (Style)FindResource("MultiFilterCheckBox"), Margin = new Thickness(0, 2, 0, 2) };
                cb.IsChecked = savedCameras.Contains(name);
                cb.Checked   += FilterCheckBox_Changed;
                cb.Unchecked += FilterCheckBox_Changed;
                PnlFilterCameras.Children.Add(cb);
            }

            // Button labels are refreshed once, after all three panels are rebuilt.
            UpdateFilterButtonTexts();
        }

        /// <summary>
        /// Order matters here: labels first, then the view, then persistence, so the stored
        /// selection always matches what was applied.
        /// </summary>
        private void FilterCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            UpdateFilterButtonTexts();
            ApplyFilters();
            SaveFilterSelections();
        }

        private void UpdateFilterButtonTexts()
        {
            TglFilterSite.Content   = GetFilterButtonText(PnlFilterSites,   "All Sites");
            TglFilterScope.Content  = GetFilterButtonText(PnlFilterScopes,  "All Telescopes");
            TglFilterCamera.Content = GetFilterButtonText(PnlFilterCameras, "All Cameras");
        }

        /// <summary>
        /// Joins the labels of the ticked boxes, so ticking "A" and "B" gives "A, B". With nothing
        /// ticked it returns allLabel.
        /// </summary>
        private static string GetFilterButtonText(Panel panel, string allLabel)
        {
            var selected = panel.Children.OfType<CheckBox>()
                                         .Where(cb => cb.IsChecked == true)
                                         .Select(cb => cb.Content?.ToString() ?? "")
                                         .ToList();
            return selected.Count > 0 ? string.Join(", ", selected) : allLabel;
        }

        /// <summary>
        /// Reads Tag rather than Content and skips boxes whose Tag is not a string.
        /// </summary>
        private static HashSet<string> GetCheckedNames(Panel panel) =>
            panel.Children.OfType<CheckBox>()
                          .Where(cb => cb.IsChecked == true && cb.Tag is string)
                          .Select(cb => (string)cb.Tag!)
                          .ToHashSet();

        /// <summary>
        /// All three keys are written in a single SaveChanges. If the save fails the error is
        /// swallowed, and the selection lasts only until the next load.
        /// </summary>
        private void SaveFilterSelections()
        {
            try
            {
                using var db = new LogbookDbContext();
                SaveSetting(db, FilterSitesKey,   string.Join("|", GetCheckedNames(PnlFilterSites)));
                SaveSetting(db, FilterScopesKey,  string.Join("|", GetCheckedNames(PnlFilterScopes)));
                SaveSetting(db, FilterCamerasKey, string.Join("|", GetCheckedNames(PnlFilterCameras)));
                db.SaveChanges();
            }
            catch { }
        }

        /// <summary>
        /// Insert-or-update on a tracked query, so changing Value is picked up. The caller must
        /// call SaveChanges.
        /// </summary>
        private static void SaveSetting(LogbookDbContext db, string key, string value)
        {
            var s = db.AppSettings.FirstOrDefault(s => s.Key == key);
            if (s != null) s.Value = value;
            else db.AppSettings.Add(new AppSetting { Key = key, Value = value });
        }

        // ── Filter / sort ─────────────────────────────────────────────────────

        private void CmbFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Ignored during loading and before any list exists.
            if (_loading || _allTargets == null) return;
            ApplyFilters();
            SaveGroupSortPreferences();
        }

        /// <summary>
        /// Flips the direction, updates the button label, and applies and saves right away.
        /// </summary>
        private void BtnSortDir_Click(object sender, RoutedEventArgs e)
        {
            _sortAscending = !_sortAscending;
            BtnSortDir.Content = _sortAscending ? "A→Z" : "Z→A";
            ApplyFilters();
            SaveGroupSortPreferences();
        }

        private void SaveGroupSortPreferences()
        {
            try
            {
                using var db = new LogbookDbContext();
                SaveSetting(db, GroupByPrefKey, CmbGroupBy.SelectedIndex.ToString());
                SaveSetting(db, SortByPrefKey,  CmbSortBy.SelectedIndex.ToString());
                SaveSetting(db, SortDirPrefKey, _sortAscending ? "asc" : "desc");
                db.SaveChanges();
            }
            catch { }
        }

        /// <summary>
        /// A missing, unparsable or out-of-range index leaves that combo's current selection
        /// unchanged.
        /// </summary>
        private void RestoreGroupSortPreferences()
        {
            try
            {
                using var db = new LogbookDbContext();
                var groupSetting = db.AppSettings.AsNoTracking().FirstOrDefault(s => s.Key == GroupByPrefKey);
                if (groupSetting != null && int.TryParse(groupSetting.Value, out int gi) &&
                    gi >= 0 && gi < CmbGroupBy.Items.Count)
                    CmbGroupBy.SelectedIndex = gi;

                var sortSetting = db.AppSettings.AsNoTracking().FirstOrDefault(s => s.Key == SortByPrefKey);
                if (sortSetting != null && int.TryParse(sortSetting.Value, out int si) &&
                    si >= 0 && si < CmbSortBy.Items.Count)
                    CmbSortBy.SelectedIndex = si;

                var dirSetting = db.AppSettings.AsNoTracking().FirstOrDefault(s => s.Key == SortDirPrefKey);
                // Any stored value other than "desc", including a missing row, means ascending.
                _sortAscending = dirSetting?.Value != "desc";
                BtnSortDir.Content = _sortAscending ? "A→Z" : "Z→A";
            }
            catch { }
        }

        /// <summary>
        /// Builds the displayed list from _allTargets. The active-only status filter runs first.
        /// Within one category the ticked names are ORed, and the categories are ANDed. An empty
        /// category does not filter. For example, site {A} with cameras {X,Y} keeps targets at site
        /// A using camera X or Y.
        /// </summary>
        private void ApplyFilters()
        {
            if (_allTargets == null) return;
            IEnumerable<ProjectSyncService.CloudTarget> filtered = _allTargets;

            // With "sync active only" on, show only targets whose status is Active.
            if (SettingsPanel.IsSyncActiveOnlyEnabled)
                filtered = filtered.Where(t => t.Status.Equals("Active", StringComparison.OrdinalIgnoreCase));

            // Matching is exact and case-sensitive, because the HashSet uses the default comparer.
            var siteNames = GetCheckedNames(PnlFilterSites);
            if (siteNames.Count > 0)
                filtered = filtered.Where(t => siteNames.Contains(t.LocationName));

            var scopeNames = GetCheckedNames(PnlFilterScopes);
            if (scopeNames.Count > 0)
                filtered = filtered.Where(t => scopeNames.Contains(t.TelescopeName));

            var camNames = GetCheckedNames(PnlFilterCameras);
            if (camNames.Count > 0)
                filtered = filtered.Where(t => camNames.Contains(t.CameraName));

            // The sort key comes from the selected item's label text. An unknown or missing label
            // sorts by TargetName, and null fields sort as "".
            string sortField = (CmbSortBy.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Name";
            Func<ProjectSyncService.CloudTarget, string> keySelector = sortField switch
            {
                "Site"      => t => t.LocationName ?? "",
                "Telescope" => t => t.TelescopeName ?? "",
                "Camera"    => t => t.CameraName ?? "",
                _           => t => t.TargetName ?? ""
            };
            // Materialised into a list so the count and the Except below work on a fixed set.
            var sorted = _sortAscending
                ? filtered.OrderBy(keySelector).ToList()
                : filtered.OrderByDescending(keySelector).ToList();

            string groupField = (CmbGroupBy.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "None";
            // Grouping uses property names on CloudTarget. Any label other than the three listed
            // adds no grouping.
            var view = new ListCollectionView(sorted);
            if (groupField != "None")
            {
                string? propName = groupField switch
                {
                    "Site"      => "LocationName",
                    "Telescope" => "TelescopeName",
                    "Camera"    => "CameraName",
                    _           => null
                };
                if (propName != null)
                    view.GroupDescriptions.Add(new PropertyGroupDescription(propName));
            }

            TargetList.ItemsSource  = view;
            // Gives "1 target" or, for example, "3 targets".
            TxtTargetCount.Text     = $"{sorted.Count} target{(sorted.Count != 1 ? "s" : "")}";
            TxtEmpty.Visibility     = sorted.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Targets the filters hide are unticked, so the count and the delete cover only what
            // is shown.
            foreach (var t in _allTargets.Except(sorted))
                t.IsSelected = false;
            // Counts ticks across all targets; after the unticking above, that equals the ticked
            // visible ones.
            UpdateDeleteSelectedButton();
        }

        // ── Refresh and empty state ───────────────────────────────────────────

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the flag lets the active-only cleanup run again on this reload.
            _cleanupRanThisSession = false;
            LoadTargets();
        }

        private void BtnGoToSettings_Click(object sender, RoutedEventArgs e)
        {
            // Navigates only when the control is hosted in a MainWindow; otherwise the click does
            // nothing.
            if (Window.GetWindow(this) is MainWindow mw)
                mw.NavigateToPanel("Settings_PlateSolving");
        }

        // ── Individual delete ─────────────────────────────────────────────────

        private async void BtnDeleteTarget_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless the sender is a Button whose Tag is a CloudTarget.
            if (sender is not Button btn || btn.Tag is not ProjectSyncService.CloudTarget target) return;

            var displayName = target.ProjectName;
            AppLog.Log("CloudTargets", $"BtnDeleteTarget_Click: deleting \"{displayName}\"");
            var site = target.LocationName;
            if (DarkMessageBox.Show($"Remove \"{displayName}\" from the cloud? This will not delete the local project.",
                "Remove Cloud Target", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            btn.IsEnabled = false;
            try
            {
                // Deletes by project name and site. On success the whole list is reloaded rather
                // than the item being removed locally. The button is re-enabled in finally
                // whatever the outcome.
                var (ok, error) = await ProjectSyncService.DeleteProjectAsync(displayName, site);
                if (ok) LoadTargets();
                else DarkMessageBox.Show(error, "Delete Failed",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex) { DarkMessageBox.Show($"Error: {ex.Message}", "Delete Failed", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { btn.IsEnabled = true; }
        }

        // ── Bulk delete ───────────────────────────────────────────────────────

        private void ChkSelectAll_Changed(object sender, RoutedEventArgs e)
        {
            // Ignored while loading, while code is setting the box, or before any list exists.
            if (_loading || _updatingSelectAll || _allTargets == null) return;
            bool select = ChkSelectAll.IsChecked == true;
            // Only the currently filtered targets are selected or cleared; ApplyFilters unticks
            // the hidden ones, so the count and the delete cover only what is shown.
            foreach (var t in GetVisibleTargets())
                t.IsSelected = select;
            UpdateDeleteSelectedButton();
        }

        private void ChkTargetSelect_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            // Recomputes the tri-state box, then the delete button, after one target's tick
            // changes.
            UpdateSelectAllState();
            UpdateDeleteSelectedButton();
        }

        /// <summary>
        /// All visible targets ticked gives checked; some ticked gives null (indeterminate); none
        /// ticked or none visible gives unchecked. The guard keeps ChkSelectAll_Changed from acting
        /// on these assignments.
        /// </summary>
        private void UpdateSelectAllState()
        {
            _updatingSelectAll = true;
            var visible = GetVisibleTargets();
            if (visible.Count == 0)
                ChkSelectAll.IsChecked = false;
            else if (visible.All(t => t.IsSelected))
                ChkSelectAll.IsChecked = true;
            else if (visible.Any(t => t.IsSelected))
                ChkSelectAll.IsChecked = null;
            else
                ChkSelectAll.IsChecked = false;
            _updatingSelectAll = false;
        }

        private void UpdateDeleteSelectedButton()
        {
            // Counts over all matched targets, not only visible ones; ApplyFilters unticks hidden
            // ones so both agree.
            int count = _allTargets?.Count(t => t.IsSelected) ?? 0;
            BtnDeleteSelected.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            TxtDeleteSelectedLabel.Text = $"Delete Selected ({count})";
        }

        private List<ProjectSyncService.CloudTarget> GetVisibleTargets()
        {
            // Reads the view ApplyFilters built. After a failed load ItemsSource is null, so this
            // returns an empty list.
            if (TargetList.ItemsSource is ListCollectionView lcv)
                return lcv.Cast<ProjectSyncService.CloudTarget>().ToList();
            return new List<ProjectSyncService.CloudTarget>();
        }

        private async void BtnDeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            var selected = _allTargets?.Where(t => t.IsSelected).ToList();
            // Does nothing when no list has loaded or nothing is ticked.
            if (selected == null || selected.Count == 0) return;

            AppLog.Log("CloudTargets", $"BtnDeleteSelected_Click: deleting {selected.Count} targets");
            if (DarkMessageBox.Show(
                    $"Remove {selected.Count} target{(selected.Count == 1 ? "" : "s")} from the cloud?\nThis will not delete any local projects.",
                    "Remove Cloud Targets", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            BtnDeleteSelected.IsEnabled = false;
            try
            {
                // Sends (ProjectName, LocationName) pairs in one bulk call; the deleted count is
                // discarded here.
                var (ok, _, error) = await ProjectSyncService.DeleteProjectsBulkAsync(
                    selected.Select(t => (t.ProjectName, t.LocationName)).ToList());
                if (ok)
                {
                    // This assignment is not guarded, so ChkSelectAll_Changed runs and unticks the
                    // visible targets before the reload replaces the list.
                    ChkSelectAll.IsChecked = false;
                    LoadTargets();
                }
                else DarkMessageBox.Show(error, "Delete Failed",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex) { DarkMessageBox.Show($"Error: {ex.Message}", "Delete Failed", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { BtnDeleteSelected.IsEnabled = true; }
        }

        // ── Orphaned cloud targets ────────────────────────────────────────────
        // (cloud coordinates left over from another install or a renamed/old site,
        //  shown to the user but never cleaned up implicitly)

        private void UpdateOrphanedBanner()
        {
            // The banner shows the orphaned count and hides when there are none.
            int count = _orphanedTargets?.Count ?? 0;
            if (count > 0)
            {
                TxtOrphanedInfo.Text =
                    $"{count} cloud target{(count == 1 ? "" : "s")} on this account don't match any " +
                    "observing site on this machine — likely left over from another Astro PM install or an " +
                    "old/renamed site. They're hidden here, but other apps (e.g. NINA) still see them. " +
                    "\"Clean Up\" removes them from the cloud — local projects and data are untouched.";
                OrphanedBanner.Visibility = Visibility.Visible;
            }
            else
            {
                OrphanedBanner.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Removes orphaned targets after confirmation. An orphan is held back only when it has no
        /// site and its name matches a matched target's name case-insensitively. For example, a
        /// site-less orphan named like a matched project is skipped, while the same name with any
        /// site set is kept for deletion.
        /// </summary>
        private async void BtnCleanOrphaned_Click(object sender, RoutedEventArgs e)
        {
            var orphans = _orphanedTargets?.ToList();
            if (orphans == null || orphans.Count == 0) return;

            // Never act blindly: skip targets that have no site set and share a name with a
            // cloud target at a local site — they can't be told apart safely from here.
            var localNames = new HashSet<string>(
                (_allTargets ?? new List<ProjectSyncService.CloudTarget>()).Select(t => t.ProjectName ?? ""),
                StringComparer.OrdinalIgnoreCase);
            var safe = orphans.Where(o => !string.IsNullOrEmpty(o.LocationName) || !localNames.Contains(o.ProjectName ?? "")).ToList();
            // Skipped items are reported in the confirmation footer.
            int skipped = orphans.Count - safe.Count;

            if (safe.Count == 0)
            {
                DarkMessageBox.Show("The orphaned targets share names with local projects and have no site set, so they can't be removed safely from here. Rename or remove them from the originating install instead.",
                    "Nothing Safe to Clean", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The preview lists at most 15 entries, so 20 candidates show 15 lines plus "…and 5
            // more". A missing site is shown as "no site".
            var list = string.Join("\n", safe.Take(15).Select(t => $"  • {t.ProjectName}  ({(string.IsNullOrEmpty(t.LocationName) ? "no site" : t.LocationName)})"));
            if (safe.Count > 15) list += $"\n  • …and {safe.Count - 15} more";
            var footer = skipped > 0 ? $"\n\n({skipped} skipped — same name as a local project, no site set.)" : "";

            var res = DarkMessageBox.Show(
                $"Remove {safe.Count} orphaned cloud target{(safe.Count == 1 ? "" : "s")} that match no site on this machine?\n\n{list}\n\n" +
                "This deletes only the cloud coordinates — local projects and data are untouched. Only do this if no other machine on this account still needs them." + footer,
                "Clean Up Orphaned Targets", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (res != MessageBoxResult.Yes) return;

            BtnCleanOrphaned.IsEnabled = false;
            try
            {
                // Uses the deleted count returned by the service in the success message, then
                // reloads.
                var (ok, deleted, error) = await ProjectSyncService.DeleteProjectsBulkAsync(
                    safe.Select(t => (t.ProjectName, t.LocationName)).ToList());
                if (ok)
                {
                    DarkMessageBox.Show($"Removed {deleted} orphaned cloud target{(deleted == 1 ? "" : "s")} from the cloud.",
                        "Cleanup Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                    LoadTargets();
                }
                else DarkMessageBox.Show(error, "Cleanup Failed",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex) { DarkMessageBox.Show($"Error: {ex.Message}", "Cleanup Failed", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { BtnCleanOrphaned.IsEnabled = true; }
        }

        // ── Active Only cleanup ──────────────────────────────────────────────

        private static HashSet<string> GetLocalSiteNames()
        {
            // Returns a case-insensitive set of non-empty observing-site names. On a database
            // error it returns an empty set, which makes every cloud target orphaned.
            try
            {
                using var db = new LogbookDbContext();
                return db.ObservingSites.Select(s => s.Name).Where(n => !string.IsNullOrEmpty(n))
                         .ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            catch { return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Chooses which matched cloud targets to delete when active-only sync is on. If local
        /// projects share the target's name and site, the target is deleted only when none of them
        /// is Active. If no local project has that site but one shares the name, the target is
        /// deleted. If no local project has the name at all, it is kept. All name and site
        /// comparisons ignore case.
        /// </summary>
        private async Task CleanupNonActiveTargetsAsync(List<ProjectSyncService.CloudTarget> cloudTargets)
        {
            try
            {
                using var db = new LogbookDbContext();
                // The site is loaded eagerly because the matching reads p.ObservingSite.Name.
                var localProjects = db.Projects.Include(p => p.ObservingSite).ToList();
                var toDelete = new List<(string, string)>();

                foreach (var ct in cloudTargets)
                {
                    var matches = localProjects.Where(p =>
                        p.Name.Equals(ct.ProjectName, StringComparison.OrdinalIgnoreCase) &&
                        (p.ObservingSite?.Name ?? "").Equals(ct.LocationName ?? "", StringComparison.OrdinalIgnoreCase)
                    ).ToList();

                    if (matches.Count > 0)
                    {
                        bool hasActiveMatch = matches.Any(p => p.Status == ProjectStatus.Active);
                        if (!hasActiveMatch)
                            toDelete.Add((ct.ProjectName, ct.LocationName ?? ""));
                    }
                    else if (localProjects.FirstOrDefault(p =>
                        p.Name.Equals(ct.ProjectName, StringComparison.OrdinalIgnoreCase)) != null)
                    {
                        toDelete.Add((ct.ProjectName, ct.LocationName ?? ""));
                    }
                }

                // Nothing to remove means no log entry, no deletes and no reload.
                if (toDelete.Count == 0) return;

                AppLog.Log("CloudTargets", $"Auto-cleanup: removing {toDelete.Count} cloud target(s) not matching a local Active project");

                // With more than one target, a bulk call is tried first; only a bulk call that
                // succeeded ends the method here. A failure, reported or thrown, falls through to
                // one-by-one deletes below.
                if (toDelete.Count > 1)
                {
                    try
                    {
                        var (ok, deleted, _) = await ProjectSyncService.DeleteProjectsBulkAsync(toDelete);
                        if (ok)
                        {
                            if (deleted > 0)
                            {
                                AppLog.Log("CloudTargets", $"Auto-cleaned {deleted} cloud target(s)");
                                // The reload goes through the control's Dispatcher so LoadTargets
                                // touches the controls on the UI thread.
                                Dispatcher.Invoke(() => LoadTargets());
                            }
                            // A successful bulk call that deleted nothing returns without a
                            // reload.
                            return;
                        }
                    }
                    catch { }
                }

                // Fallback that deletes one target at a time, used when there is only one target
                // or the bulk call failed. Each failure is ignored, and only successes are counted
                // and logged.
                int ok2 = 0;
                foreach (var (name, site) in toDelete)
                {
                    try
                    {
                        var (ok, _) = await ProjectSyncService.DeleteProjectAsync(name, site);
                        if (ok) ok2++;
                    }
                    catch { }
                }
                if (ok2 > 0)
                {
                    AppLog.Log("CloudTargets", $"Auto-cleaned {ok2} cloud target(s)");
                    Dispatcher.Invoke(() => LoadTargets());
                }
            }
            catch { }
        }
    }
}
