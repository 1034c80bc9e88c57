using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;

namespace JALVOTRO.AstroPM.Views
{
    public partial class NewProjectPanel
    {
        // ---------------------------------------------------------------
        //  Nightly chart — "Night of" dropdown (centered above the chart)
        // ---------------------------------------------------------------

        private void PopulateNightlyDayDropdown()
        {
            if (CmbNightlyDay == null) return;
            // Set while the list is rebuilt so clearing and reselecting items do not redraw the
            // graph for each change. It is reset in finally, and the graph is drawn once
            // afterwards.
            _suppressNightlyDayChange = true;
            try
            {
                // Remember whatever the user had selected so we can restore.
                DateTime? previouslySelected = (CmbNightlyDay.SelectedItem as ComboBoxItem)?.Tag as DateTime?;

                CmbNightlyDay.Items.Clear();

                // First item is always "Tonight (auto)" — lets the user revert to date-driven mode.
                // Skip it if today's date is already a recommended row (would otherwise duplicate).
                DateTime siteToday = TimeZoneInfo.ConvertTime(DateTime.UtcNow, _chartSiteTz).Date;
                // Compared by date only, because allocation keys may carry a time part.
                bool todayIsRecommended = _recAllocations != null &&
                    _recAllocations.Keys.Any(k => k.Date == siteToday);
                // Omitting the auto row when today has an allocation means the today lookup
                // further down selects that day's row instead.
                if (!todayIsRecommended)
                {
                    CmbNightlyDay.Items.Add(new ComboBoxItem { Content = "Tonight (auto)", Tag = null });
                }

                if (_recAllocations != null && _recAllocations.Count > 0)
                {
                    int dayNum = 1;
                    foreach (var kvp in _recAllocations.OrderBy(k => k.Key))
                    {
                        CmbNightlyDay.Items.Add(new ComboBoxItem
                        {
                            Content = $"Day {dayNum} — {kvp.Key:MMM dd} ({kvp.Value:F1} hrs)",
                            Tag = kvp.Key
                        });
                        dayNum++;
                    }
                }

                // If nothing was populated, add a placeholder so the dropdown isn't empty.
                if (CmbNightlyDay.Items.Count == 0)
                {
                    CmbNightlyDay.Items.Add(new ComboBoxItem { Content = "Tonight (auto)", Tag = null });
                }

                // Restore previous selection if its Tag is still present, otherwise select today's row
                // (falling back to the first item).
                int selectIndex = 0;
                // A previous selection of the auto row carries a null Tag, so it lands in the
                // today search below rather than in this restore loop.
                if (previouslySelected.HasValue)
                {
                    for (int i = 0; i < CmbNightlyDay.Items.Count; i++)
                    {
                        if (CmbNightlyDay.Items[i] is ComboBoxItem it && it.Tag is DateTime d && d == previouslySelected.Value)
                        { selectIndex = i; break; }
                    }
                }
                else
                {
                    // Find today's recommended row explicitly.
                    for (int i = 0; i < CmbNightlyDay.Items.Count; i++)
                    {
                        if (CmbNightlyDay.Items[i] is ComboBoxItem it && it.Tag is DateTime d && d.Date == siteToday) { selectIndex = i; break; }
                    }
                }
                // If neither loop matched, index 0 is selected: the auto row when present,
                // otherwise the earliest allocated day.
                CmbNightlyDay.SelectedIndex = selectIndex;
            }
            finally
            {
                _suppressNightlyDayChange = false;
            }
            // Runs outside the suppression, so the graph always reflects the final selection even
            // when the index did not change.
            UpdateNightlyGraph();
        }

