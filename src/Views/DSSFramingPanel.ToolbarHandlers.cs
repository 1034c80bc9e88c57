/*
 * Turns input from the sky view's toolbar into calls on the embedded page's dssApi object, or into
 * layout changes in the panel. The date fields are read as a wall-clock time at the selected site,
 * converted to UTC and sent as a millisecond offset from the current clock. The search box, its
 * suggestion popup and the suggestion list all end in the same steps: store the name in
 * _selectedSearchName, call ShowSelectedTargetHud, then call gotoObject. Fullscreen, toolbar,
 * time-control and sidebar toggles flip boolean fields and set visibility and column widths, and
 * fullscreen saves those fields and restores them on exit. Catalog filter sliders and horizon
 * settings are stored as application settings, with horizon keys scoped to the selected site, and
 * are sent to the page only once _webViewReady is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JALVOTRO.AstroPM.Services;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
namespace JALVOTRO.AstroPM.Views
{
    public partial class DSSFramingPanel : UserControl
    {
        // --- date/time fields -> skyserver offset ---
        private async void DateField_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter commits a date; other keys let the user keep typing without moving the
            // sky.
            if (e.Key == Key.Enter)
            {
                await ApplyDateFromFields();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Leaving a field also commits it, so tabbing out of the day box applies the date just as
        /// Enter does.
        /// </summary>
        private async void DateField_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_updatingDateFields) return;   // programmatic update must not trigger a sky jump
            await ApplyDateFromFields();
        }

        private async Task ApplyDateFromFields()
        {
            // The checks run in order and any bad part returns with nothing changed. Year and
            // month must pass before DaysInMonth is called, because that call throws for a month
            // outside 1 to 12.
            if (!int.TryParse(DateYearBox.Text, out int y) || y < 1900 || y > 2200) return;
            if (!int.TryParse(DateMonthBox.Text, out int mo) || mo < 1 || mo > 12) return;
            // The day limit follows the real month length: 2024/2/30 is rejected because February
            // 2024 has 29 days.
            if (!int.TryParse(DateDayBox.Text, out int d) || d < 1 || d > DateTime.DaysInMonth(y, mo)) return;

            var cur = _lastSimLocal;
            // Only the date comes from the fields; the time of day is copied from _lastSimLocal. A
            // simulated 22:15:30 with 2025/3/10 entered gives 2025-03-10 22:15:30.
            var target = new DateTime(y, mo, d, cur.Hour, cur.Minute, cur.Second);
            await SetAbsoluteTime(target);
        }

        private async Task SetAbsoluteTime(DateTime localTarget)
        {
            // Playback is stopped before the new offset is worked out and applied.
            if (_timePlaying) await StopTimePlay();

            TimeZoneInfo tz;
            try
            {
                // A site with no zone id uses the machine zone. An id that FindSystemTimeZoneById
                // cannot resolve throws, and the catch below also falls back to the machine zone.
                tz = !string.IsNullOrEmpty(_selectedSite?.TimeZoneId)
                    ? TimeZoneInfo.FindSystemTimeZoneById(_selectedSite!.TimeZoneId!)
                    : TimeZoneInfo.Local;
            }
            catch { tz = TimeZoneInfo.Local; }

            // The wall-clock time is read in the site's zone, not as machine-local; a time in the
            // hour skipped when the clocks go forward gives the instant just after the change.
            var utcTarget = AstroCalculator.SiteTimeToUtc(localTarget, tz);
            // The offset is the target minus the present moment. A target one hour ahead gives
            // +3600000, a target in the past gives a negative value. The offset is stored even
            // when the page is not ready; it is only sent when it is.
            long ms = (long)(utcTarget - DateTime.UtcNow).TotalMilliseconds;
            _currentTimeOffsetMs = ms;
            if (_webViewReady)
                await ExecuteJs($"dssApi.setTimeOffset({ms})");

            // The timeline is redrawn whether or not the page received the offset.
            DrawTimeline();
        }

        /// <summary>
        /// A relative step, unlike SetAbsoluteTime. It does nothing before the page is ready, and
        /// _currentTimeOffsetMs is not changed here.
        /// </summary>
        private async Task AdvanceTime(long ms)
        {
            if (!_webViewReady) return;
            await ExecuteJs($"dssApi.advanceTime({ms})");
        }

        // --- Search ---
        private async void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            var query = SearchBox.Text.Trim();
            // The text is trimmed first, so a query of only spaces does nothing.
            if (string.IsNullOrEmpty(query) || !_webViewReady) return;
            SearchPopup.IsOpen = false;

            AppLog.Log("SkyView", $"BtnSearch_Click: query=\"{query}\", prev _selectedSearchName=\"{_selectedSearchName}\"");
            // The name is stored before the HUD and the navigation run. The Enter key and both
            // suggestion handlers repeat the same steps.
            _selectedSearchName = query;
            await ShowSelectedTargetHud(query, "", "");
            // The query goes inside a single-quoted JavaScript string literal, so it passes
            // through JsEscape first.
            await ExecuteJs("dssApi.gotoObject('" + JsEscape(query) + "')");
            AppLog.Log("SkyView", $"BtnSearch_Click: gotoObject completed for \"{query}\"");
        }

        private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            // The Down arrow moves keyboard focus into the open suggestion list with its first
            // entry selected, so the list's own KeyDown handler takes over.
            if (e.Key == Key.Down && SearchPopup.IsOpen && SearchSuggestions.Items.Count > 0)
            {
                SearchSuggestions.SelectedIndex = 0;
                SearchSuggestions.Focus();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                SearchPopup.IsOpen = false;
                e.Handled = true;
                return;
            }

            // Keys other than Enter fall through to normal text editing. Enter before the page is
            // ready is ignored.
            if (e.Key != Key.Enter || !_webViewReady) return;

            // A suggestion that is still selected while the popup is open replaces the typed text.
            // _suppressSuggestions is set around the assignment so TextChanged does not rebuild
            // and reopen the popup.
            if (SearchPopup.IsOpen && SearchSuggestions.SelectedItem is string picked)
            {
                _suppressSuggestions = true;
                SearchBox.Text = picked;
                _suppressSuggestions = false;
                SearchPopup.IsOpen = false;
            }

            var query = SearchBox.Text.Trim();
            if (string.IsNullOrEmpty(query)) return;
            SearchPopup.IsOpen = false;

            AppLog.Log("SkyView", $"SearchBox_KeyDown(Enter): query=\"{query}\", prev _selectedSearchName=\"{_selectedSearchName}\"");
            _selectedSearchName = query;
            await ShowSelectedTargetHud(query, "", "");
            await ExecuteJs("dssApi.gotoObject('" + JsEscape(query) + "')");
            AppLog.Log("SkyView", $"SearchBox_KeyDown: gotoObject completed for \"{query}\"");
        }
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Set while a picked suggestion is written into the box, so that edit leaves the list
            // alone.
            if (_suppressSuggestions) return;

            var query = SearchBox.Text.Trim();
            var matches = DsoCatalog.Search(query, 10);
            if (matches.Count > 0)
            {
                SearchSuggestions.ItemsSource = matches;
                // No item is preselected, so Enter in the box searches the typed text unless the
                // user has chosen an item.
                SearchSuggestions.SelectedIndex = -1;
                SearchPopup.IsOpen = true;
            }
            else
            {
                SearchPopup.IsOpen = false;
            }
        }

        private void SearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // The check is deferred at Input priority so it runs after focus has moved. If focus
            // went into the suggestion list, for example by a click on an item, the popup stays
            // open.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (SearchSuggestions.IsKeyboardFocusWithin ||
                    SearchBox.IsKeyboardFocusWithin)
                    return;
                SearchPopup.IsOpen = false;
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private async void SearchSuggestions_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Only fire on actual item selection.
            DependencyObject? cur = e.OriginalSource as DependencyObject;
            // Walks up the visual tree from the clicked element to the ListBoxItem that contains
            // it. A click on the scrollbar or on empty space finds none and returns.
            while (cur != null && !(cur is ListBoxItem))
                cur = System.Windows.Media.VisualTreeHelper.GetParent(cur);
            if (cur is not ListBoxItem li) return;

            if (li.Content is string picked)
            {
                _suppressSuggestions = true;
                SearchBox.Text = picked;
                _suppressSuggestions = false;
                SearchPopup.IsOpen = false;

                AppLog.Log("SkyView", $"SearchSuggestions_MouseUp: setting _selectedSearchName \"{_selectedSearchName}\" → \"{picked}\"");
                _selectedSearchName = picked;
                await ShowSelectedTargetHud(picked, "", "");
                if (_webViewReady)
                {
                    await ExecuteJs("dssApi.gotoObject('" + JsEscape(picked) + "')");
                    // Focus moves to the sky view after navigation, so later key presses go there
                    // rather than to the list.
                    SkyWebView.Focus();
                }
                e.Handled = true;
            }
        }

        private async void SearchSuggestions_KeyDown(object sender, KeyEventArgs e)
        {
            // Keyboard form of the mouse pick: Enter runs the same steps for the selected entry.
            // With nothing selected, Enter does nothing.
            if (e.Key == Key.Enter)
            {
                if (SearchSuggestions.SelectedItem is string picked)
                {
                    _suppressSuggestions = true;
                    SearchBox.Text = picked;
                    _suppressSuggestions = false;
                    SearchPopup.IsOpen = false;

                    AppLog.Log("SkyView", $"SearchSuggestions_KeyDown: setting _selectedSearchName \"{_selectedSearchName}\" → \"{picked}\"");
                    _selectedSearchName = picked;
                    await ShowSelectedTargetHud(picked, "", "");
                    if (_webViewReady)
                    {
                        await ExecuteJs("dssApi.gotoObject('" + JsEscape(picked) + "')");
                        SkyWebView.Focus();
                    }
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape)
            {
                // Escape closes the popup and hands focus back to the search box so typing can go
                // on.
                SearchPopup.IsOpen = false;
                SearchBox.Focus();
                e.Handled = true;
            }
        }

        // --- Toolbar / panel toggles ---
        private void BtnFullscreen_Click(object sender, RoutedEventArgs e)
        {
            // A single button handles both entering and leaving fullscreen. The saved fields are
            // only written on entry, so leaving restores what was open before.
            _fullscreenMode = !_fullscreenMode;
            if (_fullscreenMode)
            {
                // Remember the layout, then hide everything around the sky view
                _savedToolbarOpen = _toolbarOpen;
                _savedTimeControlsOpen = _timeControlsOpen;
                _savedActivePanel = _activePanel;

                TopToolbarBorder.Visibility = Visibility.Collapsed;
                TabButtonsPanel.Visibility = Visibility.Collapsed;
                BtnExitFullscreen.Visibility = Visibility.Visible;

                // Each sidebar column is set to zero width as well as collapsed, so the sky view
                // takes the freed space.
                SurveyColumn.Width = new GridLength(0);
                SurveyPanel.Visibility = Visibility.Collapsed;
                FiltersColumn.Width = new GridLength(0);
                FiltersPanel.Visibility = Visibility.Collapsed;
                OptionsColumn.Width = new GridLength(0);
                OptionsPanel.Visibility = Visibility.Collapsed;

                TimelineContainer.Visibility = Visibility.Collapsed;
                // In fullscreen the time controls are forced visible and their toggle button is
                // hidden, so they cannot be collapsed there. The timeline strip stays hidden.
                TimeControlsContent.Visibility = Visibility.Visible;
                TimeControlsToggleBtn.Visibility = Visibility.Collapsed;
                FullscreenIcon.Text = "✖";
                return;
            }

            // Restore the layout saved when entering fullscreen
            TopToolbarBorder.Visibility = Visibility.Visible;
            _toolbarOpen = _savedToolbarOpen;
            ToolbarContent.Visibility = _toolbarOpen
                ? Visibility.Visible : Visibility.Collapsed;
            ToolbarChevron.Text = _toolbarOpen ? "▲" : "▼";
            TabButtonsPanel.Visibility = Visibility.Visible;
            BtnExitFullscreen.Visibility = Visibility.Collapsed;

            // _activePanel is cleared first because ShowSidebarPanel toggles. Passing the name it
            // already holds would close the panel rather than reopen it.
            _activePanel = null;
            if (_savedActivePanel != null)
                ShowSidebarPanel(_savedActivePanel);

            TimeControlsToggleBtn.Visibility = Visibility.Visible;
            _timeControlsOpen = _savedTimeControlsOpen;
            // The time controls and the timeline share one visibility. The chevron points down
            // while they are open.
            var vis = _timeControlsOpen ? Visibility.Visible : Visibility.Collapsed;
            TimeControlsContent.Visibility = vis;
            TimelineContainer.Visibility = vis;
            TimeControlsChevron.Text = _timeControlsOpen ? "▼" : "▲";
            FullscreenIcon.Text = "⛶";
        }

        private void ToolbarToggle_Click(object sender, RoutedEventArgs e)
        {
            _toolbarOpen = !_toolbarOpen;
            ToolbarChevron.Text = _toolbarOpen ? "▲" : "▼";
            // In small mode the toolbar lives in ToolbarSmallRow, otherwise in ToolbarContent, so
            // only the host of the current mode is shown or hidden.
            if (_skyViewSmallMode)
                ToolbarSmallRow.Visibility = _toolbarOpen
                    ? Visibility.Visible : Visibility.Collapsed;
            else
                ToolbarContent.Visibility = _toolbarOpen
                    ? Visibility.Visible : Visibility.Collapsed;
        }

        private void TimeControlsToggle_Click(object sender, RoutedEventArgs e)
        {
            _timeControlsOpen = !_timeControlsOpen;
            var vis = _timeControlsOpen ? Visibility.Visible : Visibility.Collapsed;
            TimeControlsContent.Visibility = vis;
            TimelineContainer.Visibility = vis;
            TimeControlsChevron.Text = _timeControlsOpen ? "▼" : "▲";
        }

        private void UpdateSkyViewToolbarLayout(double windowWidth)
        {
            // Widths below 1800 device-independent units pick the tabbed layout. A width of 1600
            // gives small mode and 1920 gives large mode.
            bool shouldBeSmall = windowWidth < 1800;

            // Skip if mode unchanged
            if (shouldBeSmall == _skyViewSmallMode) return;
            // The early return above keeps the sections from being moved again on every resize
            // event inside the same mode.
            _skyViewSmallMode = shouldBeSmall;

            // Reparent elements between layout modes
            try
            {
                // Remove from current location
                ToolbarContent.Children.Remove(SearchPositionSection);
                // A WPF element can have only one parent, so every section is detached from each
                // place it could be before it is added elsewhere. Removing an element a collection
                // does not hold does nothing.
                ToolbarContent.Children.Remove(RightButtonsPanel);
                ToolbarCenterStack.Children.Remove(LocationSection);
                ToolbarCenterStack.Children.Remove(EquipmentSection);
                ToolbarCenterStack.Children.Remove(FieldOfViewSection);
                ToolbarCenterStack.Children.Remove(MosaicSection);
                // Also remove from the small mode host (if previously parented there)
                SmallViewButtonsHost.Children.Remove(RightButtonsPanel);

                // Clearing the tab contents detaches the sections that were hosted in tabs.
                TabSearch.Content = null;
                TabLocation.Content = null;
                TabEquipment.Content = null;
                TabFOV.Content = null;
                TabMosaic.Content = null;

                if (shouldBeSmall)
                {
                    // Small mode - tabbed interface
                    SepLocEquip.Visibility = Visibility.Collapsed;
                    SepEquipFov.Visibility = Visibility.Collapsed;
                    SepFovMosaic.Visibility = Visibility.Collapsed;
                    TabSearch.Content = SearchPositionSection;
                    TabLocation.Content = LocationSection;
                    TabEquipment.Content = EquipmentSection;
                    TabFOV.Content = FieldOfViewSection;
                    TabMosaic.Content = MosaicSection;
                    SmallViewButtonsHost.Children.Add(RightButtonsPanel);
                    SearchPositionSection.Margin = new Thickness(4);
                    LocationSection.Margin = new Thickness(4);
                    ToolbarContent.Visibility = Visibility.Collapsed;
                    // A collapsed toolbar stays collapsed in small mode too.
                    ToolbarSmallRow.Visibility = _toolbarOpen ? Visibility.Visible : Visibility.Collapsed;
                    // The tabbed layout always opens on its first tab, which holds the search
                    // section.
                    ToolbarTabs.SelectedIndex = 0;
                }
                else
                {
                    // Large mode — original horizontal layout
                    SearchPositionSection.Margin = new Thickness(0, 0, 14, 0);
                    LocationSection.Margin = new Thickness(0);
                    ToolbarContent.Children.Add(SearchPositionSection);
                    Grid.SetColumn(SearchPositionSection, 0);
                    ToolbarContent.Children.Add(RightButtonsPanel);
                    Grid.SetColumn(RightButtonsPanel, 2);
                    // The insert indices count positions after the earlier inserts. Indices 0, 2,
                    // 4 and 6 put the sections at every other slot, with the children still in the
                    // stack between them.
                    ToolbarCenterStack.Children.Insert(0, LocationSection);
                    ToolbarCenterStack.Children.Insert(2, EquipmentSection);
                    ToolbarCenterStack.Children.Insert(4, FieldOfViewSection);
                    ToolbarCenterStack.Children.Insert(6, MosaicSection);
                    SepLocEquip.Visibility = Visibility.Visible;
                    SepEquipFov.Visibility = Visibility.Visible;
                    SepFovMosaic.Visibility = Visibility.Visible;
                    ToolbarSmallRow.Visibility = Visibility.Collapsed;
                    // Restore the expanded/collapsed state
                    ToolbarContent.Visibility = _toolbarOpen
                        ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A single active panel name means at most one of the three sidebars is open. Clicking the
        /// same button twice opens and then closes it. Any other name, or null, hides all three.
        /// </summary>
        private void ShowSidebarPanel(string panelName)
        {
            // Toggle behavior: if already showing this panel, collapse it
            if (_activePanel == panelName)
            {
                _activePanel = null;  // collapse
            }
            else
            {
                _activePanel = panelName;  // show
            }

            bool showSurvey = _activePanel == "survey";
            bool showFilters = _activePanel == "filters";
            bool showOverlays = _activePanel == "overlays";

            // Column widths are fixed: 220 for survey, 210 for filters, 220 for overlays. A closed
            // column is set to 0.
            SurveyColumn.Width = new GridLength(showSurvey ? 220 : 0);
            SurveyPanel.Visibility = showSurvey ? Visibility.Visible : Visibility.Collapsed;

            FiltersColumn.Width = new GridLength(showFilters ? 210 : 0);
            FiltersPanel.Visibility = showFilters ? Visibility.Visible : Visibility.Collapsed;

            OptionsColumn.Width = new GridLength(showOverlays ? 220 : 0);
            OptionsPanel.Visibility = showOverlays ? Visibility.Visible : Visibility.Collapsed;
        }


        // Sidebar panel toggle — show or hide
        private void SurveyToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            ShowSidebarPanel("survey");
        }

        private void OptionsToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            ShowSidebarPanel("overlays");
        }

        private void FiltersToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            ShowSidebarPanel("filters");
        }
        // Persist + notify HTML when the user drags a catalog reveal slider
        private async void CatalogFilter_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider's Tag holds the catalog id. A slider without a string Tag is ignored.
            if (sender is not Slider s) return;
            string catId = s.Tag as string ?? "";
            if (string.IsNullOrEmpty(catId)) return;

            // The value is rounded to a whole percent, and the label updates even while loading,
            // so restored values are shown.
            int percent = (int)Math.Round(s.Value);
            if (_catalogFilterLabels.TryGetValue(catId, out var lbl))
                lbl.Text = $"{percent}%";

            // While _loading is set, or before the page is ready, nothing is sent or saved. The
            // setting is written only after the page call.
            if (_loading || !_webViewReady) return;
            await ExecuteJs($"dssApi.setCatalogFilter('{catId}', {percent})");
            SaveSetting(CatalogFilterKey(catId), percent.ToString());
        }

        /// <summary>
        /// A leading "cat" is removed, compared ordinally and case-sensitively. A catId of "catXYZ"
        /// gives "DSS_CatFilter_XYZ", and "abc" gives "DSS_CatFilter_abc".
        /// </summary>
        private static string CatalogFilterKey(string catId) =>
            "DSS_CatFilter_" + (catId.StartsWith("cat", StringComparison.Ordinal) ? catId[3..] : catId);

        // Restore saved catalog reveal percentages into the sliders
        private void LoadCatalogFilterStates()
        {
            // One database context serves a lookup per slider. A missing row or a value that is
            // not an integer leaves that slider as it is.
            using var db = new LogbookDbContext();
            foreach (var kv in _catalogFilterSliders)
            {
                var row = db.AppSettings.FirstOrDefault(s => s.Key == CatalogFilterKey(kv.Key));
                if (row != null && int.TryParse(row.Value, out int pct))
                    kv.Value.Value = Math.Clamp(pct, 0, 100);
            }
        }

        // Push slider values to JavaScript
        private async Task ApplyCatalogFilterStates()
        {
            if (!_webViewReady) return;
            // All changes go to the page as one script. A slider at 100 adds no line, so with
            // every slider at 100 no script is run.
            var sb = new System.Text.StringBuilder();
            foreach (var kv in _catalogFilterSliders)
            {
                int pct = (int)Math.Round(kv.Value.Value);
                if (pct < 100)
                    sb.AppendLine($"dssApi.setCatalogFilter('{kv.Key}', {pct});");
            }
            if (sb.Length > 0) await ExecuteJs(sb.ToString());
        }

        // Horizon profile

        private void LoadHorizon_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Load Horizon Panorama (360° x altitude)",
                Filter = "PNG Images|*.png|All Images|*.png;*.jpg;*.jpeg;*.bmp",
                DefaultExt = ".png"
            };
            // A cancelled or closed dialog returns without changing any state.
            if (dlg.ShowDialog() != true) return;

            try
            {
                // Read file as base64
                var fileBytes = File.ReadAllBytes(dlg.FileName);
                var base64 = Convert.ToBase64String(fileBytes);

                // Send to JS as base64 data URL
                string ext = System.IO.Path.GetExtension(dlg.FileName).ToLower();
                string mime = ext == ".jpg" || ext == ".jpeg"
                    ? "image/jpeg" : "image/png";
                string dataUrl = $"data:{mime};base64,{base64}";

                // The file path is saved under the site-scoped key, so each site keeps its own
                // panorama.
                SaveSetting(HorizonKey("DSS_HorizonImagePath"), dlg.FileName);

                if (_webViewReady && SkyWebView.CoreWebView2 != null)
                {
                    // The image goes as a JSON web message with type and dataUrl properties,
                    // rather than through ExecuteJs. It is posted only when the page is ready and
                    // CoreWebView2 exists.
                    var msg = System.Text.Json.JsonSerializer.Serialize(
                        new { type = "loadHorizonImage", dataUrl });
                    SkyWebView.CoreWebView2.PostWebMessageAsString(msg);
                }

                HorizonAdjustPanel.Visibility = Visibility.Visible;

                // The sliders are reset with _loading set so their change handlers do not act on
                // the reset; the zero values are then saved, and the labels and the page are
                // updated, as the slider handler does.
                _loading = true;
                HorizonRotSlider.Value = 0;
                HorizonShiftSlider.Value = 0;
                HorizonBrightSlider.Value = 0;
                _loading = false;

                SaveSetting(HorizonKey("DSS_HorizonRotation"), "0");
                SaveSetting(HorizonKey("DSS_HorizonShift"), "0");
                SaveSetting(HorizonKey("DSS_HorizonBrightness"), "0");
                // The call is not awaited, so the handler returns without waiting for the page
                // update.
                _ = SendHorizonAdjust();
            }
            catch (Exception ex)
            {
                // Any failure while reading, encoding or posting ends here and is shown to the
                // user. The sliders are then left as they were.
                DarkMessageBox.Show(
                    "Failed to load horizon image:\n" + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Horizon
        private int GetCurrentSiteId()
        {
            // _selectedSite is preferred. If it is missing, the selector's current item is used
            // and cached in _selectedSite. A result of 0 means no site, since only positive ids
            // count.
            if (_selectedSite != null && _selectedSite.Id > 0) return _selectedSite.Id;
            if (ObservatorySelector.SelectedItem is ObservingSite s && s.Id > 0)
            {
                _selectedSite = s;
                return s.Id;
            }
            return 0;
        }

        // Per-site AppSetting key helper. Returns "baseName_Site{id}" while a
        // site is selected, otherwise the global key (no suffix).
        private string HorizonKey(string baseName)
        {
            int siteId = GetCurrentSiteId();
            // With site 7 selected, "DSS_HorizonRotation" becomes "DSS_HorizonRotation_Site7".
            // With no site the key is left as passed.
            return siteId > 0 ? $"{baseName}_Site{siteId}" : baseName;
        }


        private async System.Threading.Tasks.Task PushCustomHorizonToJs()
        {
            if (!_webViewReady) return;
            try
            {
                // With no site, or a null CustomHorizonHrz column, an empty string is what gets
                // parsed.
                string csv = "";
                int siteId = GetCurrentSiteId();
                if (siteId > 0)
                {
                    using var ctx = new LogbookDbContext();
                    csv = ctx.ObservingSites
                      .Where(s => s.Id == siteId)
                      .Select(s => s.CustomHorizonHrz)
                      .FirstOrDefault() ?? "";
                }
                var profile = JALVOTRO.AstroPM.Services.HorizonProfile.Parse(csv);
                // The leading dssApi.setCustomHorizon && check skips the call when the page has no
                // such function. A null profile sends the literal null.
                await ExecuteJs("dssApi.setCustomHorizon && dssApi.setCustomHorizon("
                                + (profile?.ToJsArray() ?? "null") + ")");
            }
            catch {  }
        }
    }
}
