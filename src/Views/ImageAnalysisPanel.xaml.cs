/*
 * Fills a header panel from an image's key/value headers, runs the ASTAP tool on the loaded file,
 * and collects its results. It also handles wheel zoom and the start of left-button drags on the
 * image area. Several fields are shared between these paths: _loadedFilePath, _pixelSizeUm,
 * _plateScaleArcsecPerPx, _binning, _focalLengthMm, _focalRatio and _activeOverlay. The ASTAP run
 * first clears the pixel size and plate scale. It then parses stdout, stderr, the .wcs, .ini and
 * .log side files in that order, and only then computes the effective focal length from what was
 * found. Because most parsers fill a field only while it is still empty, that order decides which
 * source wins.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JALVOTRO.AstroPM.Services;

namespace JALVOTRO.AstroPM.Views
{
    public partial class ImageAnalysisPanel : UserControl
    {
        // ── Header Metadata ──

        private void PopulateHeaderMetadata(ImageData data)
        {
            // An empty header dictionary hides the panel and returns before any field below is
            // touched. The focal length, focal ratio, binning and pixel size fields therefore keep
            // their previous values.
            var h = data.Headers;
            if (h.Count == 0)
            {
                HeaderInfoPanel.Visibility = Visibility.Collapsed;
                return;
            }
            HeaderInfoPanel.Visibility = Visibility.Visible;

            // Filter
            if (h.TryGetValue("FILTER", out var filter) && !string.IsNullOrWhiteSpace(filter))
            {
                MetaFilter.Text = filter;
                // The chip is shown only when the looked-up colour differs from gray. Its text is
                // the first space-separated word of the filter, so "Ha 7nm" gives "Ha".
                var filterColor = FilterDetailViewModel.GetFilterColor(filter);
                if (filterColor != Colors.Gray)
                {
                    MetaFilterChip.Background = new SolidColorBrush(filterColor);
                    MetaFilterChipText.Text = filter.Split(' ')[0];
                    MetaFilterChip.Visibility = Visibility.Visible;
                }
                else
                    MetaFilterChip.Visibility = Visibility.Collapsed;
            }
            else { MetaFilter.Text = "—"; MetaFilterChip.Visibility = Visibility.Collapsed; }

            // RA
            if (h.TryGetValue("OBJCTRA", out var ra) && !string.IsNullOrWhiteSpace(ra))
                MetaRA.Text = ra.Trim();
            else if (h.TryGetValue("RA", out ra) && double.TryParse(ra, NumberStyles.Any, CultureInfo.InvariantCulture, out var raVal))
            {
                // The textual OBJCTRA is shown verbatim when present; this numeric RA in degrees
                // is only a fallback. Dividing by 15 gives hours, and the fractions are split into
                // minutes and seconds. For example, 83.6331 gives 5.57554 h, which is 5 h, then
                // 34.5324 m (34 m), then 31.9 s, shown as "05h 34m 31.9s".
                double raH = raVal / 15.0;
                int rh = (int)raH; int rm = (int)((raH - rh) * 60); double rs = ((raH - rh) * 60 - rm) * 60;
                MetaRA.Text = $"{rh:D2}h {rm:D2}m {rs:F1}s";
            }
            else MetaRA.Text = "—";

            // Dec
            if (h.TryGetValue("OBJCTDEC", out var dec) && !string.IsNullOrWhiteSpace(dec))
                MetaDec.Text = dec.Trim();
            else if (h.TryGetValue("DEC", out dec) && double.TryParse(dec, NumberStyles.Any, CultureInfo.InvariantCulture, out var decVal))
            {
                // This branch is reached only when OBJCTDEC is absent or blank and DEC parses as a
                // number.
                string sign = decVal < 0 ? "-" : "+";
                int dd = (int)Math.Abs(decVal);
                // The sign comes from the value, and degrees, minutes and seconds from its absolute
                // value. For example, 41.2692 gives +41° 16' 9.1" and -0.823111 gives -0° 49' 23.2".
                double decAbs = (Math.Abs(decVal) - dd) * 60;
                int dm = (int)decAbs; double ds = (decAbs - dm) * 60;
                MetaDec.Text = $"{sign}{dd}° {dm:D2}' {ds:F1}\"";
            }
            else MetaDec.Text = "—";

            // Date
            if (h.TryGetValue("DATE-OBS", out var dateObs) && !string.IsNullOrWhiteSpace(dateObs))
            {
                // DATE-OBS is reformatted when it parses with the invariant culture. Under
                // DateTimeStyles.None, a value that carries a zone designator is converted to
                // local time first. An unparseable value is shown trimmed, as written.
                if (DateTime.TryParse(dateObs, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                    MetaDateTime.Text = dt.ToString("yyyy-MM-dd HH:mm:ss");
                else
                    MetaDateTime.Text = dateObs.Trim();
            }
            else MetaDateTime.Text = "—";

            // Exposure

            string? expRaw = null;
            // The || short-circuits, so EXPTIME is consulted only when there is no EXPOSURE key.
            // An EXPOSURE value that does not parse is shown raw and does not fall back to
            // EXPTIME. For example, "120" shows as "120.0s".
            if (h.TryGetValue("EXPOSURE", out expRaw) || h.TryGetValue("EXPTIME", out expRaw))
            {
                if (double.TryParse(expRaw, NumberStyles.Any, CultureInfo.InvariantCulture, out var expVal))
                    MetaExposure.Text = $"{expVal:F1}s";
                else MetaExposure.Text = expRaw?.Trim() ?? "—";
            }
            else MetaExposure.Text = "—";

            // Gain
            MetaGain.Text = TryGetHeader(h, "GAIN", "EGAIN") ?? "—";

            // Offset
            MetaOffset.Text = TryGetHeader(h, "OFFSET", "PEDESTAL") ?? "—";

            // Binning
            if (h.TryGetValue("XBINNING", out var bx))
            {
                // A missing YBINNING leaves by null, and the X value is then reused: XBINNING "2"
                // alone shows "2x2". Both values are used untrimmed.
                h.TryGetValue("YBINNING", out var by);
                MetaBinning.Text = bx + "x" + (by ?? bx);
            }
            else MetaBinning.Text = "—";

            // Temperature
            if (h.TryGetValue("CCD-TEMP", out var temp) && double.TryParse(temp, NumberStyles.Any, CultureInfo.InvariantCulture, out var tempVal))
                MetaTemperature.Text = $"{tempVal:F1}°C";
            else MetaTemperature.Text = "—";

            // Airmass
            if (h.TryGetValue("AIRMASS", out var airmass) && double.TryParse(airmass, NumberStyles.Any, CultureInfo.InvariantCulture, out var airVal))
            {
                // UpdateResultAirmass is called only when AIRMASS parses as a number.
                MetaAirmass.Text = $"{airVal:F3}";
                UpdateResultAirmass(airVal);
            }
            else MetaAirmass.Text = "—";

            // Focal Length
            _focalLengthMm = 0;
            // _focalLengthMm was reset to 0 just above, so a missing or unparseable FOCALLEN
            // leaves 0 rather than a value from an earlier image.
            if (h.TryGetValue("FOCALLEN", out var fl) && double.TryParse(fl, NumberStyles.Any, CultureInfo.InvariantCulture, out var flVal))
            { MetaFocalLength.Text = $"{flVal:F0} mm"; _focalLengthMm = flVal; }
            else MetaFocalLength.Text = "—";

            // Focal Ratio
            if (h.TryGetValue("FOCRATIO", out var fr) && double.TryParse(fr, NumberStyles.Any, CultureInfo.InvariantCulture, out var frVal))
            { MetaFocalRatio.Text = $"f/{frVal:F1}"; _focalRatio = frVal; }
            else { MetaFocalRatio.Text = "—"; _focalRatio = 0; }

            // Pixel Size (XPIXSZ is already the binned pixel width)
            _binning = 1;
            // _binning starts at 1 and changes only for a positive integer, so "0", "-1" or text
            // keep 1. Unlike the binning display above, the value is trimmed here before parsing.
            if (h.TryGetValue("XBINNING", out var binXS) && int.TryParse(binXS.Trim(), out var binVal) && binVal > 0)
                _binning = binVal;
            // _pixelSizeUm is assigned only when XPIXSZ parses and is not reset otherwise. The bin
            // suffix appears only when binning is above 1, for example "3.76 µm (bin 2x2)".
            if (h.TryGetValue("XPIXSZ", out var px) && double.TryParse(px, NumberStyles.Any, CultureInfo.InvariantCulture, out var pxVal))
            { _pixelSizeUm = pxVal; string binInfo = _binning > 1 ? $" (bin {_binning}x{_binning})" : ""; MetaPixelSize.Text = $"{pxVal:F2} µm{binInfo}"; }
            else MetaPixelSize.Text = "—";

            // Focus Position
            MetaFocusPos.Text = TryGetHeader(h, "FOCPOS", "FOCUSPOS", "FOCUS") ?? "—";

            // Rotation
            if (h.TryGetValue("ROTATANG", out var rot) || h.TryGetValue("ROTATOR", out rot) || h.TryGetValue("CROTA2", out rot))
            {
                // The first key present among ROTATANG, ROTATOR and CROTA2 is used, even if its
                // value does not parse. In that case the raw trimmed text is shown.
                if (double.TryParse(rot, NumberStyles.Any, CultureInfo.InvariantCulture, out var rotVal))
                    MetaRotation.Text = $"{rotVal:F1}°";
                else MetaRotation.Text = rot?.Trim() ?? "—";
            }
            else MetaRotation.Text = "—";
        }

        /// <summary>
        /// Returns the trimmed value of the first key, in argument order, whose value is not blank.
        /// Keys that are present but blank are skipped. Returns null when none match, which callers
        /// turn into "—".
        /// </summary>
        private static string? TryGetHeader(Dictionary<string, string> h, params string[] keys)
        {
            foreach (var key in keys)
            {
                if (h.TryGetValue(key, out var val) && !string.IsNullOrWhiteSpace(val))
                    return val.Trim();
            }
            return null;
        }

        // ── ASTAP & CCD Inspector ──

        private void CheckToolAvailability()
        {
            // A null or empty path counts as the tool being absent; whether the file exists is not
            // checked here.
            string? astap = SettingsPanel.GetAstapPath();
            string? ccdInspector = SettingsPanel.GetCcdInspectorPath();

            bool hasAstap = !string.IsNullOrEmpty(astap);
            bool hasCI = !string.IsNullOrEmpty(ccdInspector);

            // The analyse and open buttons for ASTAP share one condition. The "no tools" message
            // appears only when neither path is set.
            BtnAnalyzeAstap.Visibility = hasAstap ? Visibility.Visible : Visibility.Collapsed;
            BtnOpenAstap.Visibility = hasAstap ? Visibility.Visible : Visibility.Collapsed;
            BtnOpenCcdInspector.Visibility = hasCI ? Visibility.Visible : Visibility.Collapsed;
            TxtNoToolsMessage.Visibility = (!hasAstap && !hasCI) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnOpenAstap_Click(object sender, RoutedEventArgs e)
        {
            string? astap = SettingsPanel.GetAstapPath();
            // Needs both a tool path and a loaded image. The image path is quoted so that paths
            // with spaces reach the tool as one argument.
            if (string.IsNullOrEmpty(astap) || string.IsNullOrEmpty(_loadedFilePath)) return;
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = astap,
                    Arguments = $"\"{_loadedFilePath}\"",
                    UseShellExecute = false
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show($"Failed to launch ASTAP: {ex.Message}", "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void BtnOpenCcdInspector_Click(object sender, RoutedEventArgs e)
        {
            string? ci = SettingsPanel.GetCcdInspectorPath();
            // CCD Inspector is launched without the image, with its own folder as the working
            // directory. Path.GetDirectoryName returns null for a root path, hence the ""
            // fallback.
            if (string.IsNullOrEmpty(ci)) return;
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = ci,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(ci) ?? ""
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show($"Failed to launch CCD Inspector: {ex.Message}", "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// As an async void event handler, every exception is caught inside. The finally block
        /// re-enables the button on both success and error.
        /// </summary>
        private async void BtnAnalyzeAstap_Click(object sender, RoutedEventArgs e)
        {
            string? astap = SettingsPanel.GetAstapPath();
            if (string.IsNullOrEmpty(astap) || string.IsNullOrEmpty(_loadedFilePath))
            {
                DarkMessageBox.Show("Open an image first.", "Image Analysis", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
                return;
            }

            TxtAstapStatus.Text = "Running ASTAP analysis...";
            TxtAstapStatus.Foreground = Brushes.Orange;
            BtnAnalyzeAstap.IsEnabled = false;

            // Clear previous results
            _plateScaleArcsecPerPx = 0;
            _pixelSizeUm = 0;
            // The result fields are cleared because most parsers below write a field only while it
            // is empty. Stale text would block new values.
            AstapRA.Text = ""; AstapDec.Text = ""; AstapRotation.Text = "";
            AstapScale.Text = ""; AstapHFD.Text = ""; AstapFWHM.Text = "";
            AstapStars.Text = ""; AstapEFL.Text = ""; AstapPixelSize.Text = "";

            try
            {
                string filePath = _loadedFilePath;
                // The side files share the image's base name, so M42.fits maps to M42.wcs, M42.ini
                // and M42.log in the same folder.
                string wcsFile = Path.ChangeExtension(filePath, ".wcs");
                string iniFile = Path.ChangeExtension(filePath, ".ini");

                // Run ASTAP: full solve + analysis
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = astap,
                    Arguments = $"-f \"{filePath}\" -analyse2",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                // Run on background thread to avoid freezing UI
                var (stdout, stderr) = await Task.Run(() =>
                {
                    // Process.Start can return null, which yields two empty strings. Both streams
                    // are read to the end before the 60-second wait, and the wait's result is not
                    // checked.
                    using var proc = System.Diagnostics.Process.Start(psi);
                    if (proc == null) return ("", "");
                    string so = proc.StandardOutput.ReadToEnd();
                    string se = proc.StandardError.ReadToEnd();
                    proc.WaitForExit(60000);
                    return (so, se);
                });

                // stdout is parsed before stderr, so a value stdout supplies for HFD, stars or
                // FWHM is kept over one in stderr.
                ParseAstapOutput(stdout);
                if (!string.IsNullOrEmpty(stderr)) ParseAstapOutput(stderr);

                // Read WCS file for plate solve results
                if (File.Exists(wcsFile))
                {
                    // The file is read on the thread pool. Parsing runs after the await, on the UI
                    // thread that started the handler, because it writes to controls. The same
                    // text feeds both WCS parsers.
                    var wcsContent = await Task.Run(() => File.ReadAllText(wcsFile));
                    ParseWcsResults(wcsContent);
                    ParseWcsForStarData(wcsContent);
                }

                // Read INI file for star statistics
                if (File.Exists(iniFile))
                {
                    var iniContent = await Task.Run(() => File.ReadAllText(iniFile));
                    // ParseIniResults overwrites unconditionally, so INI values replace any HFD,
                    // stars or FWHM found in the output or the WCS file.
                    ParseIniResults(iniContent);
                }

                // Also try reading the log file
                string logFile = Path.ChangeExtension(filePath, ".log");
                if (File.Exists(logFile))
                {
                    var logContent = await Task.Run(() => File.ReadAllText(logFile));
                    // The log is parsed last and can only fill fields that are still empty.
                    ParseAstapOutput(logContent);
                }

                // Calculate EFL if we have both scale and pixel size
                CalculateEFL();

                // Show results
                AstapResults.Visibility = Visibility.Visible;

                // Show star data section if we have any
                bool hasStarData = !string.IsNullOrEmpty(AstapHFD.Text) || !string.IsNullOrEmpty(AstapFWHM.Text) || !string.IsNullOrEmpty(AstapStars.Text);
                // The star section is shown when any one of HFD, FWHM or star count has text.
                AstapStarDataSection.Visibility = hasStarData ? Visibility.Visible : Visibility.Collapsed;

                // "Plate solved" depends only on the RA text, which comes from CRVAL1. A full
                // result reads "Plate solved | HFD: 2.40 | Stars: 247".
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(AstapRA.Text)) parts.Add("Plate solved");
                if (!string.IsNullOrEmpty(AstapHFD.Text)) parts.Add($"HFD: {AstapHFD.Text}");
                if (!string.IsNullOrEmpty(AstapStars.Text)) parts.Add($"Stars: {AstapStars.Text}");
                TxtAstapStatus.Text = parts.Count > 0 ? string.Join(" | ", parts) : "Analysis complete (no data returned)";
                TxtAstapStatus.Foreground = Brushes.LimeGreen;
                UpdateCalibrateButton();
            }
            catch (Exception ex)
            {
                // Values parsed before the exception stay in their fields; only the status line
                // reports the error.
                TxtAstapStatus.Text = $"Error: {ex.Message}";
                TxtAstapStatus.Foreground = Brushes.Red;
            }
            finally
            {
                BtnAnalyzeAstap.IsEnabled = true;
            }
        }

        /// <summary>
        /// Each line is trimmed, which also drops a trailing '\r' from CRLF text. Keywords are
        /// matched by prefix.
        /// </summary>
        private void ParseWcsResults(string wcsContent)
        {
            foreach (var line in wcsContent.Split('\n'))
            {
                var l = line.Trim();
                if (l.StartsWith("CRVAL1"))
                {
                    // CRVAL1 is in degrees and gets the same hours, minutes and seconds split as
                    // the header RA.
                    if (double.TryParse(ExtractFitsValue(l), NumberStyles.Any, CultureInfo.InvariantCulture, out var ra))
                    {
                        double raH = ra / 15.0;
                        int rh = (int)raH; int rm = (int)((raH - rh) * 60); double rs = ((raH - rh) * 60 - rm) * 60;
                        AstapRA.Text = $"{rh:D2}h {rm:D2}m {rs:F1}s";
                    }
                }
                else if (l.StartsWith("CRVAL2"))
                {
                    if (double.TryParse(ExtractFitsValue(l), NumberStyles.Any, CultureInfo.InvariantCulture, out var dec))
                    {
                        string sign = dec < 0 ? "-" : "+";
                        int dd = (int)Math.Abs(dec);
                        double decAbs = (Math.Abs(dec) - dd) * 60;
                        int dm = (int)decAbs; double ds = (decAbs - dm) * 60;
                        AstapDec.Text = $"{sign}{dd}° {dm:D2}' {ds:F1}\"";
                    }
                }
                else if (l.StartsWith("CROTA2") || l.StartsWith("CROTA1"))
                {
                    // Only the first CROTA2 or CROTA1 card, whichever comes first, is shown; later
                    // ones meet a non-empty field.
                    if (string.IsNullOrEmpty(AstapRotation.Text) &&
                        double.TryParse(ExtractFitsValue(l), NumberStyles.Any, CultureInfo.InvariantCulture, out var rot))
                        AstapRotation.Text = $"{rot:F2}°";
                }
                else if (l.StartsWith("CDELT1") || l.StartsWith("CDELT2"))
                {
                    // Plate scale in degrees/pixel → convert to arcsec/pixel
                    if (_plateScaleArcsecPerPx == 0 &&
                        double.TryParse(ExtractFitsValue(l), NumberStyles.Any, CultureInfo.InvariantCulture, out var cdelt))
                    {
                        // CDELT is in degrees per pixel, and the first of CDELT1 or CDELT2 wins.
                        // Its absolute value times 3600 gives arcsec per pixel. For example,
                        // -0.000305556 gives 1.10"/px.
                        _plateScaleArcsecPerPx = Math.Abs(cdelt) * 3600.0;
                        AstapScale.Text = $"{_plateScaleArcsecPerPx:F2}\"/px";
                    }
                }
                else if (l.StartsWith("XPIXSZ"))
                {
                    // Pixel size from WCS or FITS header
                    if (double.TryParse(ExtractFitsValue(l), NumberStyles.Any, CultureInfo.InvariantCulture, out var pxSz))
                    {
                        // No empty-check guards this, so the last XPIXSZ card in the file sets the
                        // pixel size and its display.
                        _pixelSizeUm = pxSz;
                        AstapPixelSize.Text = $"{pxSz:F2} µm";
                    }
                }
            }
        }

        private void ParseWcsForStarData(string wcsContent)
        {
            // Some ASTAP builds embed HFD/FWHM in the WCS file
            foreach (var line in wcsContent.Split('\n'))
            {
                var l = line.Trim();
                // Each value is taken only while its field is empty. The star count must parse as
                // an integer, and HFD and FWHM are shown to two decimals.
                if (l.StartsWith("HFD") && string.IsNullOrEmpty(AstapHFD.Text))
                {
                    if (double.TryParse(ExtractFitsValue(l), NumberStyles.Any, CultureInfo.InvariantCulture, out var val))
                        AstapHFD.Text = $"{val:F2}";
                }
                else if (l.StartsWith("FWHM") && string.IsNullOrEmpty(AstapFWHM.Text))
                {
                    if (double.TryParse(ExtractFitsValue(l), NumberStyles.Any, CultureInfo.InvariantCulture, out var val))
                        AstapFWHM.Text = $"{val:F2}";
                }
                else if ((l.StartsWith("STARS") || l.StartsWith("NRSTARS")) && string.IsNullOrEmpty(AstapStars.Text))
                {
                    if (int.TryParse(ExtractFitsValue(l), out var val))
                        AstapStars.Text = $"{val}";
                }
            }
        }

        /// <summary>
        /// Scans free-form lines by splitting them into tokens on spaces, '=' and ','. A value is
        /// the token after a keyword, or for stars also the token before it. Each field is filled
        /// once per run.
        /// </summary>
        private void ParseAstapOutput(string output)
        {
            foreach (var line in output.Split('\n'))
            {
                var l = line.Trim();
                // "median HFD = 2.40" or "HFD = 2.40"
                if (l.Contains("HFD", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(AstapHFD.Text))
                {
                    // "median HFD = 2.40" splits to [median, HFD, 2.40]. At "median" the next
                    // token is not a number, so the loop goes on. At "HFD" it reads 2.40.
                    var parts = l.Split(new[] { ' ', '=', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < parts.Length; i++)
                    {
                        if (parts[i].Equals("HFD", StringComparison.OrdinalIgnoreCase) ||
                            parts[i].Equals("median", StringComparison.OrdinalIgnoreCase))
                        {
                            // Next part is the value
                            if (i + 1 < parts.Length && double.TryParse(parts[i + 1], NumberStyles.Any, CultureInfo.InvariantCulture, out var val))
                            { AstapHFD.Text = $"{val:F2}"; break; }
                        }
                    }
                }
                // "stars = 247"
                if (l.Contains("stars", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(AstapStars.Text))
                {
                    // "stars = 247" gives 247 from the next token. "247 stars detected" fails on
                    // "detected" and takes 247 from the token before.
                    var parts = l.Split(new[] { ' ', '=', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < parts.Length; i++)
                    {
                        if (parts[i].Equals("stars", StringComparison.OrdinalIgnoreCase))
                        {
                            if (i + 1 < parts.Length && int.TryParse(parts[i + 1], out var val))
                            { AstapStars.Text = $"{val}"; break; }
                            // Or previous part is the value
                            else if (i > 0 && int.TryParse(parts[i - 1], out var val2))
                            { AstapStars.Text = $"{val2}"; break; }
                        }
                    }
                }
                // "FWHM = 3.52"
                if (l.Contains("FWHM", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(AstapFWHM.Text))
                {
                    // "FWHM = 3.52" splits to [FWHM, 3.52] and shows "3.52".
                    var parts = l.Split(new[] { ' ', '=', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < parts.Length; i++)
                    {
                        if (parts[i].Equals("FWHM", StringComparison.OrdinalIgnoreCase) && i + 1 < parts.Length)
                        {
                            if (double.TryParse(parts[i + 1], NumberStyles.Any, CultureInfo.InvariantCulture, out var val))
                            { AstapFWHM.Text = $"{val:F2}"; break; }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Matches key=value lines case-insensitively and copies the raw text after '=' without
        /// number formatting. "HFD=2.4" shows "2.4", and a later duplicate key overwrites an
        /// earlier one.
        /// </summary>
        private void ParseIniResults(string iniContent)
        {
            foreach (var line in iniContent.Split('\n'))
            {
                var l = line.Trim();
                if (l.StartsWith("HFD=", StringComparison.OrdinalIgnoreCase))
                    AstapHFD.Text = l.Substring(4).Trim();
                else if (l.StartsWith("STARS=", StringComparison.OrdinalIgnoreCase))
                    AstapStars.Text = l.Substring(6).Trim();
                else if (l.StartsWith("FWHM=", StringComparison.OrdinalIgnoreCase))
                    AstapFWHM.Text = l.Substring(5).Trim();
            }
        }

        private void CalculateEFL()
        {
            // EFL(mm) = 206.265 × pixel_size(µm) / plate_scale(arcsec/px)
            if (_plateScaleArcsecPerPx > 0 && _pixelSizeUm > 0)
            {
                // The constant 206.265 is 206265 arcsec per radian divided by 1000 µm per mm. For
                // example, 3.76 µm at 1.10"/px gives 206.265 × 3.76 / 1.10 = 705.1 mm.
                double eflMm = 206.265 * _pixelSizeUm / _plateScaleArcsecPerPx;
                AstapEFL.Text = $"{eflMm:F1} mm";
            }
            else if (_plateScaleArcsecPerPx > 0)
            {
                // Try to read pixel size from FITS header if not already set
                ReadPixelSizeFromFits();
                if (_pixelSizeUm > 0)
                {
                    double eflMm = 206.265 * _pixelSizeUm / _plateScaleArcsecPerPx;
                    AstapEFL.Text = $"{eflMm:F1} mm";
                    AstapPixelSize.Text = $"{_pixelSizeUm:F2} µm";
                }
            }
        }

        private void ReadPixelSizeFromFits()
        {
            if (string.IsNullOrEmpty(_loadedFilePath)) return;
            try
            {
                using var fs = new FileStream(_loadedFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                // FITS headers are 80-byte cards in 2880-byte blocks. 80 × 720 bytes is 20 blocks,
                // and files shorter than that are read whole.
                byte[] hdr = new byte[Math.Min(80 * 720L, fs.Length)];
                fs.Read(hdr, 0, hdr.Length);
                string text = System.Text.Encoding.ASCII.GetString(hdr);

                // Walks whole 80-character cards and stops at the first XPIXSZ that parses, or at
                // the END card.
                for (int i = 0; i + 80 <= text.Length; i += 80)
                {
                    string card = text.Substring(i, 80);
                    if (card.StartsWith("XPIXSZ") &&
                        double.TryParse(ExtractFitsValue(card), System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out var val))
                    {
                        _pixelSizeUm = val;
                        return;
                    }
                    if (card.StartsWith("END ")) break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the text between the first '=' and the first '/' after it, trimmed of spaces and
        /// then of quotes. "XPIXSZ = 3.76 / um" gives "3.76". A line without '=' gives "", which
        /// then fails to parse.
        /// </summary>
        private static string ExtractFitsValue(string fitsLine)
        {
            // FITS lines: KEYWORD = value / comment
            int eqIdx = fitsLine.IndexOf('=');
            if (eqIdx < 0) return "";
            string rest = fitsLine.Substring(eqIdx + 1);
            int slashIdx = rest.IndexOf('/');
            if (slashIdx >= 0) rest = rest.Substring(0, slashIdx);
            return rest.Trim().Trim('\'');
        }

        // ── Zoom & Pan ──

        private void ImageArea_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // Clear overlays on zoom, except stars, collimation, exposure and PSF
            if (_activeOverlay != null && _activeOverlay != "stars" && _activeOverlay != "collimation" && _activeOverlay != "exposure" && _activeOverlay != "psf")
                ClearOverlay();

            double currentScale = ImageZoomTransform.ScaleX;
            // Each wheel notch scales by 1.15 up or down, clamped to the range 1 to 20.
            double zoomFactor = e.Delta > 0 ? 1.15 : 1.0 / 1.15;
            double newScale = Math.Clamp(currentScale * zoomFactor, 1.0, 20.0);

            // The 0.01 tolerance catches values such as 1.15 × (1/1.15) that land just off 1. Any
            // return to 1 also resets the pan, so the image fits again.
            if (Math.Abs(newScale - 1.0) < 0.01)
            {
                // Reset to fit
                ImageZoomTransform.ScaleX = 1;
                ImageZoomTransform.ScaleY = 1;
                ImagePanTransform.X = 0;
                ImagePanTransform.Y = 0;
                ZoomLevelText.Visibility = Visibility.Collapsed;
                return;
            }

            // Zoom centered on mouse position
            var mousePos = e.GetPosition(ImageContainer);
            double oldScale = ImageZoomTransform.ScaleX;
            ImageZoomTransform.ScaleX = newScale;
            ImageZoomTransform.ScaleY = newScale;

            // Adjust pan to keep mouse position stable
            double scaleRatio = newScale / oldScale;
            // Rescales the offset between cursor and pan by the scale ratio, so the content under
            // the cursor stays put. With the mouse at 100, pan 0 and scale 1 going to 1.15, the
            // pan becomes 100 − 1.15 × 100 = −15.
            ImagePanTransform.X = mousePos.X - scaleRatio * (mousePos.X - ImagePanTransform.X);
            ImagePanTransform.Y = mousePos.Y - scaleRatio * (mousePos.Y - ImagePanTransform.Y);

            ZoomLevelText.Text = $"{newScale:F1}x";
            ZoomLevelText.Visibility = Visibility.Visible;

            e.Handled = true;
        }

        /// <summary>
        /// Three drag modes are tried in order. Dust circle drawing works only at fit-to-view zoom,
        /// PSF rectangle drawing at any zoom, and panning only when zoomed in.
        /// </summary>
        private void ImageArea_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Dust tagging draw mode — drag to define exclusion area
            if (_activeOverlay == "dust" && ImageZoomTransform.ScaleX <= 1.0)
            {
                // Check if clicking on a button — let it pass through
                var src = e.OriginalSource as DependencyObject;
                // Walks up the visual tree from the clicked element to OverlayCanvas. A Button on
                // the way means the click belongs to that button, so the method returns without
                // handling it.
                while (src != null && src != OverlayCanvas)
                {
                    if (src is System.Windows.Controls.Button)
                        return;
                    src = System.Windows.Media.VisualTreeHelper.GetParent(src);
                }

                var dustPos = e.GetPosition(OverlayCanvas);
                // Only start drawing if inside the image area
                var imgRect = GetImageRect();
                // The bounds are inclusive. A click in the margins outside the image starts no
                // drawing, and at fit-to-view it then reaches the early return below.
                if (dustPos.X >= imgRect.X && dustPos.X <= imgRect.X + imgRect.Width &&
                    dustPos.Y >= imgRect.Y && dustPos.Y <= imgRect.Y + imgRect.Height)
                {
                    _isDustDrawing = true;
                    _dustDrawCenter = dustPos;
                    // The preview starts at zero size at the press point, which is also stored as
                    // the centre. It ignores hit testing so it never takes the mouse events meant
                    // for the canvas.
                    _dustDrawPreview = new System.Windows.Shapes.Ellipse
                    {
                        Stroke = new SolidColorBrush(Color.FromArgb(200, 0, 200, 220)),
                        StrokeThickness = 2,
                        StrokeDashArray = new DoubleCollection { 4, 3 },
                        Fill = new SolidColorBrush(Color.FromArgb(30, 0, 200, 220)),
                        Width = 0, Height = 0,
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(_dustDrawPreview, dustPos.X);
                    Canvas.SetTop(_dustDrawPreview, dustPos.Y);
                    OverlayCanvas.Children.Add(_dustDrawPreview);
                    ((System.Windows.FrameworkElement)sender).CaptureMouse();
                    e.Handled = true;
                    return;
                }
            }

            // PSF region draw mode — drag to define region
            if (_activeOverlay == "psf")
            {
                var psfPos = e.GetPosition(OverlayCanvas);
                var imgRect = GetImageRect();
                if (psfPos.X >= imgRect.X && psfPos.X <= imgRect.X + imgRect.Width &&
                    psfPos.Y >= imgRect.Y && psfPos.Y <= imgRect.Y + imgRect.Height)
                {
                    _isPSFDrawing = true;
                    // The press point becomes the rectangle's fixed corner. Unlike dust mode, PSF
                    // drawing has no zoom condition and no button check.
                    _psfDrawStart = psfPos;
                    _psfDrawPreview = new System.Windows.Shapes.Rectangle
                    {
                        Stroke = new SolidColorBrush(Color.FromArgb(200, 0, 200, 220)),
                        StrokeThickness = 2,
                        StrokeDashArray = new DoubleCollection { 4, 3 },
                        Fill = new SolidColorBrush(Color.FromArgb(30, 0, 200, 220)),
                        Width = 0, Height = 0,
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(_psfDrawPreview, psfPos.X);
                    Canvas.SetTop(_psfDrawPreview, psfPos.Y);
                    OverlayCanvas.Children.Add(_psfDrawPreview);
                    ((System.Windows.FrameworkElement)sender).CaptureMouse();
                    e.Handled = true;
                    return;
                }
            }

            // With no drawing started, a drag pans only when zoomed in.
            if (ImageZoomTransform.ScaleX <= 1.0) return; // Don't pan when fit-to-view

            _isPanning = true;
            // Records the press point in the sender's coordinates together with the current pan,
            // as the origin that the drag is measured from.
            _panStart = e.GetPosition(sender as System.Windows.FrameworkElement);
            _panOriginX = ImagePanTransform.X;
            _panOriginY = ImagePanTransform.Y;
            ((System.Windows.FrameworkElement)sender).CaptureMouse();
            e.Handled = true;
        }
    }
}