        private void CmbNightlyDay_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressNightlyDayChange) return;
            UpdateNightlyGraph();
        }

        private void ShowNightlyPlaceholder(string message = null)
        {
            if (NightlyChartPlaceholder == null) return;
            NightlyChartPlaceholder.Text = message ?? "Import target coordinates and observatory to view visibility chart";
            NightlyChartPlaceholder.Visibility = Visibility.Visible;
        }

        // ---------------------------------------------------------------
        //  Chart
        // ---------------------------------------------------------------

        private void ShowChartPlaceholder(string message = null)
        {
            ChartPlaceholder.Text = message ?? "Import target coordinates and observatory to view visibility chart";
            ChartPlaceholder.Visibility = Visibility.Visible;
            ShowNightlyPlaceholder(message);
            VisibilityChart.Model = null;
        }

        /// <summary>
        /// Pops up the help text for the clicked "?" icon. Clicking the same icon again
        /// closes it. Clicking a different icon swaps the content and reopens the popup.
        /// </summary>
        private void HelpIcon_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is TextBlock tb && tb.Tag is string tag)
            {
                if (HelpPopup.IsOpen && tag == _lastHelpTag)
                {
                    HelpPopup.IsOpen = false;
                    _lastHelpTag = null;
                }
                else
                {
                    HelpPopupText.Text = tag;
                    // Toggle IsOpen so the popup reopens with the new content.
                    HelpPopup.IsOpen = false;
                    HelpPopup.IsOpen = true;
                    _lastHelpTag = tag;
                }
            }
            // Marked handled even for non-TextBlock senders, so the click does not bubble to
            // parents that might close the popup.
            e.Handled = true;
        }

        private void HelpPopupClose_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            HelpPopup.IsOpen = false;
            _lastHelpTag = null;
            e.Handled = true;
        }

        private void BtnEditPlans_Click(object sender, RoutedEventArgs e)
        {
            // Navigate to the equipment filters panel.
            if (Window.GetWindow(this) is MainWindow main)
                main.NavigateToPanel("Equipment_Filters");
        }

        private void BtnMoonChart_Click(object sender, RoutedEventArgs e)
        {
            // Open the chart configured against the project's current moon-avoidance state
            // (separation / width / relax scale / moon altitude) and write the result back here.
            var tempConstraints = new ObservingConstraints
            {
                MoonAvoidanceEnabled = true,
                MinMoonSeparationDeg = Numbers.TryParseUser(TxtMoonSeparation?.Text, out var sep) ? sep : 60,
                MoonAvoidanceWidthDays = Numbers.TryParseUser(TxtMoonAvoidWidth?.Text, out var w) && w > 0 ? w : 7,
                MoonRelaxScale = Numbers.TryParseUser(TxtMoonRelaxScale?.Text, out var rs) ? Math.Clamp(rs, 0, 10) : 0.0,
                MinMoonAltitude = Numbers.TryParseUser(TxtMinMoonAlt?.Text, out var ma) ? ma : -15,
                MaxMoonAltitude = Numbers.TryParseUser(TxtMaxMoonAlt?.Text, out var mx) ? mx : 5,
            };

            double raHrs = ParseRA();
            double decDeg = ParseDec();

            // With no imported site, or if the lookup throws, the chart opens at latitude and
            // longitude 0.
            double siteLat = 0, siteLon = 0;
            if (_importedObservingSiteId.HasValue)
            {
                try
                {
                    using var db = new LogbookDbContext();
                    var site = db.ObservingSites.Find(_importedObservingSiteId.Value);
                    if (site != null) { siteLat = site.LatitudeDeg; siteLon = site.LongitudeDeg; }
                }
                catch { }
            }

            var chartWindow = new MoonAvoidanceChartWindow(tempConstraints, raHrs, decDeg, siteLat, siteLon)
            {
                Owner = Window.GetWindow(this)
            };
            chartWindow.ShowDialog();
            if (chartWindow.Applied)
            {
                // Suppresses change handlers while all five fields are rewritten, so none of them
                // react to half-updated values. The charts are refreshed once afterwards.
                _suppressChanges = true;
                // Invariant culture, so the text round-trips through Numbers.TryParseUser
                // regardless of the UI locale.
                TxtMoonSeparation.Text = chartWindow.ResultSeparation.ToString("F0", Numbers.Inv);
                TxtMoonAvoidWidth.Text = chartWindow.ResultWidth.ToString("F0", Numbers.Inv);
                TxtMoonRelaxScale.Text = chartWindow.ResultRelaxScale.ToString("F1", Numbers.Inv);
                TxtMinMoonAlt.Text = chartWindow.ResultMinAlt.ToString("F0", Numbers.Inv);
                TxtMaxMoonAlt.Text = chartWindow.ResultMaxAlt.ToString("F0", Numbers.Inv);
                _suppressChanges = false;
                // Set after suppression is lifted, because the writes above were not tracked as
                // edits.
                _hasUnsavedChanges = true;

                UpdateVisibilityChart();
                UpdateNightlyGraph();
            }
        }

        // ---------------------------------------------------------------
        //  Moon Avoidance Profile Handlers
        // ---------------------------------------------------------------

        /// <summary>
        /// Collects MoonAvoidanceProfile configs to send to ObservabilityService.
        /// One config per profile id referenced by any allocated exposure row (deduped).
        /// Profile id 0 entries use the panel's controls (project defaults);
        /// positive ids come from MoonAvoidanceProfiles.
        /// </summary>
        private List<(string Name, ObservingConstraints Constraints)> CollectFilterMoonProfiles()
        {
            var bySelectionId = new Dictionary<int, (string Name, ObservingConstraints C)>();

            // Short-circuit: master switch off → behave exactly as if the feature didn't exist.
            // No profiles collected, so ObservabilityService runs an unconstrained sim.
            if (ChkMoonAvoidance?.IsChecked != true) return new List<(string, ObservingConstraints)>();

            using var db = new LogbookDbContext();

            foreach (var row in _panelExposureRows.Values.SelectMany(r => r))
            {
                // Totals rows and rows with nothing planned never contribute a profile, so a
                // profile chosen only on unplanned rows is left out of the simulation.
                if (row.IsTotalsRow || row.Planned <= 0) continue;
                // The "Project Default" choice has no id, so it is read as id 0; a row with no
                // selected profile at all adds nothing here.
                int? id = row.SelectedMoonProfile == null ? null : row.SelectedMoonProfile.Id ?? 0;
                if (id == null) continue;

                // "No LA" sentinel — moon avoidance disabled for this row.
                if (id.Value == -1)
                {
                    if (!bySelectionId.ContainsKey(-1))
                    {
                        // Created once, however many rows pick "No LA". Max altitude 90 and zero
                        // separation leave nothing for the moon to exclude.
                        bySelectionId[-1] = ("No LA", new ObservingConstraints
                        {
                            MoonAvoidanceEnabled = false,
                            MaxMoonAltitude = 90,
                            MinMoonSeparationDeg = 0,
                        });
                    }
                    continue;
                }

                // Project Default: use the panel's controls.
                if (id.Value <= 0)
                {
                    if (bySelectionId.ContainsKey(0)) continue;  // dedupe; one Project Default entry max
                    var c = new ObservingConstraints { MoonAvoidanceEnabled = true };
                    if (Numbers.TryParseUser(TxtMoonSeparation?.Text, out var s)) c.MinMoonSeparationDeg = s;
                    if (Numbers.TryParseUser(TxtMoonAvoidWidth?.Text, out var w) && w > 0) c.MoonAvoidanceWidthDays = w;
                    // A negative relax scale is ignored here rather than clamped to 0, unlike the
                    // save and chart paths; values above 10 are capped at 10.
                    if (Numbers.TryParseUser(TxtMoonRelaxScale?.Text, out var rs) && rs >= 0)
                        c.MoonRelaxScale = Math.Min(rs, 10);
                    if (Numbers.TryParseUser(TxtMinMoonAlt?.Text, out var alt)) c.MinMoonAltitude = alt;
                    if (Numbers.TryParseUser(TxtMaxMoonAlt?.Text, out var altMax)) c.MaxMoonAltitude = altMax;
                    bySelectionId[0] = ("Project Default", c);
                    continue;
                }

                // Each stored profile is looked up at most once per collection. An id that no
                // longer exists in the table is silently dropped rather than falling back to a
                // default.
                if (bySelectionId.ContainsKey(id.Value)) continue;
                var profile = db.MoonAvoidanceProfiles.Find(id.Value);
                if (profile == null) continue;
                bySelectionId[id.Value] = (profile.Name, new ObservingConstraints
                {
                    MoonAvoidanceEnabled = true,
                    MinMoonSeparationDeg = profile.MoonSeparationDeg,
                    MoonAvoidanceWidthDays = profile.MoonAvoidanceWidthDays,
                    MoonRelaxScale = profile.MoonRelaxScale,
                    MinMoonAltitude = profile.MoonMinAltitude,
                    MaxMoonAltitude = profile.MoonMaxAltitude,
                    MaxMoonIlluminationPct = profile.MaxMoonIlluminationPct,
                });
            }
            // Sorted by separation, strictest first, so the order reaching ObservabilityService is
            // fixed rather than following dictionary insertion or row order. Ties keep no
            // guaranteed relative order between themselves.
            return bySelectionId.Values
                .OrderByDescending(x => x.C.MinMoonSeparationDeg)
                .Select(x => (x.Name, x.C))
                .ToList();
        }

        /// <summary>
        /// Load ordering for moon profiles in the combo box:
        ///   0 = No Moon
        ///   1 = Strict
        ///   2 = Moderate
        ///   3 = Relaxed
        ///   4 = all other user-saved profiles
        /// </summary>
        private static int MoonProfileSortKey(string name) => name switch
        {
            "No Moon"    => 0,
            "Strict"     => 1,
            "Moderate" => 2,
            "Relaxed"    => 3,
            _            => 4,
        };

        private void LoadMoonProfiles()
        {
            try
            {
                using var db = new LogbookDbContext();
                // Order: No Moon → Strict → Moderate → Relaxed → alphabetical user profiles. The sentinel
                // Id=0 ("Project Default") is injected in-memory ahead of the stored profiles,
                // so its position is unaffected by ordering and IDs are never renumbered.
                var sorted = db.MoonAvoidanceProfiles.AsEnumerable()
                    .OrderBy(p => MoonProfileSortKey(p.Name))
                    .ThenBy(p => p.Name)
                    .ToList();

                var list = new List<MoonAvoidanceProfile>();
                // ID 0 = "Project Default" — inherits from the panel's Moon Avoidance Settings.
                // Always present, always first.
                list.Add(new MoonAvoidanceProfile { Id = 0, Name = "Project Default" });
                list.AddRange(sorted);

                // Suppressed so that setting ItemsSource and index 0 does not overwrite the text
                // boxes with project values.
                _suppressProfileSelection = true;
                CmbMoonProfile.ItemsSource = list;
                CmbMoonProfile.SelectedIndex = 0;  // "Project Default"
                _suppressProfileSelection = false;
            }
            catch { }
        }

        /// <summary>Returns lightweight {Id, Name} choices for the filters grid in creation mode,
        /// ordered:
        ///   1. No LA (Id=-1) — sentinel that skips moon-avoidance constraints in the sim
        ///   2. Project Default (no Id) — uses Project Default constraints
        ///   3. Saved profiles: No Moon, Strict, Moderate, Relaxed, then the rest alphabetically
        /// </summary>
        private List<MoonProfileChoice> BuildMoonProfileChoices()
        {
            try
            {
                using var db = new LogbookDbContext();
                var sorted = db.MoonAvoidanceProfiles.AsEnumerable()
                    .OrderBy(p => MoonProfileSortKey(p.Name))
                    .ThenBy(p => p.Name)
                    .ToList();
                var choices = new List<MoonProfileChoice>
                {
                    new MoonProfileChoice { Id = -1, Name = "No LA" },
                    new MoonProfileChoice { Id = null, Name = "Project Default" },
                };
                foreach (var p in sorted)
                    choices.Add(new MoonProfileChoice { Id = p.Id, Name = p.Name });
                return choices;
            }
            catch
            {
                return new List<MoonProfileChoice>
                {
                    new MoonProfileChoice { Id = -1, Name = "No LA" },
                    new MoonProfileChoice { Id = null, Name = "Project Default" },
                };
            }
        }

        private void CmbMoonProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressProfileSelection) return;
            if (CmbMoonProfile.SelectedItem is not MoonAvoidanceProfile profile) return;

            _suppressChanges = true;
            // Id 0 reloads the stored project values instead of the in-memory entry, whose limit
            // fields were never filled from storage.
            if (profile.Id == 0)
            {
                // Default profile — restore from project row (the per-project authoritative values).
                RestoreProjectMoonValues();
            }
            else
            {
                TxtMoonSeparation.Text = profile.MoonSeparationDeg.ToString("F0", Numbers.Inv);
                TxtMoonAvoidWidth.Text = profile.MoonAvoidanceWidthDays.ToString("F0", Numbers.Inv);
                TxtMoonRelaxScale.Text = profile.MoonRelaxScale.ToString("F1", Numbers.Inv);
                TxtMinMoonAlt.Text = profile.MoonMinAltitude.ToString("F0", Numbers.Inv);
                TxtMaxMoonAlt.Text = profile.MoonMaxAltitude.ToString("F0", Numbers.Inv);
            }
            _suppressChanges = false;
            _hasUnsavedChanges = true;

            // Show rename/delete buttons only for non-builtin, non-default profiles.
            bool isEditable = profile.Id != 0 && !profile.IsBuiltIn;
            BtnMoonProfileRename.Visibility = isEditable ? Visibility.Visible : Visibility.Collapsed;
            BtnMoonProfileDelete.Visibility = isEditable ? Visibility.Visible : Visibility.Collapsed;

            UpdateVisibilityChart();
            UpdateNightlyGraph();
        }

        /// <summary>Restore the project's per-project moon avoidance values from the
        /// Projects row into the panel controls. Used when the user reselects "Project Default."
        /// In creation mode (no project yet) falls back to global user settings.</summary>
        private void RestoreProjectMoonValues()
        {
            try
            {
                if (_editingProjectId.HasValue)
                {
                    using var db = new LogbookDbContext();
                    var proj = db.Projects.Find(_editingProjectId.Value);
                    if (proj != null)
                    {
                        // A null column falls back to the same 60/7/0/-15/5 defaults used by the
                        // chart dialog.
                        TxtMoonSeparation.Text = (proj.MoonSeparationDeg ?? 60).ToString("F0", Numbers.Inv);
                        TxtMoonAvoidWidth.Text = (proj.MoonAvoidanceWidthDays ?? 7).ToString("F0", Numbers.Inv);
                        TxtMoonRelaxScale.Text = (proj.MoonRelaxScale ?? 0).ToString("F1", Numbers.Inv);
                        TxtMinMoonAlt.Text = (proj.MoonMinAltitude ?? -15).ToString("F0", Numbers.Inv);
                        TxtMaxMoonAlt.Text = (proj.MoonMaxAltitude ?? 5).ToString("F0", Numbers.Inv);
                        return;
                    }
                }
                // Creation mode — fall back to user settings defaults.
                using var fallbackDb = new LogbookDbContext();
                TxtMoonSeparation.Text = LoadSettingValue(fallbackDb, KeyDefMoonSep) ?? "60";
                TxtMoonAvoidWidth.Text = LoadSettingValue(fallbackDb, KeyDefMoonAvoidWidth) ?? "7";
                TxtMoonRelaxScale.Text = LoadSettingValue(fallbackDb, KeyDefMoonRelaxScale) ?? "0";
                TxtMinMoonAlt.Text = LoadSettingValue(fallbackDb, KeyDefMinMoonAlt) ?? "-15";
                TxtMaxMoonAlt.Text = LoadSettingValue(fallbackDb, KeyDefMaxMoonAlt) ?? "5";
            }
            catch { /* best-effort */ }
        }

        private void BtnMoonProfileSave_Click(object sender, RoutedEventArgs e)
        {
            // Save current moon avoidance values to the selected profile.
            if (CmbMoonProfile.SelectedItem is not MoonAvoidanceProfile profile) return;

            try
            {
                using var db = new LogbookDbContext();
                if (profile.Id == 0)
                {
                    // "Project Default" — save to the currently-edited Projects row.
                    // In creation mode there is no project row yet, so bail with a hint:
                    // user should save the project first, then come back to tweak defaults.
                    if (!_editingProjectId.HasValue)
                    {
                        DarkMessageBox.Show(
                            "Save the project first, then update its moon defaults.",
                            "Save", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    var proj = db.Projects.Find(_editingProjectId.Value);
                    if (proj == null) return;

                    // Unparsable text is saved as null, which RestoreProjectMoonValues later turns
                    // back into the defaults.
                    proj.MoonSeparationDeg = Numbers.TryParseUser(TxtMoonSeparation?.Text, out var s) ? (double?)s : null;
                    proj.MoonAvoidanceWidthDays = Numbers.TryParseUser(TxtMoonAvoidWidth?.Text, out var w) ? (double?)w : null;
                    // Relax scale is stored clamped to 0–10, so the box may then show a different
                    // value than what was saved.
                    proj.MoonRelaxScale = Numbers.TryParseUser(TxtMoonRelaxScale?.Text, out var r) ? (double?)Math.Clamp(r, 0, 10) : null;
                    proj.MoonMinAltitude = Numbers.TryParseUser(TxtMinMoonAlt?.Text, out var m) ? (double?)m : null;
                    proj.MoonMaxAltitude = Numbers.TryParseUser(TxtMaxMoonAlt?.Text, out var x) ? (double?)x : null;
                    db.SaveChanges();

                    DarkMessageBox.Show("Project moon avoidance defaults saved.", "Save", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    var existing = db.MoonAvoidanceProfiles.Find(profile.Id);
                    if (existing == null) return;

                    // Unlike the project row, profile columns are not nullable here, so unparsable
                    // text is saved as the default value. Width is not checked for being positive.
                    existing.MoonSeparationDeg = Numbers.TryParseUser(TxtMoonSeparation?.Text, out var s) ? s : 60;
                    existing.MoonAvoidanceWidthDays = Numbers.TryParseUser(TxtMoonAvoidWidth?.Text, out var w) ? w : 7;
                    existing.MoonRelaxScale = Numbers.TryParseUser(TxtMoonRelaxScale?.Text, out var r) ? Math.Clamp(r, 0, 10) : 0.0;
                    existing.MoonMinAltitude = Numbers.TryParseUser(TxtMinMoonAlt?.Text, out var m) ? m : -15;
                    existing.MoonMaxAltitude = Numbers.TryParseUser(TxtMaxMoonAlt?.Text, out var x) ? x : 5;
                    db.SaveChanges();

                    DarkMessageBox.Show($"Profile \"{existing.Name}\" saved.", "Save Profile", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Reloading replaces ItemsSource with new instances, so the saved profile is
                    // re-selected by Id rather than by reference. The reload also resets the box
                    // to Project Default before that.
                    LoadMoonProfiles();
                    foreach (var p in CmbMoonProfile.Items)
                    {
                        if (p is MoonAvoidanceProfile mp && mp.Id == profile.Id)
                        { CmbMoonProfile.SelectedItem = mp; break; }
                    }
                    // Updates the grid's per-row choices so they match the reloaded profiles.
                    RefreshExposureRowMoonChoices();
                }
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show($"Error saving: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
