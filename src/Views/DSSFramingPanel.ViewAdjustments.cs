/*
 * Partial class code for the sky framing panel that turns slider, checkbox and text-box changes
 * into `dssApi` script calls in the embedded web view, and stores most of them as app settings.
 * The handlers share two flags: `_loading`, which keeps restored values from being saved back, and
 * `_webViewReady`, which holds back script calls until the page can take them. `LoadStarSettings`
 * restores the star options from the database, and `ApplyStarSettings` later pushes all of them to
 * the page in one script. The Gaia path finds a folder of `*.1476` catalog files, decodes them on
 * a worker thread and writes a sorted `gaia_stars.js` asset. That asset is loaded by the page once
 * the import is done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using Microsoft.Web.WebView2.Core;
using static JALVOTRO.AstroPM.Services.Numbers;

namespace JALVOTRO.AstroPM.Views
{
    public partial class DSSFramingPanel : UserControl
    {
        private async void MwBrightness_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The null check covers the handler firing while the control tree is still being
            // built, before the label field is set.
            if (_loading || MwBrightnessLabel == null) return;
            // Rounding to one decimal keeps the label, the stored setting and the script value the
            // same, so 1.26 becomes 1.3 everywhere.
            double val = Math.Round(MwBrightnessSlider.Value, 1);
            MwBrightnessLabel.Text = $"{val:0.0}x";
            // Invariant culture keeps a '.' decimal separator, because a comma would break the
            // setting parse and the JavaScript call.
            SaveSetting("DSS_MwBrightness", val.ToString(CultureInfo.InvariantCulture));
            if (_webViewReady) await ExecuteJs($"dssApi.setMilkyWayBrightness({val.ToString(CultureInfo.InvariantCulture)})");
        }

        /// <summary>
        /// Setting the slider raises `MwBrightness_Changed`, so the reset is also saved and pushed
        /// to the page.
        /// </summary>
        private void ResetMwBrightness_Click(object sender, RoutedEventArgs e) => MwBrightnessSlider.Value = 0.4;

        private async void StarConstellations_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            bool val = OptStarConstellations.IsChecked == true;
            SaveSetting("DSS_StarConstellations", val.ToString());
            if (_webViewReady) await ExecuteJs($"dssApi.setConstellationLines({(val ? "true" : "false")})");
        }

        private void UpdateGaiaCatalogStatus()
        {
            // The status has three states: an imported asset file exists, a catalog folder was
            // found but not imported, or only the built-in catalog is available.
            string astapPath = FindAstapDatabase();
            if (File.Exists(GaiaStarsPath))
            {
                var fi = new FileInfo(GaiaStarsPath);
                // Example: a 52,428,800-byte file gives 50 MB after the F0 rounding.
                double mb = fi.Length / (1024.0 * 1024.0);
                GaiaCatalogStatus.Text = $"Hipparcos (118K) + Gaia DR3 ({mb:F0} MB)";
                GaiaDownloadBtn.Content = "Re-import from ASTAP";
            }
            else if (astapPath != null)
            {
                int fileCount = Directory.GetFiles(astapPath, "*.1476").Length;
                GaiaCatalogStatus.Text = $"Hipparcos (118K) — ASTAP D50 found ({fileCount} files)";
                GaiaDownloadBtn.Content = "Import Gaia from ASTAP";
            }
            else
            {
                GaiaCatalogStatus.Text = "Hipparcos — 118K stars (built-in)";
                GaiaDownloadBtn.Content = "Import Gaia DR3 (ASTAP required)";
            }
        }

        private string FindAstapDatabase()
        {
            // Candidates are checked in order, and the first folder that holds at least one
            // `*.1476` file wins. The method returns null when none qualify.
            string[] candidates = new[] {
                @"C:\Program Files\astap",
                @"C:\Program Files (x86)\astap",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "astap")
            };
            foreach (string dir in candidates)
            {
                if (!Directory.Exists(dir)) continue;
                string[] hasD50 = Directory.GetFiles(dir, "*.1476");
                if (hasD50.Length > 0) return dir;
            }
            return null;
        }

        private async void GaiaDownload_Click(object sender, RoutedEventArgs e)
        {
            // The flag blocks a second import while one is running, and the finally block clears
            // it.
            if (_gaiaDownloading) return;
            string astapPath = FindAstapDatabase();
            if (astapPath == null)
            {
                GaiaDownloadStatus.Text = "ASTAP not found. Install ASTAP with D50 star database first.";
                return;
            }

            _gaiaDownloading = true;
            GaiaDownloadBtn.IsEnabled = false;
            GaiaDownloadProgress.Visibility = Visibility.Visible;
            GaiaDownloadProgress.IsIndeterminate = false;
            GaiaDownloadProgress.Value = 0;
            GaiaDownloadStatus.Text = "Reading ASTAP D50 catalog...";

            try
            {
                // Decoding runs off the UI thread. `ImportAstapCatalog` updates the progress
                // controls through `Dispatcher.Invoke`.
                await Task.Run(() => ImportAstapCatalog(astapPath));
                GaiaDownloadStatus.Text = "Done! Reload the survey to use extended catalog.";
                UpdateGaiaCatalogStatus();
                // The `typeof` guard lets the call do nothing if the page has not defined
                // `loadGaiaStars`.
                if (_webViewReady) await ExecuteJs("if (typeof loadGaiaStars === 'function') loadGaiaStars();");
            }
            catch (Exception ex)
            {
                GaiaDownloadStatus.Text = "Error: " + ex.Message;
            }
            finally
            {
                // The finally block restores the button and hides the progress bar whether the
                // import succeeded or threw.
                _gaiaDownloading = false;
                GaiaDownloadBtn.IsEnabled = true;
                GaiaDownloadProgress.Visibility = Visibility.Collapsed;
            }
        }

        private void ImportAstapCatalog(string astapPath)
        {
            string[] files = Directory.GetFiles(astapPath, "*.1476");
            var starEntries = new List<(double ra, double dec, double mag, int sp)>();
            // Both marker-set magnitudes and stars are dropped once the running magnitude passes
            // 15.0.
            double maxMag = 15.0;

            for (int fi = 0; fi < files.Length; fi++)
            {
                // Progress is updated every 50 files and covers 0 to 90 percent for reading. For
                // example, with 200 files, file index 100 reports 45. Because `Invoke` is
                // synchronous, the captured `fi` still holds the current index.
                if (fi % 50 == 0)
                {
                    double pct = (double)fi / files.Length * 90;
                    Dispatcher.Invoke(() => {
                        GaiaDownloadProgress.Value = pct;
                        GaiaDownloadStatus.Text = $"Reading file {fi+1}/{files.Length} ({starEntries.Count:N0} stars)...";
                    });
                }

                byte[] data = File.ReadAllBytes(files[fi]);
                // Files shorter than 111 bytes are skipped, because byte 109 holds the record size
                // and records start at offset 110.
                if (data.Length < 2 + 109) continue;

                int recordSize = data[109];
                // Only record sizes of 5 or 6 bytes are decoded; any other value skips the whole
                // file.
                if (recordSize < 5 || recordSize > 6) continue;

                bool hasMag = recordSize >= 6;
                double lastMag = 0;
                int pos = 110;

                while (pos + recordSize <= data.Length)
                {
                    byte b0 = data[pos], b1 = data[pos + 1], b2 = data[pos + 2];
                    byte b3 = data[pos + 3], b4 = data[pos + 4];
                    sbyte mag = hasMag && pos + 5 < data.Length ? (sbyte)data[pos + 5] : (sbyte)0;

                    // A record starting with three 255 bytes is a marker, not a star. Its value is
                    // stored in lastMag and used as the magnitude of the star records that follow
                    // it.
                    if (b0 == 255 && b1 == 255 && b2 == 255)
                    {
                        // Example: b4 = 10 and b3 = 0 gives (40 + 0) × 0.025 = 1.0. A value above
                        // `maxMag` ends the file early, since later records are not read.
                        lastMag = ((b4 << 2) + b3) * 0.025;
                        if (lastMag > maxMag) break;
                        pos += recordSize;
                        continue;
                    }

                    // The three bytes form a little-endian 24-bit value scaled to 0–360. For
                    // example, b2 = 128 with b0 = b1 = 0 gives about 180.0.
                    double ra = (b0 + b1 * 256 + b2 * 65536) * 360.0 / 16777215.0;
                    // b3 and b4 form a signed 16-bit value scaled by 90/32767. For example, 32767
                    // maps to +90 and −32767 to −90.
                    double dec = ((short)(b3 | ((sbyte)b4 << 8))) * 90.0 / 32767.0;
                    // The sixth byte is a signed tenth-unit value used only to choose `sp`. For
                    // example, byte 5 gives m = 0.5, which falls in bucket 3. Files with 5-byte
                    // records always get `sp` 7.
                    double m = mag / 10.0;
                    int sp;
                    if (!hasMag) sp = 7;
                    else if (m < -0.1) sp = 0;
                    else if (m < 0) sp = 1;
                    else if (m < 0.3) sp = 2;
                    else if (m < 0.6) sp = 3;
                    else if (m < 0.9) sp = 4;
                    else if (m < 1.4) sp = 5;
                    else sp = 6;

                    // Stars before the first marker in a file get magnitude 0, because lastMag
                    // starts at 0.
                    if (lastMag <= maxMag && ra >= 0 && ra < 360 && dec >= -90 && dec <= 90)
                        starEntries.Add((ra, dec, lastMag, sp));

                    pos += recordSize;
                }
            }

            Dispatcher.Invoke(() => {
                GaiaDownloadProgress.Value = 92;
                GaiaDownloadStatus.Text = $"Sorting {starEntries.Count:N0} stars...";
            });
            // Sorting ascending by magnitude puts the smallest (brightest) values first, as the
            // file header states.
            starEntries.Sort((a, b) => a.mag.CompareTo(b.mag));

            Dispatcher.Invoke(() => {
                GaiaDownloadProgress.Value = 95;
                GaiaDownloadStatus.Text = $"Writing {starEntries.Count:N0} stars to disk...";
            });

            // The directory is created first, because the asset folder may not exist under the
            // base directory.
            Directory.CreateDirectory(Path.GetDirectoryName(GaiaStarsPath)!);
            using var w = new StreamWriter(GaiaStarsPath);
            w.WriteLine("// Gaia DR3 Extended Catalog — imported from ASTAP D50");
            w.WriteLine("// Format: [ra_deg, dec_deg, magnitude, spectral_index, null]");
            w.WriteLine("// Sorted by magnitude (brightest first)");
            // The output is a JavaScript file that assigns a `GAIA_STARS` array of five-element
            // rows. `Invariant` formatting keeps '.' decimals so the script parses in any locale.
            w.Write("var GAIA_STARS=[");
            for (int i = 0; i < starEntries.Count; i++)
            {
                // Rows are separated by a comma and newline, so there is never a trailing comma
                // before `];`.
                if (i > 0) w.Write(",\n");
                var s = starEntries[i];
                w.Write(FormattableString.Invariant($"[{s.ra:F4},{s.dec:F4},{s.mag:F1},{s.sp},null]"));
            }
            w.WriteLine("];");

            Dispatcher.Invoke(() => GaiaDownloadProgress.Value = 100);
        }

        private string GaiaStarsPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "gaia_stars.js");

        private void LoadStarSettings()
        {
            // `_loading` stays set while sliders and checkboxes are assigned, so their changed
            // handlers do not save the values back.
            _loading = true;
            using var db = new LogbookDbContext();
            var brightness = db.AppSettings.FirstOrDefault(s => s.Key == "DSS_StarBrightness")?.Value;
            // Each numeric setting is applied only if it is present and parses. The slider value
            // is then clamped to that control's range; for example, a stored 12 for star
            // brightness becomes 8.0.
            if (brightness != null && double.TryParse(brightness, NumberStyles.Float, CultureInfo.InvariantCulture, out double b))
            { StarBrightnessSlider.Value = Math.Clamp(b, 0.3, 8.0); StarBrightnessLabel.Text = $"{b:F1}x"; }
            var starSize = db.AppSettings.FirstOrDefault(s => s.Key == "DSS_StarSize")?.Value;
            if (starSize != null && double.TryParse(starSize, NumberStyles.Float, CultureInfo.InvariantCulture, out double ss))
            { StarSizeSlider.Value = Math.Clamp(ss, 1.0, 8.0); StarSizeLabel.Text = $"{ss:F1}x"; }
            var magLimit = db.AppSettings.FirstOrDefault(s => s.Key == "DSS_StarMagLimit")?.Value;
            if (magLimit != null && double.TryParse(magLimit, NumberStyles.Float, CultureInfo.InvariantCulture, out double ml))
            { StarCountSlider.Value = Math.Clamp(ml, 3.0, 17.0); StarCountLabel.Text = $"mag {ml:F1}"; }
            var mw = db.AppSettings.FirstOrDefault(s => s.Key == "DSS_MilkyWay")?.Value;
            // Milky Way is off unless the stored text is exactly "True".
            OptMilkyWay.IsChecked = mw == "True";
            var mwBri = db.AppSettings.FirstOrDefault(s => s.Key == "DSS_MwBrightness")?.Value;
            if (mwBri != null && double.TryParse(mwBri, NumberStyles.Float, CultureInfo.InvariantCulture, out double mwb))
            { MwBrightnessSlider.Value = Math.Clamp(mwb, 0.0, 3.0); MwBrightnessLabel.Text = $"{mwb:0.0}x"; }
            var nameMag = db.AppSettings.FirstOrDefault(s => s.Key == "DSS_StarNameMagLimit")?.Value;
            if (nameMag != null && double.TryParse(nameMag, NumberStyles.Float, CultureInfo.InvariantCulture, out double nm))
            { StarNameSlider.Value = Math.Clamp(nm, -2.0, 11.0); StarNameLabel.Text = nm < -1.5 ? "Off" : $"mag {nm:F1}"; }
            var hipMag = db.AppSettings.FirstOrDefault(s => s.Key == "DSS_HipNameMagLimit")?.Value;
            if (hipMag != null && double.TryParse(hipMag, NumberStyles.Float, CultureInfo.InvariantCulture, out double hm))
            { HipNameSlider.Value = Math.Clamp(hm, -2.0, 11.0); HipNameLabel.Text = hm < -1.5 ? "Off" : $"mag {hm:F1}"; }
            var constLines = db.AppSettings.FirstOrDefault(s => s.Key == "DSS_StarConstellations")?.Value;
            // Constellation lines default to on when no setting has been stored.
            OptStarConstellations.IsChecked = constLines == null || constLines == "True";
            int survIdx = SurveySelector.SelectedIndex;
            // Star rendering and Milky Way controls are shown only for the survey whose Id is
            // "__default__". An out-of-range index counts as not that survey.
            bool isHips = survIdx >= 0 && survIdx < Surveys.Length && Surveys[survIdx].Id == "__default__";
            StarRenderPanel.Visibility = isHips ? Visibility.Visible : Visibility.Collapsed;
            MilkyWayRow.Visibility = isHips ? Visibility.Visible : Visibility.Collapsed;
            UpdateGaiaCatalogStatus();
            _loading = false;
        }

        private async Task ApplyStarSettings()
        {
            // Nothing is queued when the page is not ready, so a caller must run this again after
            // the web view becomes ready.
            if (!_webViewReady) return;
            var inv = CultureInfo.InvariantCulture;
            double bri = Math.Round(StarBrightnessSlider.Value, 1);
            double size = Math.Round(StarSizeSlider.Value, 1);
            double mag = Math.Round(StarCountSlider.Value, 1);
            int survIdx = SurveySelector.SelectedIndex;
            bool isHips = survIdx >= 0 && survIdx < Surveys.Length && Surveys[survIdx].Id == "__default__";
            // Milky Way is sent as false for any other survey, even if the checkbox is checked.
            bool mw = isHips && OptMilkyWay.IsChecked == true;
            double mwBri = Math.Round(MwBrightnessSlider.Value, 1);
            bool constLines = OptStarConstellations.IsChecked == true;
            double nameMag = Math.Round(StarNameSlider.Value, 1);
            double hipMag = Math.Round(HipNameSlider.Value, 1);
            // All eight setters go in one script, so the page gets the full star state in a single
            // call. `UpdateStarStats` then runs after that call completes.
            await ExecuteJs($@"
            dssApi.setStarBrightness({bri.ToString(inv)});
            dssApi.setStarSize({size.ToString(inv)});
            dssApi.setStarMagLimit({mag.ToString(inv)});
            dssApi.setMilkyWay({(mw ? "true" : "false")});
            dssApi.setMilkyWayBrightness({mwBri.ToString(inv)});
            dssApi.setConstellationLines({(constLines ? "true" : "false")});
            dssApi.setStarNameMagLimit({nameMag.ToString(inv)});
            dssApi.setHipNameMagLimit({hipMag.ToString(inv)});
        ");
            await UpdateStarStats();
        }

        private void BtnSearchWeb_Click(object sender, RoutedEventArgs e)
        {
            // The three lookup buttons do nothing without a selected name. The name is
            // URL-escaped, and shell execution opens the URL in the default browser.
            if (string.IsNullOrEmpty(_selectedSearchName)) return;
            string url = $"https://www.google.com/search?q={Uri.EscapeDataString(_selectedSearchName + " astronomy")}";
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }

        private void BtnAstrobin_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_selectedSearchName)) return;
            string url = $"https://www.astrobin.com/search/?q={Uri.EscapeDataString(_selectedSearchName)}";
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }

        private void BtnSimbad_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_selectedSearchName)) return;
            string url = $"https://simbad.cds.unistra.fr/simbad/sim-basic?Ident={Uri.EscapeDataString(_selectedSearchName)}";
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }

        private async void RotationSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            double val = Math.Round(RotationSlider.Value, 1);
            // The text box is not overwritten while the user is typing in it.
            if (!_rotationInputFocused && RotationInput != null) RotationInput.Text = $"{val:F1}°";
            // F2 inside `Invariant` keeps a '.' decimal in the script, for example
            // `setRotation(45.50)`.
            if (!_loading && _webViewReady) await ExecuteJs(FormattableString.Invariant($"dssApi.setRotation({val:F2})"));
        }

        private void ResetRotation_Click(object sender, RoutedEventArgs e) => RotationSlider.Value = 0;

        private void RotationInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Moving focus to the slider after Enter also ends text-box editing, so slider updates
            // go back to refreshing the text.
            if (e.Key == Key.Return) { ApplyRotationInput(); e.Handled = true; RotationSlider.Focus(); }
        }
        private void RotationInput_LostFocus(object sender, RoutedEventArgs e) { _rotationInputFocused = false; ApplyRotationInput(); }

        private void ApplyRotationInput()
        {
            // The degree sign is stripped so text like "45.5°" parses. Input is clamped to 0–360
            // before reaching the slider.
            string text = RotationInput.Text.Replace("°", "").Trim();
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
            {
                val = Math.Clamp(val, 0, 360);
                RotationSlider.Value = val;
            }
            // The text is rebuilt from the slider, so unparsable input snaps back to the current
            // angle.
            RotationInput.Text = $"{RotationSlider.Value:F1}°";
        }

        private async void BrightnessSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            double val = BrightnessSlider.Value;
            if (BrightnessLabel != null) BrightnessLabel.Text = $"{val:F1}x";
            // Unlike the Milky Way handler, this pushes to the page first and saves only when the
            // page is ready. The label shows one decimal while F2 is sent and stored.
            if (!_loading && _webViewReady) { await ExecuteJs(FormattableString.Invariant($"dssApi.setBrightness({val:F2})")); SaveSetting("DSS_Brightness", Fmt(val, "F2")); }
        }
        private void ResetBrightness_Click(object sender, RoutedEventArgs e) => BrightnessSlider.Value = 1.0;

        private async void ContrastSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            double val = ContrastSlider.Value;
            if (ContrastLabel != null) ContrastLabel.Text = $"{val:F1}x";
            if (!_loading && _webViewReady) { await ExecuteJs(FormattableString.Invariant($"dssApi.setContrast({val:F2})")); SaveSetting("DSS_Contrast", Fmt(val, "F2")); }
        }
        private void ResetContrast_Click(object sender, RoutedEventArgs e) => ContrastSlider.Value = 1.0;

        private async void SaturationSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            double val = SaturationSlider.Value;
            if (SaturationLabel != null) SaturationLabel.Text = $"{val:F1}x";
            if (!_loading && _webViewReady) { await ExecuteJs(FormattableString.Invariant($"dssApi.setSaturation({val:F2})")); SaveSetting("DSS_Saturation", Fmt(val, "F2")); }
        }
        private void ResetSaturation_Click(object sender, RoutedEventArgs e) => SaturationSlider.Value = 1.0;

        private void ResetTileAdjustments_Click(object sender, RoutedEventArgs e)
        {
            // Each assignment raises its own changed handler, so the three values are pushed and
            // saved separately.
            BrightnessSlider.Value = 1.0;
            ContrastSlider.Value = 1.0;
            SaturationSlider.Value = 1.0;
        }

        private async void CatalogShowNames_Changed(object sender, RoutedEventArgs e)
        {
            bool val = OptCatShowNames.IsChecked == true;
            // Only saving is skipped during loading; the script call still runs, so restored
            // checkbox states reach the page.
            if (!_loading) SaveSetting("DSS_Opt_CatShowNames", val.ToString());
            if (_webViewReady) await ExecuteJs($"dssApi.setCatalogLabels({(val ? "true" : "false")})");
        }

        private async void CatalogAngularSize_Changed(object sender, RoutedEventArgs e)
        {
            bool val = OptCatAngularSize.IsChecked == true;
            if (!_loading) SaveSetting("DSS_Opt_CatAngularSize", val.ToString());
            if (_webViewReady) await ExecuteJs($"dssApi.setAngularSizeCircles({(val ? "true" : "false")})");
        }

        private async void PushEmbeddedCatalogToJs(string catId)
        {
            if (!_webViewReady) return;
            if (!EmbeddedDeepSkyCatalogs.IsSupported(catId)) return;
            var entries = EmbeddedDeepSkyCatalogs.GetAll(catId);
            // Capacity is estimated at 40 characters per entry. The output is a JSON array of
            // objects with keys r, d, n and optional s, for example
            // {"r":1.5000000,"d":-2.2500000,"n":"X","s":3.00}.
            var sb = new System.Text.StringBuilder(entries.Length * 40);
            sb.Append('[');
            for (int i = 0; i < entries.Length; i++)
            {
                var e = entries[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"r\":");
                sb.Append(e.RaDeg.ToString("F7", System.Globalization.CultureInfo.InvariantCulture));
                sb.Append(",\"d\":");
                sb.Append(e.DecDeg.ToString("F7", System.Globalization.CultureInfo.InvariantCulture));
                sb.Append(",\"n\":\"");
                // Double quotes in names are backslash-escaped so the string literal stays closed.
                sb.Append(e.Name.Replace("\"", "\\\""));
                sb.Append('"');
                // Entries without a size omit the "s" key rather than writing null.
                if (e.SizeArcmin.HasValue)
                {
                    sb.Append(",\"s\":");
                    sb.Append(e.SizeArcmin.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
                }
                sb.Append('}');
            }
            sb.Append(']');
            // `catId` is placed inside single quotes, and the array is inserted as a literal
            // argument.
            await ExecuteJs($"dssApi.pushCatalogSources('{catId}', {sb})");
        }

        private async void AngularSizeMaxFov_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (TxtAngularSizeMaxFov == null) return;
            // The cast truncates, so 12.7 becomes 12 for the label, the setting and the script
            // call.
            int val = (int)SliderAngularSizeMaxFov.Value;
            TxtAngularSizeMaxFov.Text = $"FOV ≤ {val}°";
            if (!_loading) SaveSetting("DSS_Opt_AngularSizeMaxFov", val.ToString());
            if (_webViewReady) await ExecuteJs($"dssApi.setAngularSizeMaxFov({val})");
        }

        // --- TIMELINE DRAWING ---
        private void TimelineCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => DrawTimeline();
    }
}
