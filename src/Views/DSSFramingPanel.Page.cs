/*
 * Links the Sky View's WPF controls to the web page hosted in WebView2. Saved settings are read
 * from AppSettings into the controls and then sent to the page as dssApi script calls; these are
 * built as strings, with numbers in invariant form and text escaped. The page's JSON messages come
 * back through WebView_MessageReceived and update the coordinate boxes, the time, the rotation and
 * the target HUD. Several handlers share the _loading flag: while it is set, changes that code
 * makes to controls are neither saved nor sent. LoadTarget waits for the web view before sending,
 * ExportFramingDataAsync reads the framing back from the page, and Stellarium is reached over its
 * local HTTP API.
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
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using Microsoft.Web.WebView2.Core;

namespace JALVOTRO.AstroPM.Views;

/// <summary>
/// The Sky View's side of the page contract: script calls into <c>dssApi</c>, the messages the
/// page posts back, the field of view, the saved option states, the hand-over of a target from
/// and to the project editor, and the Stellarium remote-control calls.
/// </summary>
public partial class DSSFramingPanel
{
    /// <summary>
    /// Script numbers must use '.' as the decimal mark whatever the user's culture, so every number
    /// sent to the page is formatted with this culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Name of the selected target, shown beside the web look-up buttons.</summary>
    internal TextBlock TargetHudText = new() { MinWidth = 120, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 6, 2) };

    // ── Script bridge ──

    /// <summary>Runs a script in the page; does nothing before the web view exists, and a failing script is only logged.</summary>
    private async Task ExecuteJs(string script)
    {
        // Calls made before the web view is initialised are dropped, not queued, so anything
        // needed at start-up has to be sent again once the page is ready.
        if (SkyWebView.CoreWebView2 == null) return;
        // A failing script is logged and not rethrown, so callers continue with their next step
        // even when the page rejected an earlier call.
        try { await SkyWebView.CoreWebView2.ExecuteScriptAsync(script); }
        catch (Exception ex) { AppLog.Log("SkyView", $"ExecuteJs: {ex.Message}"); }
    }

    /// <summary>Escapes text for a single- or double-quoted JavaScript string literal.</summary>
    private static string JsEscape(string text) => (text ?? "")
        .Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n");

    /// <summary>
    /// The "R" format gives the shortest text that parses back to the same double, so the page
    /// receives the exact value, for example 2.6929 and not a rounded 2.69.
    /// </summary>
    private static string JsNum(double v) => v.ToString("R", Inv);

    /// <summary>The code-built checkboxes by the control names the option tables use.</summary>
    private CheckBox? NamedCheckBox(string name) => name switch
    {
        "ProjPlanning" => ProjPlanning, "ProjActive" => ProjActive, "ProjDraft" => ProjDraft,
        "ProjFavorites" => ProjFavorites, "ProjUnfinished" => ProjUnfinished, "ProjCompleted" => ProjCompleted,
        "OptEquatorialGrid" => OptEquatorialGrid, "OptAltAzGrid" => OptAltAzGrid, "OptEclipticLine" => OptEclipticLine,
        "OptGalacticPlane" => OptGalacticPlane, "OptHorizon" => OptHorizon, "OptCustomHorizon" => OptCustomHorizon,
        "OptMeridian" => OptMeridian, "OptZenith" => OptZenith, "OptHeatmap" => OptHeatmap,
        "OptSunMarker" => OptSunMarker, "OptDaylightSky" => OptDaylightSky, "OptMoonMarker" => OptMoonMarker,
        "OptPlanets" => OptPlanets,
        _ => null,
    };

    // ── Target HUD and loading overlay ──

    /// <summary>Shows the selected target's name and two detail lines on the page and beside the look-up buttons.</summary>
    private async Task ShowSelectedTargetHud(string name, string line1, string line2)
    {
        // A blank name counts as no selection; the HUD is still sent so that the page clears its
        // own copy.
        _targetSelected = !string.IsNullOrEmpty(name);
        TargetHudText.Text = name;
        // Empty detail lines are dropped from the tooltip, so a single line gives no trailing
        // newline.
        TargetHudText.ToolTip = string.Join("\n", new[] { line1, line2 }.Where(l => l.Length > 0));
        // Each argument is escaped and quoted separately; a name containing an apostrophe would
        // otherwise end the JavaScript string early.
        await ExecuteJs($"dssApi.setTargetHud('{JsEscape(name)}', '{JsEscape(line1)}', '{JsEscape(line2)}')");
    }

    /// <summary>
    /// Covers the sky with the loading overlay. The web view is hidden meanwhile: WPF content
    /// cannot paint over it.
    /// </summary>
    public void ShowLoadingOverlay(string text)
    {
        WpfPreloaderStatus.Text = text;
        WpfPreloaderOverlay.Visibility = Visibility.Visible;
        // Hidden rather than collapsed, so the web view keeps its layout size while the overlay is
        // shown.
        SkyWebView.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// This is the counterpart of ShowLoadingOverlay and must run to make the sky visible again;
    /// the "ready" message and the end of LoadTarget both call it.
    /// </summary>
    private void HideLoadingOverlay()
    {
        WpfPreloaderOverlay.Visibility = Visibility.Collapsed;
        SkyWebView.Visibility = Visibility.Visible;
    }

    // ── Field of view ──

    /// <summary>Field of view (degrees), image scale (″/px) and effective focal length of a telescope and camera; null when either is missing.</summary>
    private static (double W, double H, double Scale, double FocalLength)? ComputeFov(Telescope? scope, Camera? cam)
    {
        // The frame needs both pieces of equipment; with either one missing the Sky View shows a
        // prompt instead of a frame.
        if (scope == null || cam == null) return null;
        // A positive reducer factor selects the reduced focal length, so a reducer changes both
        // the frame and the image scale.
        double fl = scope.ReducerFactor > 0 ? scope.ReducedFocalLengthMm : scope.FocalLengthMm;
        // Returns null for a zero or negative focal length, which avoids a division by zero, and
        // also for a missing pixel size, which the scale needs.
        if (fl <= 0 || cam.PixelSizeUm <= 0) return null;
        // Sensor size divided by focal length is the angle in radians, using the small-angle form;
        // multiplying by 180/π gives degrees. Example: 23.5 mm on 500 mm gives 0.047 rad, which is
        // about 2.693°.
        double w = cam.SensorWidthMm / fl * (180.0 / Math.PI);
        double h = cam.SensorHeightMm / fl * (180.0 / Math.PI);
        return (w, h, ExposureCalculator.ImageScaleArcsecPerPx(cam.PixelSizeUm, fl), fl);
    }

    /// <summary>Sends the main setup's frame to the page and describes it in the FOV lines.</summary>
    private async Task UpdateFov()
    {
        // Reads the current selections, so the telescope and camera selectors must be set before
        // this runs.
        var fov = ComputeFov(_selectedTelescope, _selectedCamera);
        // Without a complete setup only the text lines change; the frame already on the page stays
        // as it was.
        if (fov is not { } f)
        {
            FovInfoLine1.Text = "Select a telescope and camera";
            FovInfoLine2.Text = FovInfoLine3.Text = "";
            return;
        }
        // The degrees are shown in arcminutes. Example: 2.693° times 60 gives "FOV 161.6′".
        FovInfoLine1.Text = $"FOV {f.W * 60:F1}′ × {f.H * 60:F1}′";
        FovInfoLine2.Text = $"{f.Scale:F2}″/px  ·  {f.FocalLength:F0} mm";
        // This line runs only after ComputeFov returned a value, which it does only for a non-null
        // camera, so the null-forgiving operator holds here.
        FovInfoLine3.Text = $"{_selectedCamera!.SensorWidthPx}×{_selectedCamera.SensorHeightPx} px";
        // The frame, its colour and the current rotation are sent in one script. Rotation is
        // rounded to two decimals so the page and the slider agree.
        await ExecuteJs($"dssApi.setFov({JsNum(f.W)}, {JsNum(f.H)}, {JsNum(f.Scale)}); dssApi.setFovColor('{_fovColor}'); " +
                        $"dssApi.setRotation({JsNum(Math.Round(RotationSlider.Value, 2))})");
    }

    /// <summary>Sends the second setup's frame, or clears it when the second setup is off or incomplete.</summary>
    private async Task UpdateSecondaryFov()
    {
        // An unchecked second setup is treated the same as an incomplete one.
        var fov = SecondSetupCheck.IsChecked == true ? ComputeFov(_selectedTelescope2, _selectedCamera2) : null;
        if (fov is not { } f)
        {
            Fov2InfoLabel.Text = "";
            // The page clears the second frame, so switching the option off removes its outline.
            await ExecuteJs("dssApi.clearSecondaryFov()");
            return;
        }
        Fov2InfoLabel.Text = $"2nd: {f.W * 60:F1}′ × {f.H * 60:F1}′, {f.Scale:F2}″/px";
        await ExecuteJs($"dssApi.setSecondaryFov({JsNum(f.W)}, {JsNum(f.H)}, {JsNum(f.Scale)}); dssApi.setSecondaryFovColor('{_fov2Color}')");
    }

    // ── Site and horizon ──

    private TimeZoneInfo SiteTimeZone()
    {
        // FindSystemTimeZoneById throws for an id unknown on this machine; the catch falls back to
        // the local zone, so a bad stored id never stops the view.
        try
        {
            // A site without a time-zone id also uses the local zone.
            return !string.IsNullOrEmpty(_selectedSite?.TimeZoneId)
                ? TimeZoneInfo.FindSystemTimeZoneById(_selectedSite!.TimeZoneId) : TimeZoneInfo.Local;
        }
        catch { return TimeZoneInfo.Local; }
    }

    /// <summary>Sends the site (position, time zone, minimum altitude), its custom horizon and its horizon panorama with the saved adjustments.</summary>
    private async Task ApplyObservatorySettings()
    {
        var site = _selectedSite;
        // With no site selected nothing is sent, and the page keeps its previous observer.
        if (site == null) return;
        // The offset is the one in force now, not at the simulated time. A site that changes
        // offset for summer time gets the current offset in minutes, for example 60 or 120.
        int tzMinutes = (int)SiteTimeZone().GetUtcOffset(DateTime.UtcNow).TotalMinutes;
        await ExecuteJs($"dssApi.setObserver({JsNum(site.LatitudeDeg)}, {JsNum(site.LongitudeDeg)}, {JsNum(site.ElevationM)}, {tzMinutes}, '{JsEscape(site.Name)}'); " +
                        $"dssApi.setMinAltitude({JsNum(_minAltitude)})");
        // The custom horizon is sent for every site change, not only when its option is toggled.
        await PushCustomHorizonToJs();

        // The horizon image path is kept per site through HorizonKey; the rotation, shift and
        // brightness read below use the same keys.
        string? imagePath;
        using (var db = new LogbookDbContext())
            imagePath = db.AppSettings.FirstOrDefault(s => s.Key == HorizonKey("DSS_HorizonImagePath"))?.Value;
        // A stored path whose file no longer exists is treated like no image, so the page keeps
        // its default horizon.
        _lastHorizonWasDefault = string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath);
        // The adjustment sliders are shown only when a real panorama is loaded.
        HorizonAdjustPanel.Visibility = _lastHorizonWasDefault ? Visibility.Collapsed : Visibility.Visible;
        if (_lastHorizonWasDefault || SkyWebView.CoreWebView2 == null) return;

        // Only .jpg and .jpeg are labelled JPEG; every other extension is sent as PNG.
        string mime = Path.GetExtension(imagePath!).ToLowerInvariant() is ".jpg" or ".jpeg" ? "image/jpeg" : "image/png";
        var dataUrl = $"data:{mime};base64,{Convert.ToBase64String(File.ReadAllBytes(imagePath!))}";
        // The image travels as a base64 data URL inside a web message, which keeps a large file
        // out of a script string.
        SkyWebView.CoreWebView2.PostWebMessageAsString(JsonSerializer.Serialize(new { type = "loadHorizonImage", dataUrl }));
        // _loading is raised while the sliders are set, so HorizonSlider_Changed neither saves the
        // values back nor sends each one on its own.
        _loading = true;
        using (var db = new LogbookDbContext())
        {
            // A missing or unparsable value gives 0 for rotation, shift and brightness.
            double Saved(string key) => double.TryParse(db.AppSettings.FirstOrDefault(s => s.Key == HorizonKey(key))?.Value,
                NumberStyles.Float, Inv, out var v) ? v : 0;
            HorizonRotSlider.Value = Saved("DSS_HorizonRotation");
            HorizonShiftSlider.Value = Saved("DSS_HorizonShift");
            HorizonBrightSlider.Value = Saved("DSS_HorizonBrightness");
        }
        _loading = false;
        // After the three sliders are set, one call sends all of them together.
        await SendHorizonAdjust();
    }

    /// <summary>
    /// The labels are refreshed from the sliders and the three values go out in one script call.
    /// </summary>
    private Task SendHorizonAdjust()
    {
        HorizonRotLabel.Text = $"Rotation {HorizonRotSlider.Value:F0}°";
        HorizonShiftLabel.Text = $"Shift {HorizonShiftSlider.Value:F1}°";
        HorizonBrightLabel.Text = $"Brightness {HorizonBrightSlider.Value:F2}";
        return ExecuteJs($"dssApi.setHorizonAdjust({JsNum(HorizonRotSlider.Value)}, {JsNum(HorizonShiftSlider.Value)}, {JsNum(HorizonBrightSlider.Value)})");
    }

    /// <summary>
    /// This handler is shared by the three horizon sliders. Each change is saved under the current
    /// site's key and then sent to the page.
    /// </summary>
    private async void HorizonSlider_Changed(string key, double value)
    {
        // Changes made while settings are loading are not saved again.
        if (_loading) return;
        SaveSetting(HorizonKey(key), value.ToString("R", Inv));
        await SendHorizonAdjust();
    }

    private void HorizonRot_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => HorizonSlider_Changed("DSS_HorizonRotation", e.NewValue);
    private void HorizonShift_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => HorizonSlider_Changed("DSS_HorizonShift", e.NewValue);
    private void HorizonBright_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => HorizonSlider_Changed("DSS_HorizonBrightness", e.NewValue);

    /// <summary>
    /// The value is rounded to whole degrees, so for example 29.6 becomes 30 before it is shown,
    /// saved or sent.
    /// </summary>
    private async void AltitudeSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        _minAltitude = Math.Round(AltitudeSlider.Value);
        AltitudeLabel.Text = $"Minimum altitude {_minAltitude:F0}°";
        // The label follows even while settings are loading, but saving, sending and redrawing
        // wait for a user change.
        if (_loading) return;
        SaveSetting("DSS_MinAltitude", _minAltitude.ToString(Inv));
        await ExecuteJs($"dssApi.setMinAltitude({JsNum(_minAltitude)})");
        // The timeline is redrawn because its curve depends on the minimum altitude.
        DrawTimeline();
    }

    // ── Saved options ──

    /// <summary>Restores the option, project-overlay and catalogue checkboxes and the display sliders from the settings.</summary>
    private void LoadOptionStates()
    {
        // While this is raised, the checkbox and slider handlers fired by these assignments do not
        // save the values they are given.
        _loading = true;
        try
        {
            using var db = new LogbookDbContext();
            var saved = db.AppSettings.Where(s => s.Key.StartsWith("DSS_")).ToDictionary(s => s.Key, s => s.Value);
            // bool.TryParse accepts "True" and "true", which covers the values written with
            // bool.ToString.
            bool Flag(string key, bool fallback) => saved.TryGetValue(key, out var v) && bool.TryParse(v, out var b) ? b : fallback;
            double Num(string key, double fallback) => saved.TryGetValue(key, out var v) && double.TryParse(v, NumberStyles.Float, Inv, out var d) ? d : fallback;

            // By default only the horizon and Moon marker options are on; a saved value always
            // takes precedence.
            foreach (var (control, key) in OptionCheckboxes)
                if (NamedCheckBox(control) is { } cb) cb.IsChecked = Flag(key, control is "OptHorizon" or "OptMoonMarker");
            foreach (var (control, key, _) in ProjectOverlayCheckboxes)
                if (NamedCheckBox(control) is { } cb) cb.IsChecked = Flag(key, false);
            // Catalogue ticks are stored through PerViewKey. Popular and Messier start on, the
            // others off.
            foreach (var (catId, cb) in _catalogCheckBoxes)
                cb.IsChecked = Flag(PerViewKey(catId), catId is "catPopular" or "catMessier");
            OptCatShowNames.IsChecked = Flag("DSS_Opt_CatShowNames", true);
            OptCatAngularSize.IsChecked = Flag("DSS_Opt_CatAngularSize", false);
            SliderAngularSizeMaxFov.Value = Num("DSS_Opt_AngularSizeMaxFov", 10);
            TxtAngularSizeMaxFov.Text = $"FOV ≤ {(int)SliderAngularSizeMaxFov.Value}°";
            // Setting the slider fires AltitudeSlider_Changed, which updates _minAltitude again.
            // Because _loading is set, that handler stops before saving or sending.
            AltitudeSlider.Value = _minAltitude = Num("DSS_MinAltitude", 30);
            AltitudeLabel.Text = $"Minimum altitude {_minAltitude:F0}°";
            _showMoonAltitude = Flag("DSS_ShowMoonAltitude", false);
            BrightnessSlider.Value = Num("DSS_Brightness", 1.0);
            ContrastSlider.Value = Num("DSS_Contrast", 1.0);
            SaturationSlider.Value = Num("DSS_Saturation", 1.0);
        }
        finally { _loading = false; }
    }

    /// <summary>Restores the mosaic grid and overlap.</summary>
    private void LoadMosaicSettings()
    {
        using var db = new LogbookDbContext();
        // Whatever LoadSavedId returns is clamped into 1–10 panels on each axis.
        _mosaicH = Math.Clamp(LoadSavedId(db, "DSS_MosaicH"), 1, 10);
        _mosaicV = Math.Clamp(LoadSavedId(db, "DSS_MosaicV"), 1, 10);
        var overlap = db.AppSettings.FirstOrDefault(s => s.Key == "DSS_MosaicOverlap")?.Value;
        // A missing or unparsable overlap gives 20%; a stored value is clamped into 0–50.
        _mosaicOverlap = int.TryParse(overlap, out var o) ? Math.Clamp(o, 0, 50) : 20;
        ShowMosaicValues();
    }

    private void ShowMosaicValues()
    {
        MosaicHInput.Text = _mosaicH.ToString(Inv);
        MosaicVInput.Text = _mosaicV.ToString(Inv);
        MosaicOverlapInput.Text = $"{_mosaicOverlap}%";
    }

    /// <summary>Sends every saved overlay state: sky options, catalogues (with the shipped objects of embedded ones), catalogue labels and sizes, survey and tile adjustments, project overlays.</summary>
    private async Task ApplySavedOverlayStates()
    {
        // All the states are collected into one script, so the page receives them in a single
        // call.
        var sb = new StringBuilder();
        foreach (var (control, _) in OptionCheckboxes)
            sb.AppendLine($"dssApi.setOverlay('{control}', {(NamedCheckBox(control)?.IsChecked == true ? "true" : "false")});");
        // Only catalogues that have a checkbox in this view are listed, in registry order.
        foreach (var c in SkyViewCatalogs.All.Where(c => _catalogCheckBoxes.ContainsKey(c.Id)))
        {
            // A catalogue is shown only when it is enabled globally in Settings and also ticked in
            // this view.
            bool on = CatalogSettings.GetEnabled(c) && _catalogCheckBoxes[c.Id].IsChecked == true;
            sb.AppendLine($"dssApi.setOverlay('{c.Id}', {(on ? "true" : "false")});");
        }
        sb.AppendLine($"dssApi.setCatalogLabels({(OptCatShowNames.IsChecked == true ? "true" : "false")});");
        sb.AppendLine($"dssApi.setAngularSizeCircles({(OptCatAngularSize.IsChecked == true ? "true" : "false")});");
        sb.AppendLine($"dssApi.setAngularSizeMaxFov({(int)SliderAngularSizeMaxFov.Value});");
        int survey = SurveySelector.SelectedIndex;
        // The survey index is range-checked because the selector can have no selection, which
        // gives -1.
        if (survey >= 0 && survey < Surveys.Length) sb.AppendLine($"dssApi.setSurvey('{Surveys[survey].Id}');");
        // FormattableString.Invariant keeps the F2 numbers in '.' form for the script.
        sb.AppendLine(FormattableString.Invariant($"dssApi.setBrightness({BrightnessSlider.Value:F2}); dssApi.setContrast({ContrastSlider.Value:F2}); dssApi.setSaturation({SaturationSlider.Value:F2});"));
        sb.AppendLine($"dssApi.setFovColor('{_fovColor}'); dssApi.setSecondaryFovColor('{_fov2Color}');");
        await ExecuteJs(sb.ToString());

        // This runs after the script above, so the page already knows which catalogue ids are on
        // when their objects are pushed.
        foreach (var (catId, cb) in _catalogCheckBoxes)
            if (cb.IsChecked == true) PushEmbeddedCatalogToJs(catId);
        await UpdateSecondaryFov();
        await ApplyActiveProjectOverlaysAsync();
    }

    /// <summary>Gives the page the catalogue registry: id, name, colour, marker, source and, for VizieR ones, table and columns.</summary>
    private Task InjectCatalogRegistry()
    {
        // Every catalogue is listed, including ones hidden from the Sky View or switched off, each
        // with its enabled state.
        var registry = SkyViewCatalogs.All.Select(c => new
        {
            id = c.Id,
            name = c.DisplayName,
            color = $"#{c.Color.R:X2}{c.Color.G:X2}{c.Color.B:X2}",
            shape = c.Shape.ToString().ToLowerInvariant(),
            kind = c.Kind.ToString().ToLowerInvariant(),
            vizierTable = c.VizierTable,
            nameCol = c.VizierNameCol,
            magCol = c.VizierMagCol,
            sizeCol = c.VizierSizeCol,
            namePrefix = c.NamePrefix,
            icFiltered = c.IsIcFiltered,
            maxResults = c.MaxResults,
            enabled = CatalogSettings.GetEnabled(c),
        });
        // The serialised JSON is placed directly into the script as an object literal.
        return ExecuteJs($"dssApi.setCatalogRegistry({JsonSerializer.Serialize(registry)})");
    }

    private async void OverlayOption_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb) return;
        // If no row matches, the tuple default has a null control and the handler returns.
        var (control, key) = OptionCheckboxes.FirstOrDefault(o => NamedCheckBox(o.Control) == cb);
        if (control == null) return;
        bool on = cb.IsChecked == true;
        // The state is saved before the page is ready, so a toggle made during loading is not
        // lost.
        if (!_loading) SaveSetting(key, on.ToString());
        if (!_webViewReady) return;
        await ExecuteJs($"dssApi.setOverlay('{control}', {(on ? "true" : "false")})");
        // Turning the custom horizon on sends its profile again, so the page draws the current
        // site's line.
        if (control == "OptCustomHorizon" && on) await PushCustomHorizonToJs();
    }

    private async void ProjectOverlay_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb) return;
        var row = ProjectOverlayCheckboxes.FirstOrDefault(o => NamedCheckBox(o.Control) == cb);
        // Saving is skipped when no row matches, but the overlays are always applied again from
        // the current ticks.
        if (row.Key != null && !_loading) SaveSetting(row.Key, (cb.IsChecked == true).ToString());
        await ApplyActiveProjectOverlaysAsync();
    }

    // ── Coordinates and mosaic ──

    private async void CoordBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // _coordBoxUpdating is set while SetCoordBoxes fills the boxes. Without this check, a
        // "center" message from the page would be sent straight back as a goto.
        if (_coordBoxUpdating || _loading || !_webViewReady) return;
        // If the boxes do not give a position, nothing is sent.
        if (GetTargetRaDec() is not { } t) return;
        await ExecuteJs($"dssApi.gotoRaDec({JsNum(t.ra)}, {JsNum(t.dec)})");
        // The timeline's altitude curve follows the typed target.
        DrawTimeline();
    }

    /// <summary>
    /// Selecting all on focus lets a typed value replace the old one.
    /// </summary>
    private void CoordBox_GotFocus(object sender, RoutedEventArgs e) => (sender as TextBox)?.SelectAll();

    /// <summary>Fills the RA/Dec boxes without moving the view.</summary>
    private void SetCoordBoxes(double raDeg, double decDeg)
    {
        _coordBoxUpdating = true;
        try
        {
            // Degrees become hours and are wrapped into 0–24, so a negative angle still gives a
            // valid RA. Example: -15° gives 23h.
            double raH = ((raDeg / 15.0) % 24 + 24) % 24;
            // The whole minutes are taken and the rest becomes seconds. Example: 83.633° gives
            // 5.5755h, which is 5h 34m 31.9s.
            int h = (int)raH, m = (int)((raH - h) * 60);
            double s = ((raH - h) * 60 - m) * 60;
            // NormalizeHms carries seconds that round to 60.0, so 10h 59m 59.96s is shown as 11h
            // 00m 00.0s and not as 59m 60.0s.
            Numbers.NormalizeHms(ref h, ref m, ref s);
            // Declination is split as a magnitude and its sign is added back below. For example,
            // -0.5° shows as "-00" 30′, which keeps the sign even when the degrees are zero.
            double ad = Math.Abs(decDeg);
            int d = (int)ad, dm = (int)((ad - d) * 60);
            double ds = ((ad - d) * 60 - dm) * 60;
            Numbers.NormalizeDms(ref d, ref dm, ref ds);
            RaHBox.Text = h.ToString("D2"); RaMBox.Text = m.ToString("D2"); RaSBox.Text = s.ToString("F1", Inv);
            // The sign comes from decDeg and not from d, because d is never negative.
            DecDBox.Text = (decDeg < 0 ? "-" : "+") + d.ToString("D2"); DecMBox.Text = dm.ToString("D2"); DecSBox.Text = ds.ToString("F1", Inv);
        }
        finally { _coordBoxUpdating = false; }
    }

    private async Task ChangeMosaic(int dh, int dv, int dOverlap)
    {
        // Each step is clamped, so pressing minus at one panel leaves 1, and overlap stays between
        // 0% and 50% in steps of 5.
        _mosaicH = Math.Clamp(_mosaicH + dh, 1, 10);
        _mosaicV = Math.Clamp(_mosaicV + dv, 1, 10);
        _mosaicOverlap = Math.Clamp(_mosaicOverlap + dOverlap, 0, 50);
        ShowMosaicValues();
        // All three values are saved on every change, so the stored grid always matches the page.
        SaveSetting("DSS_MosaicH", _mosaicH.ToString(Inv));
        SaveSetting("DSS_MosaicV", _mosaicV.ToString(Inv));
        SaveSetting("DSS_MosaicOverlap", _mosaicOverlap.ToString(Inv));
        await ExecuteJs($"dssApi.setMosaic({_mosaicH}, {_mosaicV}, {_mosaicOverlap})");
    }

    private async void MosaicHMinus_Click(object sender, RoutedEventArgs e) => await ChangeMosaic(-1, 0, 0);
    private async void MosaicHPlus_Click(object sender, RoutedEventArgs e) => await ChangeMosaic(1, 0, 0);
    private async void MosaicVMinus_Click(object sender, RoutedEventArgs e) => await ChangeMosaic(0, -1, 0);
    private async void MosaicVPlus_Click(object sender, RoutedEventArgs e) => await ChangeMosaic(0, 1, 0);
    private async void MosaicOverlapMinus_Click(object sender, RoutedEventArgs e) => await ChangeMosaic(0, 0, -5);
    private async void MosaicOverlapPlus_Click(object sender, RoutedEventArgs e) => await ChangeMosaic(0, 0, 5);

    // ── Messages from the page ──

    /// <summary>
    /// The page's messages (JSON): "ready" (page loaded), "click" {name, ra, dec} (object picked),
    /// "center" {ra, dec} (view moved), "time" {offsetMs} (simulated time), "rotation" {deg},
    /// "horizon" {isDefault}.
    /// </summary>
    private async void WebView_MessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonElement msg;
        // A message that is not valid JSON is ignored. A missing or null message is parsed as an
        // empty object.
        try { msg = JsonDocument.Parse(e.TryGetWebMessageAsString() ?? "{}").RootElement.Clone(); }
        catch { return; }
        // A missing or non-numeric field reads as 0.
        double Num(string name) => msg.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
        switch (msg.TryGetProperty("type", out var t) ? t.GetString() : null)
        {
            case "ready":
                // While LoadTarget is pending the overlay stays up; LoadTarget hides it itself
                // once the target is framed.
                if (!_pendingLoadTarget) HideLoadingOverlay();
                await UpdateStarStats();
                break;
            case "click":
                // The last clicked position is stored even without a name; the HUD and search name
                // change only when a name is present.
                _lastClickedName = msg.TryGetProperty("name", out var n) ? n.GetString() : null;
                _lastClickedRaDeg = Num("ra");
                _lastClickedDecDeg = Num("dec");
                if (!string.IsNullOrEmpty(_lastClickedName))
                {
                    _selectedSearchName = _lastClickedName!;
                    // RA is shown in hours: 83.633° gives "RA 5.576h". Dec keeps an explicit sign,
                    // for example "+22.01°".
                    await ShowSelectedTargetHud(_lastClickedName!, FormattableString.Invariant($"RA {_lastClickedRaDeg / 15.0:F3}h  Dec {_lastClickedDecDeg:+0.00;-0.00}°"), "");
                }
                break;
            case "center":
                // The boxes follow the view without sending it back, because SetCoordBoxes sets
                // _coordBoxUpdating.
                SetCoordBoxes(Num("ra"), Num("dec"));
                // The timeline's altitude curve follows the new target.
                DrawTimeline();
                break;
            case "time":
                // The offset is in milliseconds from the current UTC time, so the simulated time
                // is now plus the offset, shown in the site's zone.
                _currentTimeOffsetMs = (long)Num("offsetMs");
                _lastSimLocal = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow.AddMilliseconds(_currentTimeOffsetMs), SiteTimeZone());
                // _updatingDateFields is set while the date boxes are filled by code.
                _updatingDateFields = true;
                DateYearBox.Text = _lastSimLocal.Year.ToString(Inv);
                DateMonthBox.Text = _lastSimLocal.Month.ToString("D2");
                DateDayBox.Text = _lastSimLocal.Day.ToString("D2");
                _updatingDateFields = false;
                TimeLabel.Text = _lastSimLocal.ToString("HH:mm");
                // A time outside the drawn noon-to-noon band needs the band of its own night.
                if (_lastSimLocal < _timelineDate || _lastSimLocal >= _timelineDate.AddDays(1)) DrawTimeline();
                else if (!_timelineDragging) UpdateTimelineThumb();
                break;
            case "rotation":
                _loading = true;
                // The angle is wrapped into 0–360, for example -30 gives 330. _loading is set
                // around the assignment so the change is treated as coming from code.
                RotationSlider.Value = ((Num("deg") % 360) + 360) % 360;
                _loading = false;
                break;
            case "horizon":
                // Only a JSON true counts as the default horizon; a missing field counts as a
                // loaded image.
                _lastHorizonWasDefault = msg.TryGetProperty("isDefault", out var d) && d.ValueKind == JsonValueKind.True;
                break;
        }
    }

    // ── Hand-over to and from the project editor ──

    /// <summary>
    /// Frames a target from the project editor: RA in hours (as the editor passes it), Dec and
    /// rotation in degrees, the equipment and site by id, and the mosaic. Waits for the page when
    /// it is still loading.
    /// </summary>
    public async void LoadTarget(double raHours, double decDeg, double rotationDeg, int? telescopeId, int? cameraId,
                                 int? siteId, int mosaicCols, int mosaicRows, int overlapPct)
    {
        // The editor passes RA in hours; the page and SetCoordBoxes work in degrees, so 5.5755h
        // becomes 83.633°.
        double raDegrees = raHours * 15.0;
        // This flag stops the page's "ready" message from hiding the overlay before the target has
        // been sent.
        _pendingLoadTarget = true;
        // The selector, slider and box changes below are made by code; _loading keeps their
        // handlers from saving or sending them.
        _loading = true;
        try
        {
            // The selectors are filled first if they are still empty, so the id look-ups below
            // have items to search.
            if (TelescopeSelector.ItemsSource == null) RefreshSelectors();
            // An id that is null or not found keeps the current selection instead of clearing it.
            _selectedTelescope = (TelescopeSelector.ItemsSource as IEnumerable<Telescope>)?.FirstOrDefault(x => x.Id == telescopeId) ?? _selectedTelescope;
            _selectedCamera = (CameraSelector.ItemsSource as IEnumerable<Camera>)?.FirstOrDefault(x => x.Id == cameraId) ?? _selectedCamera;
            _selectedSite = (ObservatorySelector.ItemsSource as IEnumerable<ObservingSite>)?.FirstOrDefault(x => x.Id == siteId) ?? _selectedSite;
            TelescopeSelector.SelectedItem = _selectedTelescope;
            CameraSelector.SelectedItem = _selectedCamera;
            ObservatorySelector.SelectedItem = _selectedSite;
            // The rotation is wrapped into 0–360 in the same way as the page's rotation messages,
            // so 370 gives 10.
            RotationSlider.Value = ((rotationDeg % 360) + 360) % 360;
            RotationInput.Text = $"{RotationSlider.Value:F1}°";
            _mosaicH = Math.Clamp(mosaicCols, 1, 10);
            _mosaicV = Math.Clamp(mosaicRows, 1, 10);
            _mosaicOverlap = Math.Clamp(overlapPct, 0, 50);
            ShowMosaicValues();
            SetCoordBoxes(raDegrees, decDeg);
        }
        finally { _loading = false; }

        // Waits until the web view is ready, so a call made while the page is still loading is
        // sent afterwards and not dropped by ExecuteJs.
        await _webViewReadyTcs.Task;
        await ApplyObservatorySettings();
        await UpdateFov();
        // The mosaic and the goto are sent after the site and frame, in one script.
        await ExecuteJs($"dssApi.setMosaic({_mosaicH}, {_mosaicV}, {_mosaicOverlap}); dssApi.gotoRaDec({JsNum(raDegrees)}, {JsNum(decDeg)})");
        DrawTimeline();
        // The flag is cleared before the overlay is hidden, so a later "ready" message behaves
        // normally again.
        _pendingLoadTarget = false;
        await ExecuteJs("dssApi.dismissPreloader()");
        HideLoadingOverlay();
    }

    /// <summary>
    /// The current framing for a new project: the view centre, frame, rotation, equipment, site,
    /// mosaic with its panel centres as the page computed them, and a capture of the page.
    /// </summary>
    public async Task<SkyViewExportData?> ExportFramingDataAsync()
    {
        // Returns null before the web view exists; the Start New Project button reports this as
        // not ready.
        if (SkyWebView.CoreWebView2 == null) return null;
        var data = new SkyViewExportData
        {
            SearchQuery = _selectedSearchName,
            RotationDeg = RotationSlider.Value,
            Telescope = _selectedTelescope,
            Camera = _selectedCamera,
            ObservingSite = _selectedSite,
            ImagingSystemId = (ImagingSystemSelector.SelectedItem as ImagingSystem)?.Id,
            MosaicH = _mosaicH,
            MosaicV = _mosaicV,
            MosaicOverlap = _mosaicOverlap,
        };
        // The frame values are filled only when both telescope and camera are selected.
        if (ComputeFov(_selectedTelescope, _selectedCamera) is { } f)
            (data.FovWidthDeg, data.FovHeightDeg, data.ArcsecPerPixel, data.FocalLengthMm) = f;
        // The coordinate boxes give the position first; the page's read-back below replaces it
        // when it succeeds.
        if (GetTargetRaDec() is { } t) (data.RaDeg, data.DecDeg) = t;

        try
        {
            // ExecuteScriptAsync returns its result as JSON, so the string made by JSON.stringify
            // arrives encoded a second time.
            var json = await SkyWebView.CoreWebView2.ExecuteScriptAsync("JSON.stringify(dssApi.getFramingData())");
            // Deserialising to string removes that outer layer. A null result gives null and keeps
            // the positions from the boxes.
            var inner = JsonSerializer.Deserialize<string>(json);
            if (!string.IsNullOrEmpty(inner))
            {
                var root = JsonDocument.Parse(inner).RootElement;
                data.RaDeg = root.GetProperty("ra").GetDouble();
                data.DecDeg = root.GetProperty("dec").GetDouble();
                // Each panel centre and label is taken as the page computed it, in the page's
                // order.
                if (root.TryGetProperty("panels", out var panels))
                    foreach (var p in panels.EnumerateArray())
                        data.MosaicPanels.Add((p.GetProperty("ra").GetDouble(), p.GetProperty("dec").GetDouble(), p.GetProperty("label").GetString() ?? ""));
            }
        }
        catch (Exception ex) { AppLog.Log("SkyView", $"ExportFramingDataAsync: read-back failed, using the coordinate boxes ({ex.Message})"); }

        try
        {
            using var ms = new MemoryStream();
            await SkyWebView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
            // The stream is rewound so the decoder reads the PNG from its start.
            ms.Position = 0;
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // OnLoad decodes the image at once, so it stays usable after the stream is disposed.
            // Freeze makes it readable from other threads.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            bmp.Freeze();
            data.CapturedImage = bmp;
        }
        catch (Exception ex) { AppLog.Log("SkyView", $"ExportFramingDataAsync: capture failed ({ex.Message})"); }
        // Any capture or read-back failure is logged and the data is still returned, with what was
        // gathered before the failure.
        return data;
    }

    private async void BtnStartNewProject_Click(object sender, RoutedEventArgs e)
    {
        var data = await ExportFramingDataAsync();
        if (data == null)
        {
            DarkMessageBox.Show("The sky view is not ready yet.", "Start new project", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The framing is handed over only when the panel is hosted in the main window.
        if (Window.GetWindow(this) is MainWindow mw) await mw.StartProjectFromSkyViewAsync(data);
    }

    // ── Stellarium remote control ──

    private HttpRequestMessage StellariumRequest(HttpMethod method, string path, HttpContent? content = null)
    {
        // The port and password are read for each request, so changes in Settings apply to the
        // next call. A new request is built every time because a request message cannot be sent
        // twice.
        var request = new HttpRequestMessage(method, $"http://localhost:{SettingsPanel.GetStellariumPort()}{path}") { Content = content };
        string password = SettingsPanel.GetStellariumPassword();
        if (!string.IsNullOrEmpty(password))
            request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(":" + password)));
        return request;
    }

    /// <summary>Takes the object selected in Stellarium: its name and J2000 position.</summary>
    private async void BtnLoadFromStellarium_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens until Stellarium is configured in Settings.
        if (!SettingsPanel.IsStellariumConfigured()) return;
        try
        {
            using var resp = await _stellariumClient.SendAsync(StellariumRequest(HttpMethod.Get, "/api/objects/info?format=json"));
            var body = await resp.Content.ReadAsStringAsync();
            // Stellarium's reply counts as a selection only if it succeeded and its body starts
            // with "{".
            if (!resp.IsSuccessStatusCode || string.IsNullOrWhiteSpace(body) || !body.TrimStart().StartsWith("{"))
            {
                DarkMessageBox.Show("Select an object in Stellarium first.", "Stellarium", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var root = JsonDocument.Parse(body).RootElement;
            // Both values are J2000 degrees, the unit SetCoordBoxes and gotoRaDec take. A reply
            // without these fields throws and ends in the warning below.
            double ra = root.GetProperty("raJ2000").GetDouble(), dec = root.GetProperty("decJ2000").GetDouble();
            // If the name is empty, the first designation is used: a value such as "M 42 - NGC
            // 1976" gives "M 42".
            string name = root.TryGetProperty("name", out var n) && !string.IsNullOrEmpty(n.GetString()) ? n.GetString()!
                : root.TryGetProperty("designations", out var d) ? d.GetString()?.Split(" - ")[0] ?? "" : "";
            // The boxes and timeline change first, and the view moves last with gotoRaDec.
            SetCoordBoxes(ra, dec);
            DrawTimeline();
            _selectedSearchName = name;
            await ShowSelectedTargetHud(name, "from Stellarium", "");
            await ExecuteJs($"dssApi.gotoRaDec({JsNum(ra)}, {JsNum(dec)})");
        }
        catch (Exception ex)
        {
            DarkMessageBox.Show($"Could not reach Stellarium on port {SettingsPanel.GetStellariumPort()}:\n{ex.Message}", "Stellarium",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Points Stellarium at the framed position (J2000 unit vector).</summary>
    private async void BtnLoadToStellarium_Click(object sender, RoutedEventArgs e)
    {
        if (!SettingsPanel.IsStellariumConfigured() || GetTargetRaDec() is not { } t) return;
        // Degrees are converted to radians for the trigonometric functions.
        double ra = t.ra * Math.PI / 180, dec = t.dec * Math.PI / 180;
        // The unit vector is x = cos δ cos α, y = cos δ sin α, z = sin δ. Example: RA 90°, Dec 0°
        // gives about [0,1,0].
        string position = FormattableString.Invariant($"[{Math.Cos(dec) * Math.Cos(ra):R},{Math.Cos(dec) * Math.Sin(ra):R},{Math.Sin(dec):R}]");
        try
        {
            // "center" mode asks Stellarium to centre the view on the given position.
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["position"] = position, ["mode"] = "center" });
            using var resp = await _stellariumClient.SendAsync(StellariumRequest(HttpMethod.Post, "/api/main/focus", form));
            // A refusal reports the HTTP status code; a success shows nothing.
            if (!resp.IsSuccessStatusCode)
                DarkMessageBox.Show($"Stellarium refused the position ({(int)resp.StatusCode}).", "Stellarium", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            // Network errors and other exceptions during the call end here with the configured
            // port in the message.
            DarkMessageBox.Show($"Could not reach Stellarium on port {SettingsPanel.GetStellariumPort()}:\n{ex.Message}", "Stellarium",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
