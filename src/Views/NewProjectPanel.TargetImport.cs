/*
 * Fills the new-project form from outside sources and sends the form's target back to the Sky View
 * framing panel. Sky View import either uses framing data it is given or briefly renders a hidden
 * framing panel to export it. It then writes name, RA/Dec parts, rotation, FOV, equipment ids,
 * mosaic layout and the captured image into the form. Stellarium import queries the local Remote
 * Control HTTP API, maps its JSON fields onto the same controls, and then fetches a survey image
 * in the background. Exposure rows come from the imaging system's default plan if it has one,
 * otherwise from the telescope's default filters; the plan combo keeps a placeholder at index 0.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Linq;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using Microsoft.EntityFrameworkCore;

namespace JALVOTRO.AstroPM.Views
{
    public partial class NewProjectPanel : UserControl
    {
        // -------------------------------------------------------------------
        //  Load target in Sky View
        // -------------------------------------------------------------------

        private void BtnLoadSkyView_Click(object sender, RoutedEventArgs e)
        {
            // Without a host MainWindow there is no Sky View panel to navigate to, so the click
            // does nothing.
            var mw = Window.GetWindow(this) as MainWindow;
            if (mw == null) return;

            double raHours;
            double decDeg;
            // Both coordinates must parse before anything is shown; the || short-circuits, so Dec
            // is not read when RA already fails.
            if (!TryParseRaFromForm(out raHours) || !TryParseDecFromForm(out decDeg))
            {
                DarkMessageBox.Show("Please enter valid RA and Dec coordinates first.",
                    "Missing Coordinates", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            double rotationDeg = 0;
            double rot;
            // An empty or unparsable rotation box is not an error; the target then loads at 0
            // degrees.
            if (Numbers.TryParseUser(TxtRotation.Text, out rot))
                rotationDeg = rot;

            // Show overlay immediately for a smooth transition
            mw.Panel_Framing_SkyView.ShowLoadingOverlay("Loading target...");

            mw.NavigateToPanel("Framing_SkyView");
            // Equipment ids and the mosaic layout come from the last import and may be null or
            // 1x1. The overlap is cast to int, so any fractional part is dropped.
            mw.Panel_Framing_SkyView.LoadTarget(raHours, decDeg, rotationDeg,
                _importedTelescopeId, _importedCameraId, _importedObservingSiteId,
                _mosaicCols, _mosaicRows, (int)_mosaicOverlapPct);
        }

        /// <summary>
        /// Combines the three RA boxes into decimal hours; any box that fails to parse makes the
        /// whole call fail with raHours left at 0. Example: "05", "35", "17.3" gives 5 + 35/60 +
        /// 17.3/3600 = 5.58814 h.
        /// </summary>
        private bool TryParseRaFromForm(out double raHours)
        {
            raHours = 0;
            double h;
            if (!Numbers.TryParseUser(TxtRAh.Text, out h)) return false;
            double m;
            if (!Numbers.TryParseUser(TxtRAm.Text, out m)) return false;
            double s;
            if (!Numbers.TryParseUser(TxtRAs.Text, out s)) return false;
            raHours = h + m / 60.0 + s / 3600.0;
            return true;
        }

        /// <summary>
        /// Only the degrees box is checked for content; the value itself, including minutes and
        /// seconds, comes from ParseDec, so this returns true whenever degrees are non-blank.
        /// </summary>
        private bool TryParseDecFromForm(out double decDeg)
        {
            decDeg = 0;
            if (string.IsNullOrWhiteSpace(TxtDecD.Text)) return false;
            decDeg = ParseDec();
            return true;
        }

        private async void BtnImportSkyView_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button keeps a second click from starting another import while the
            // first is awaited. The finally restores the button even if the import throws.
            BtnImportSkyView.IsEnabled = false;
            BtnImportSkyView.Content = "Importing...";
            try
            {
                await ImportFromSkyViewAsync();
            }
            finally
            {
                BtnImportSkyView.IsEnabled = true;
                BtnImportSkyView.Content = "Load from SkyView";
            }
        }

        /// <summary>
        /// preCapturedData lets a caller hand over framing data it already exported; when it is
        /// null the data is exported here from the framing panel.
        /// </summary>
        public async Task ImportFromSkyViewAsync(DSSFramingPanel.SkyViewExportData preCapturedData = null)
        {
            AppLog.Log("NewProject", "ImportFromSkyViewAsync: starting import from SkyView");
            var mw = Window.GetWindow(this) as MainWindow;
            if (mw == null) return;

            // Show loading overlay
            SkyViewImportOverlay.Visibility = Visibility.Visible;

            // Every return inside this try, including the early ones, passes through the finally,
            // which hides the overlay and clears _suppressChanges.
            try
            {
                DSSFramingPanel.SkyViewExportData data = preCapturedData;
                if (data == null)
                {
                    var framingPanel = mw.Panel_Framing_SkyView;
                    if (framingPanel == null)
                    {
                        AppLog.Log("NewProject", "ImportFromSkyViewAsync: SkyView panel not found");
                        DarkMessageBox.Show("SkyView panel not found. Please open the SkyView at least once before importing.",
                            "Import", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // Export framing data — must be on the UI thread
                    // If SkyView is collapsed, WPF won't render it
                    // Use Opacity=0 instead of collapsed so rendering happens but user doesn't see it
                    bool wasCollapsed = framingPanel.Visibility == Visibility.Collapsed;
                    if (wasCollapsed)
                    {
                        AppLog.Log("NewProject", "ImportFromSkyViewAsync: temporarily showing SkyView for capture");
                        framingPanel.Opacity = 0;
                        framingPanel.Visibility = Visibility.Visible;
                        // Give WPF a moment to render
                        await Task.Delay(200);
                    }

                    // The finally puts a temporarily shown panel back to Collapsed with full
                    // opacity, even when the export throws.
                    try
                    {
                        data = await framingPanel.ExportFramingDataAsync();
                    }
                    finally
                    {
                        if (wasCollapsed)
                        {
                            framingPanel.Visibility = Visibility.Collapsed;
                            framingPanel.Opacity = 1;
                        }
                    }
                }

                // A null result covers both a failed export and a caller that passed nothing
                // usable.
                if (data == null)
                {
                    AppLog.Log("NewProject", "ImportFromSkyViewAsync: ExportFramingDataAsync returned null");
                    DarkMessageBox.Show("Could not read SkyView data. Make sure the SkyView has been opened and loaded.",
                        "Import", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                AppLog.Log("NewProject",
                    $"ImportFromSkyViewAsync: received data — " +
                    $"SearchQuery=\"{data.SearchQuery}\", " +
                    $"RA={data.RaDeg:F4}, Dec={data.DecDeg:F4}, " +
                    $"hasImage={data.CapturedImage != null}, " +
                    $"imageSize={data.CapturedImage?.PixelWidth}x{data.CapturedImage?.PixelHeight}");

                // Raised while the form is filled in code and cleared just before
                // _hasUnsavedChanges is set. The outer finally clears it again if a step in
                // between throws.
                _suppressChanges = true;

                // Target name
                if (!string.IsNullOrEmpty(data.SearchQuery))
                    TxtTargetName.Text = data.SearchQuery;

                // Catalog names — search query is typically the catalog designation
                if (!string.IsNullOrEmpty(data.SearchQuery))
                    TxtCatalogNames.Text = data.SearchQuery;

                // RA → hours, H, M, S
                double raTotal = data.RaDeg;
                // Negative RA is wrapped into 0..360 before conversion, e.g. -10 becomes 350,
                // which is 23.333 h, or 23h 20m 00.0s.
                if (raTotal < 0) raTotal += 360;
                // Splits decimal hours into whole hours, whole minutes and fractional seconds.
                // Example: 83.8221 deg is 5.58814 h, then 35.2884 min, then 17.3 s, written as
                // "05", "35", "17.3".
                double raHoursImport = raTotal / 15.0;
                int ih = (int)raHoursImport;
                double imRm = (raHoursImport - ih) * 60;
                int im = (int)imRm;
                double imS = (imRm - im) * 60;
                Numbers.NormalizeHms(ref ih, ref im, ref imS);
                TxtRAh.Text = ih.ToString("D2");
                TxtRAm.Text = im.ToString("D2");
                // Numbers.Inv keeps '.' as the decimal separator whatever the user's culture.
                TxtRAs.Text = imS.ToString("F1", Numbers.Inv);

                // Dec → D, M, S
                double decVal = data.DecDeg;
                // The sign is kept as text and worked out before Math.Abs, so a declination
                // between 0 and -1 still shows as "-0" rather than losing its sign. Example:
                // -5.391 becomes "-5", "23", "27.6".
                string sign = decVal >= 0 ? "+" : "-";
                double absDec = Math.Abs(decVal);
                int dd = (int)absDec;
                double dm = (absDec - dd) * 60;
                int dmArc = (int)dm;
                double ds = (dm - dmArc) * 60;
                Numbers.NormalizeDms(ref dd, ref dmArc, ref ds);
                TxtDecD.Text = sign + dd;
                TxtDecM.Text = dmArc.ToString("D2");
                TxtDecS.Text = ds.ToString("F1", Numbers.Inv);

                // Rotation
                TxtRotation.Text = data.RotationDeg.ToString("F1", Numbers.Inv);

                // FOV in arcminutes
                double fovArcMin = Math.Max(data.FovWidthDeg, data.FovHeightDeg) * 60.0;
                // The larger side of the frame is used. For example, 1.2 x 0.8 degrees gives 72.0
                // arcmin. A zero or missing FOV leaves the box as it was.
                if (fovArcMin > 0)
                    TxtFOV.Text = fovArcMin.ToString("F1", Numbers.Inv);

                // Store equipment info
                _importedTelescopeId = data.Telescope?.Id;
                // The null-conditional reads leave each id null when that piece of equipment was
                // not part of the export; these ids are what BtnLoadSkyView_Click later passes
                // back.
                _importedCameraId = data.Camera?.Id;
                _importedObservingSiteId = data.ObservingSite?.Id;

                // Load filters for the imported telescope
                LoadFilters();

                // Mosaic info
                _mosaicRows = Math.Max(1, data.MosaicV);
                // Counts below 1 are raised to 1, so an export without a mosaic becomes a single
                // 1x1 panel; 3 columns by 2 rows gives 6 panels and 6 exposure tabs.
                _mosaicCols = Math.Max(1, data.MosaicH);
                _mosaicOverlapPct = data.MosaicOverlap;
                _mosaicPanelCount = _mosaicRows * _mosaicCols;
                _mosaicPanelCenters = data.MosaicPanels;
                // The base centre is read back from the RA/Dec boxes just filled above, so this
                // must stay after them; RA hours times 15 gives degrees.
                _mosaicCentersBaseRaDeg = ParseRA() * 15.0;    // project center in degrees
                _mosaicCentersBaseDecDeg = ParseDec();
                UpdateMosaicPanelList();

                // Rebuild exposure tabs for mosaic
                RebuildExposureTabs(_mosaicPanelCount);

                // Set target image from captured screenshot (NOT from DSS download)
                if (data.CapturedImage != null)
                {
                    AppLog.Log("NewProject",
                        $"ImportFromSkyViewAsync: setting TargetImage from captured image ({data.CapturedImage.PixelWidth}x{data.CapturedImage.PixelHeight})");
                    // The image shown is the framing panel's captured screenshot as exported, not
                    // a fresh download.
                    TargetImage.Source = data.CapturedImage;
                    ShowTargetImage();
                }
                else
                {
                    AppLog.Log("NewProject", "ImportFromSkyViewAsync: no captured image to set");
                }

                // Equipment info panel
                if (data.Telescope != null || data.Camera != null)
                {
                    // The panel only appears when a telescope or camera came in; each line is
                    // blanked when its own part is missing, so stale text from an earlier import
                    // does not remain.
                    EquipmentInfoPanel.Visibility = Visibility.Visible;
                    TxtEquipScope.Text = data.Telescope != null
                        ? $"{data.Telescope.Name}\n{data.FocalLengthMm:F0}mm"
                        : "";
                    TxtEquipCamera.Text = data.Camera != null
                        ? $"{data.Camera.Name}\n{data.Camera.SensorWidthPx}x{data.Camera.SensorHeightPx}"
                        : "";
                    // Shown only with a positive plate scale, e.g. 1.23"/px with the FOV in
                    // arcminutes.
                    TxtEquipScale.Text = data.ArcsecPerPixel > 0
                        ? $"{data.ArcsecPerPixel:F2}\"/px\nFOV: {data.FovWidthDeg * 60:F1}' x {data.FovHeightDeg * 60:F1}'"
                        : "";
                    TxtEquipSite.Text = data.ObservingSite != null
                        ? data.ObservingSite.Name
                        : "";

                    // Check if remote connection exists for this observing site
                    UpdateRemoteConnectButton(data.ObservingSite?.Id);
                }

                _suppressChanges = false;
                // Set after suppression ends so the imported values count as edits the user still
                // has to save.
                _hasUnsavedChanges = true;

                // Populate the per-system plan dropdown and auto-load the default plan for
                // this system (if any). Falls back to "one filter row per telescope filter"
                // only when the system has no default plan assigned — that way a chosen
                // default plan still wins, and a system with no plan still imports with the
                // familiar starter rows ready to fill in.
                SetImagingSystemId(data.ImagingSystemId);
                PopulateExposurePlanCombo();
                // When the system's default plan is not applied, starter rows come from the
                // telescope's default filters instead. That includes while editing an existing
                // project, when AddDefaultFiltersForTelescope skips filters that already have a
                // row.
                if (!ApplyDefaultPlanForSystemIfNew(data.ImagingSystemId))
                {
                    if (_importedTelescopeId.HasValue)
                        AddDefaultFiltersForTelescope(_importedTelescopeId.Value);
                }

                SetHeaderStatus("Imported from SkyView");

                UpdateVisibilityChart();
                UpdateNightlyGraph();
            }
            catch (Exception ex)
            {
                // Any failure in the steps above ends here with the message; fields written before
                // the failure keep their new values.
                DarkMessageBox.Show("Import failed: " + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _suppressChanges = false;
                SkyViewImportOverlay.Visibility = Visibility.Collapsed;
            }
        }

        // -------------------------------------------------------------------
        //  Import from Stellarium
        // -------------------------------------------------------------------

        private async void BtnImportStellarium_Click(object sender, RoutedEventArgs e)
        {
            AppLog.Log("NewProject", "BtnImportStellarium_Click: importing from Stellarium");
            // Same re-entry guard as the Sky View button: disabled while awaiting, restored in the
            // finally.
            BtnImportStellarium.IsEnabled = false;
            BtnImportStellarium.Content = "Importing...";
            try
            {
                await ImportFromStellariumAsync();
            }
            finally
            {
                BtnImportStellarium.IsEnabled = true;
                BtnImportStellarium.Content = "Load from Stellarium";
            }
        }

        private async Task ImportFromStellariumAsync()
        {
            string port = SettingsPanel.GetStellariumPort();
            // A null port means Stellarium is not set up, and no request is made.
            if (port == null)
            {
                DarkMessageBox.Show(
                    "Stellarium is not configured. Go to Settings → App Connections to set the port.",
                    "Import", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // Asks the local Remote Control API for the object currently selected in
                // Stellarium.
                string url = "http://localhost:" + port + "/api/objects/info?format=json";
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    string stPass = SettingsPanel.GetStellariumPassword();
                    if (!string.IsNullOrEmpty(stPass))
                    {
                        // HTTP Basic auth with an empty user name: ":" plus the password, UTF-8
                        // encoded and then Base64. No header is sent when no password is stored.
                        string auth = System.Convert.ToBase64String(
                            System.Text.Encoding.UTF8.GetBytes(":" + stPass));
                        request.Headers.Add("Authorization", "Basic " + auth);
                    }

                    HttpResponseMessage response = await _stellariumClient.SendAsync(request);

                    // A non-success status is reported with its numeric code, and the form is left
                    // untouched.
                    if (!response.IsSuccessStatusCode)
                    {
                        DarkMessageBox.Show(
                            "Stellarium returned status " + (int)response.StatusCode + 
                            ". Make sure an object is selected in Stellarium.",
                            "Import", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    using (System.Text.Json.JsonDocument doc =
                        System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync()))
                    {
                        System.Text.Json.JsonElement root = doc.RootElement;

                        // There is no finally in this method, so each catch below clears this flag
                        // itself.
                        _suppressChanges = true;

                        // Object designations -> Target Name + Catalog Names
                        if (root.TryGetProperty("name", out System.Text.Json.JsonElement nameEl))
                        {
                            string name = nameEl.GetString() ?? "";
                            TxtTargetName.Text = name;
                        }

                        // "designations" takes precedence; "catalog-numbers" is read only when it
                        // is absent. With neither, the catalog box keeps its old text.
                        if (root.TryGetProperty("designations", out System.Text.Json.JsonElement desigEl))
                        {
                            TxtCatalogNames.Text = desigEl.GetString() ?? "";
                        }
                        else if (root.TryGetProperty("catalog-numbers", out System.Text.Json.JsonElement catEl))
                        {
                            TxtCatalogNames.Text = catEl.GetString() ?? "";
                        }

                        // Position -> RA/Dec
                        double raDeg = 0;
                        double decDeg = 0;
                        // hasPos tracks RA only; if Dec is missing, decDeg stays 0 for the
                        // background image fetch.
                        bool hasPos = false;

                        if (root.TryGetProperty("raJ2000", out System.Text.Json.JsonElement raEl))
                        {
                            double raVal = raEl.GetDouble();
                            // Stellarium gives raJ2000 in degrees (-180 to 180).
                            double raHours = raVal / 15.0;
                            // C# % keeps the sign of the left operand, so adding 24 and taking %
                            // again maps any input into 0..24. Example: -90 deg is -6 h, then -6 +
                            // 24 = 18 h, and raDeg becomes 270.
                            raHours = ((raHours % 24.0) + 24.0) % 24.0;

                            raDeg = raHours * 15.0;

                            hasPos = true;
                            int rh = (int)raHours;
                            double rm = (raHours - rh) * 60;
                            int rmArc = (int)rm;
                            double rs = (rm - rmArc) * 60;
                            Numbers.NormalizeHms(ref rh, ref rmArc, ref rs);
                            TxtRAh.Text = rh.ToString("D2");
                            TxtRAm.Text = rmArc.ToString("D2");
                            TxtRAs.Text = rs.ToString("F1", Numbers.Inv);
                        }

                        if (root.TryGetProperty("decJ2000", out System.Text.Json.JsonElement decEl))
                        {
                            decDeg = decEl.GetDouble();
                            // Same sign-first split as the Sky View import, so declinations just
                            // below zero keep their minus sign.
                            string sign = decDeg >= 0 ? "+" : "-";
                            double absDec = Math.Abs(decDeg);
                            int dd = (int)absDec;
                            double dm = (absDec - dd) * 60;
                            int dmArc = (int)dm;
                            double ds = (dm - dmArc) * 60;
                            Numbers.NormalizeDms(ref dd, ref dmArc, ref ds);
                            TxtDecD.Text = sign + dd;
                            TxtDecM.Text = dmArc.ToString("D2");
                            TxtDecS.Text = ds.ToString("F1", Numbers.Inv);
                        }

                        // Object type -> Target Type dropdown
                        string stellariumType = "";
                        if (root.TryGetProperty("object-type", out System.Text.Json.JsonElement typeEl))
                        {
                            stellariumType = typeEl.GetString() ?? "";
                        }

                        if (!string.IsNullOrEmpty(stellariumType))
                        {
                            string mappedType = MapStellariumType(stellariumType);
                            // Unknown types leave the Target Type dropdown at whatever it showed
                            // before.
                            if (mappedType != null)
                            {
                                var cmb = CmbTargetType;
                                cmb.Text = mappedType;
                            }
                        }

                        // Magnitude, angular size and constellation -> description
                        var parts = new List<string>();
                        if (root.TryGetProperty("vmag", out System.Text.Json.JsonElement vmagEl))
                        {
                            double vmag = vmagEl.GetDouble();
                            // Values of 99 or more are left out of the description.
                            if (vmag < 99)
                                parts.Add($"Magnitude: {vmag:F1}");
                        }

                        // The degree form of the size is preferred; the DMS form is used only when
                        // "size-deg" is absent.
                        if (root.TryGetProperty("size-deg", out System.Text.Json.JsonElement sizeDegEl))
                        {
                            string sizeDeg = sizeDegEl.GetString();
                            if (!string.IsNullOrEmpty(sizeDeg))
                                parts.Add("Angular size: " + sizeDeg);
                        }
                        else if (root.TryGetProperty("size-dms", out System.Text.Json.JsonElement sizeDmsEl))
                        {
                            string sizeDms = sizeDmsEl.GetString();
                            if (!string.IsNullOrEmpty(sizeDms))
                                parts.Add("Angular size: " + sizeDms);
                        }

                        if (root.TryGetProperty("constellation", out System.Text.Json.JsonElement constEl))
                        {
                            string constellation = constEl.GetString();
                            if (!string.IsNullOrEmpty(constellation))
                                parts.Add("Constellation: " + constellation);
                        }

                        if (parts.Count > 0)
                        {
                            // Example result: "Magnitude: 8.4  |  Constellation: Sgr". With no
                            // parts, the existing description is kept.
                            TxtDescription.Text = string.Join("  |  ", parts);
                        }

                        _suppressChanges = false;
                        _hasUnsavedChanges = true;
                        SetHeaderStatus("Imported from Stellarium");
                        UpdateVisibilityChart();
                        UpdateNightlyGraph();

                        // Fetch SkyView image for the target position
                        if (hasPos)
                            _ = FetchSkyViewImageAsync(raDeg, decDeg);
                    }
                }
            }
            catch (HttpRequestException)
            {
                // Thrown when nothing is listening on the configured port or the connection fails.
                _suppressChanges = false;
                DarkMessageBox.Show(
                    "Cannot connect to Stellarium. Make sure it is running with the Remote Control plugin enabled.",
                    "Connection Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports a timeout as TaskCanceledException, so this catch must come
                // before the general Exception one.
                _suppressChanges = false;
                DarkMessageBox.Show(
                    "Connection to Stellarium timed out.",
                    "Timeout", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                _suppressChanges = false;
                DarkMessageBox.Show("Import failed: " + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task FetchSkyViewImageAsync(double raDeg, double decDeg)
        {
            try
            {
                // Coordinates are written with six decimals in invariant culture, so a comma
                // locale cannot break the query string.
                string url = $"https://archive.stsci.edu/cgi-bin/dss_search?v=poss2ukstu_red" +
                             $"&r={raDeg.ToString("F6", Numbers.Inv)}&d={decDeg.ToString("F6", Numbers.Inv)}" +
                             $"&e=J2000&h=30&w=30&f=gif&c=none";

                byte[] imgBytes = await _dssClient.GetByteArrayAsync(url);
                // Responses under 1000 bytes are not decoded, and the current image stays in
                // place.
                if (imgBytes.Length < 1000) return;

                var bmp = new BitmapImage();
                using (var ms = new MemoryStream(imgBytes))
                {
                    bmp.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, which lets the MemoryStream
                    // be disposed as soon as the using block ends.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                }
                // Freezing makes the bitmap read-only and usable from any thread once assigned to
                // the Image control.
                bmp.Freeze();
                TargetImage.Source = bmp;
                TargetImage.Visibility = Visibility.Visible;
                ImagePlaceholder.Visibility = Visibility.Collapsed;
            }
            catch (Exception)
            {
            }
        }

        private static string MapStellariumType(string stellariumType)
        {
            // Checks run in order and the first match wins, so "planetary" and "supernova" are
            // tested before the plain "nebula" that "planetary nebula" also contains.
            string t = stellariumType.ToLowerInvariant();
            if (t.Contains("planetary")) return "Planetary Nebula";
            if (t.Contains("supernova")) return "Supernova Remnant";
            // Example: "HII region" matches "hii" and becomes "Nebula". "Globular star cluster"
            // becomes "Cluster", since cluster is tested before star. "Planet" matches nothing and
            // returns null.
            if (t.Contains("nebula") || t.Contains("hii")) return "Nebula";
            if (t.Contains("galaxy")) return "Galaxy";
            if (t.Contains("cluster")) return "Cluster";
            if (t.Contains("star")) return "Star";
            return null;
        }

        private void AddDefaultFiltersForTelescope(int telescopeId)
        {
            try
            {
                // Desired display order: IR, L, R, G, B first, then Ha, OIII, SII
                // narrowband. Any other custom filters fall to the bottom alphabetically.
                var filterOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { { "IR", 0 }, { "L", 1 }, { "R", 2 }, { "G", 3 }, { "B", 4 }, { "Ha", 5 }, { "OIII", 6 }, { "SII", 7 } };
                using (var db = new LogbookDbContext())
                {
                    // The first ToList runs the filtered query in the database; the
                    // dictionary-based ordering then runs in memory. Unlisted names get 99 and
                    // sort by name after the known ones: Ha, L, Custom, R becomes L, R, Ha,
                    // Custom. Lookups ignore case, so "ha" counts as "Ha".
                    var filters = db.Filters
                        .Where(f => f.TelescopeId == telescopeId && f.DefaultOnNewProject)
                        .ToList()
                        .OrderBy(f => filterOrder.TryGetValue(f.Name, out int idx) ? idx : 99)
                        .ThenBy(f => f.Name)
                        .ToList();

                    // Without default filters nothing is added and totals are not recomputed.
                    if (filters.Count == 0) return;

                    // Get camera defaults
                    var (gain, offset, binning) = GetCameraDefaults();
                    // Camera defaults and readout modes are read once and shared by every new row.
                    var (readoutModes, currentReadout) = GetCameraReadout();

                    foreach (var f in filters)
                    {
                        // Skip if a row with this filter already exists (e.g. user
                        // re-imported on top of an open project that had filters set)
                        if (ActiveExposureRows.FirstOrDefault(r => r.FilterTag is int tag && tag == f.Id) != null)
                            continue;

                        var filterDetails = new List<string> { f.Name };
                        if (!string.IsNullOrWhiteSpace(f.Brand)) filterDetails.Add(f.Brand);
                        if (!string.IsNullOrWhiteSpace(f.Size)) filterDetails.Add(f.Size);
                        // Each row gets its own moon-profile list and its own copy of the readout
                        // modes, so editing one row's choices does not affect another's. The first
                        // moon profile is preselected.
                        var moonChoices = BuildMoonProfileChoices();
                        ActiveExposureRows.Add(new ExposureRowViewModel
                        {
                            PanelIndex = _activePanelIndex,
                            FilterName = f.Name,
                            FilterTag = f.Id,
                            ExposureSec = f.DefaultExposureSec > 0 ? f.DefaultExposureSec : 300,
                            Planned = 20,
                            Acquired = 0,
                            Accepted = 0,
                            Gain = gain,
                            Offset = offset,
                            Binning = binning,
                            MoonProfileChoices = moonChoices,
                            SelectedMoonProfile = moonChoices[0],
                            ReadoutMode = currentReadout,
                            ReadoutModeChoices = new List<string>(readoutModes)
                        });
                    }
                    // Totals are recomputed once after all rows are added rather than per row.
                    UpdateTotals();
                }
            }
            catch (Exception)
            {
            }
        }

        // -------------------------------------------------------------------
        //  Exposure Plan combo — populate, select, load
        // -------------------------------------------------------------------

        /// <summary>
        /// Fills the per-system plan combo on the Exposures tab with the plans tied to
        /// the current telescope. When a planId is provided and listed, selects it;
        /// otherwise selects the placeholder.
        /// </summary>
        private void PopulateExposurePlanCombo(int? selectPlanId = null)
        {
            // The combo may not exist yet, and then there is nothing to fill.
            if (CmbExposurePlan == null) return;
            try
            {
                using (var db = new LogbookDbContext())
                {
                    // Only plans whose TelescopeId equals the imported telescope id are listed,
                    // sorted by name.
                    var plans = db.ExposurePlanTemplates
                        .AsNoTracking()
                        .Where(p => p.TelescopeId == _importedTelescopeId)
                        .OrderBy(p => p.Name)
                        .ToList();

                    // "Load plan…" placeholder so the combo always reads as a chooser even
                    // when the user picks the same plan twice in a row.
                    var entries = new List<ExposurePlanTemplate>
                    {
                        new ExposurePlanTemplate { Id = 0, Name = "Load plan…" }
                    };
                    entries.AddRange(plans);

                    // The flag keeps the ItemsSource and SelectedItem changes below from reaching
                    // CmbExposurePlan_SelectionChanged and applying a plan.
                    _suppressExposurePlanCombo = true;
                    CmbExposurePlan.ItemsSource = entries;
                    if (selectPlanId.HasValue)
                    {
                        var match = entries.FirstOrDefault(p => p.Id == selectPlanId.Value);
                        // A requested plan that is not in the list falls back to the placeholder.
                        CmbExposurePlan.SelectedItem = match ?? entries[0];
                    }
                    else
                    {
                        CmbExposurePlan.SelectedItem = entries[0];
                    }
                    _suppressExposurePlanCombo = false;
                }
            }
            catch
            {
                // On a database error the combo keeps its old items, but the flag is still cleared
                // so later user picks work.
                _suppressExposurePlanCombo = false;
            }
        }

        /// <summary>Re-select the right plan after a load so the combo reflects the
        /// last-loaded plan. No-op when the plan isn't listed (e.g. it belongs to a
        /// different telescope and the list was filtered).</summary>
        private void SelectExposurePlanInCombo(int planId)
        {
            // Reads back the list PopulateExposurePlanCombo assigned; before that, or with another
            // source, there is nothing to select.
            var entries = CmbExposurePlan?.ItemsSource as System.Collections.Generic.IEnumerable<ExposurePlanTemplate>;
            if (entries == null) return;
            var match = entries.FirstOrDefault(p => p.Id == planId);
            if (match == null) return;
            // Selecting under the flag only changes what the combo shows; the plan is not applied
            // again.
            _suppressExposurePlanCombo = true;
            CmbExposurePlan.SelectedItem = match;
            _suppressExposurePlanCombo = false;
        }

        private void CmbExposurePlan_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressExposurePlanCombo) return;
            var plan = CmbExposurePlan.SelectedItem as ExposurePlanTemplate;
            // The placeholder has Id 0, so choosing it, or the reset below, never applies a plan.
            if (plan == null || plan.Id == 0) return;   // skip the placeholder

            // clearExisting replaces the current rows with the plan's rows.
            ApplyExposurePlan(plan.Id, clearExisting: true);

            // Reset back to the placeholder so picking the same plan again still
            // registers as a change — readers of the combo then see "Load plan…".
            _suppressExposurePlanCombo = true;
            // Returning to index 0 makes choosing the same plan again a real selection change that
            // fires this handler.
            CmbExposurePlan.SelectedIndex = 0;
            _suppressExposurePlanCombo = false;
        }

        /// <summary>
        /// Called from ImportFromSkyViewAsync AFTER SetImagingSystemId — looks up the system's
        /// DefaultExposurePlanId and applies it, replacing the existing rows. Returns false
        /// when an existing project is being edited or the system has no default plan.
        /// </summary>
        public bool ApplyDefaultPlanForSystemIfNew(int? imagingSystemId)
        {
            // While an existing project is open its rows are kept; the caller then falls back to
            // default filter rows, which skip filters already present.
            if (_editingProjectId.HasValue) return false;   // existing project load wins
            if (!imagingSystemId.HasValue) return false;

            using (var db = new LogbookDbContext())
            {
                var sys = db.ImagingSystems
                    .AsNoTracking()
                    .FirstOrDefault(s => s.Id == imagingSystemId.Value);
                // The pattern fails both when no system matches the id and when the system has no
                // default plan, so either case returns false.
                if (sys?.DefaultExposurePlanId is not int planId) return false;

                ApplyExposurePlan(planId, clearExisting: true);
                // Called after the plan is applied so the combo shows the loaded plan instead of
                // the placeholder.
                SelectExposurePlanInCombo(planId);
                return true;
            }
        }
    }
}
