/*
 * Handles the finder field-of-view colours and the sky-view display options. Each control change
 * is written to an AppSettings key through SaveSetting and, once the WebView is ready, forwarded
 * to the page's dssApi functions through ExecuteJs. LoadFovColors restores _fovColor and
 * _fov2Color and paints the chips; BuildColorSwatches creates one clickable swatch per preset, and
 * the chip clicks set _colorPickerForPrimary so the shared popup knows which outline a swatch
 * applies to. Slider handlers round to one decimal and send numbers in invariant culture so the
 * script always sees a dot as the decimal separator. UpdateStarStats reads counts back from the
 * page into the statistics labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using Microsoft.EntityFrameworkCore;

namespace JALVOTRO.AstroPM.Views;

public partial class DSSFramingPanel : UserControl
{
    // ══════════════════════════════════════════════════════════════
    // Finder FOV & Options
    // ══════════════════════════════════════════════════════════════

    private void LoadFovColors()
    {
        using var db = new LogbookDbContext();
        var c1 = db.AppSettings.FirstOrDefault(s => s.Key == "DSS_FovColor")?.Value;
        var c2 = db.AppSettings.FirstOrDefault(s => s.Key == "DSS_Fov2Color")?.Value;
        // A missing or empty setting keeps the current default colour.
        if (!string.IsNullOrEmpty(c1)) _fovColor = c1;
        if (!string.IsNullOrEmpty(c2)) _fov2Color = c2;
        FovColorChip.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_fovColor)!);
        Fov2ColorChip.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_fov2Color)!);
    }

    private void BuildColorSwatches()
    {
        ColorSwatchPanel.Children.Clear();
        foreach (var hex in FovColorPresets)
        {
            // Tag carries the hex string so ColorSwatch_Click can read the chosen colour back from
            // the sender.
            var swatch = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(3),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#555555")!),
                BorderThickness = new Thickness(1), Margin = new Thickness(2),
                Cursor = Cursors.Hand, Tag = hex
            };
            swatch.MouseLeftButtonDown += ColorSwatch_Click;
            ColorSwatchPanel.Children.Add(swatch);
        }
    }

    private void FovColorChip_Click(object sender, MouseButtonEventArgs e)
    {
        // One popup serves both chips; this flag records which outline the next swatch click
        // recolours.
        _colorPickerForPrimary = true;
        ColorPickerPopup.PlacementTarget = FovColorChip;
        ColorPickerPopup.IsOpen = true;
    }

    private void Fov2ColorChip_Click(object sender, MouseButtonEventArgs e)
    {
        _colorPickerForPrimary = false;
        ColorPickerPopup.PlacementTarget = Fov2ColorChip;
        ColorPickerPopup.IsOpen = true;
    }

    private async void ColorSwatch_Click(object sender, MouseButtonEventArgs e)
    {
        // Ignores any sender that is not a swatch Border with a string Tag.
        if (sender is not Border { Tag: string hex }) return;
        ColorPickerPopup.IsOpen = false;

        if (_colorPickerForPrimary)
        {
            _fovColor = hex;
            FovColorChip.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
            SaveSetting("DSS_FovColor", hex);
            // The hex value is placed inside single quotes as a JavaScript string argument.
            if (_webViewReady) await ExecuteJs($"dssApi.setFovColor('{hex}')");
        }
        else
        {
            _fov2Color = hex;
            Fov2ColorChip.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
            SaveSetting("DSS_Fov2Color", hex);
            if (_webViewReady) await ExecuteJs($"dssApi.setSecondaryFovColor('{hex}')");
        }
    }

    // ══════════════════════════════════════════════════════════════
    // Display options
    // ══════════════════════════════════════════════════════════════

    private async void SurveySelector_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        var idx = SurveySelector.SelectedIndex;
        // An index outside the array, such as -1 with nothing selected, counts as not the default
        // survey.
        bool isDefault = idx >= 0 && idx < Surveys.Length && Surveys[idx].Id == "__default__";

        if (idx >= 0 && idx < Surveys.Length)
        {
            SaveSetting("DSS_LastSurveyId", Surveys[idx].Id);
            if (_webViewReady) await ExecuteJs($"dssApi.setSurvey('{Surveys[idx].Id}')");
        }

        // Star and Milky Way controls apply only to the default survey; for any other survey the
        // page is told to hide the Milky Way whatever the checkbox says.
        StarRenderPanel.Visibility = isDefault ? Visibility.Visible : Visibility.Collapsed;
        MilkyWayRow.Visibility = isDefault ? Visibility.Visible : Visibility.Collapsed;
        if (_webViewReady)
        {
            bool on = isDefault && OptMilkyWay.IsChecked == true;
            await ExecuteJs($"dssApi.setMilkyWay({(on ? "true" : "false")})");
        }
    }

    private async void StarBrightness_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The label check guards against ValueChanged firing while the XAML is still being built,
        // before the label exists.
        if (_loading || StarBrightnessLabel == null) return;
        // For example, 1.26 rounds to 1.3, the label shows "1.3x" and the script receives "1.3"
        // even under a culture that writes "1,3".
        var val = Math.Round(StarBrightnessSlider.Value, 1);
        StarBrightnessLabel.Text = $"{val:F1}x";
        SaveSetting("DSS_StarBrightness", val.Fmt("F1"));
        if (_webViewReady) await ExecuteJs($"dssApi.setStarBrightness({val.ToString(CultureInfo.InvariantCulture)})");
    }

    private async void ResetStarBrightness_Click(object sender, RoutedEventArgs e)
    { StarBrightnessSlider.Value = 1.0; }

    private async void StarSize_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading || StarSizeLabel == null) return;
        var val = Math.Round(StarSizeSlider.Value, 1);
        StarSizeLabel.Text = $"{val:F1}x";
        SaveSetting("DSS_StarSize", val.Fmt("F1"));
        if (_webViewReady) await ExecuteJs($"dssApi.setStarSize({val.ToString(CultureInfo.InvariantCulture)})");
    }

    private async void ResetStarSize_Click(object sender, RoutedEventArgs e)
    { StarSizeSlider.Value = 1.3; }

    private async void StarCount_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading || StarCountLabel == null) return;
        var val = Math.Round(StarCountSlider.Value, 1);
        StarCountLabel.Text = $"mag {val:F1}";
        SaveSetting("DSS_StarMagLimit", val.Fmt("F1"));
        if (_webViewReady)
        {
            await ExecuteJs($"dssApi.setStarMagLimit({val.ToString(CultureInfo.InvariantCulture)})");
            // Visible star counts depend on the magnitude limit, so the statistics are re-read
            // after it changes.
            await UpdateStarStats();
        }
    }

    private async void StarName_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading || StarNameLabel == null) return;
        var val = Math.Round(StarNameSlider.Value, 1);
        // Values below -1.5 display as "Off"; the reset value -2 falls in that range, while -1.0
        // would show "mag -1.0".
        StarNameLabel.Text = val < -1.5 ? "Off" : $"mag {val:F1}";
        SaveSetting("DSS_StarNameMagLimit", val.Fmt("F1"));
        if (_webViewReady) await ExecuteJs($"dssApi.setStarNameMagLimit({val.ToString(CultureInfo.InvariantCulture)})");
    }

    private void ResetStarName_Click(object sender, RoutedEventArgs e)
    { StarNameSlider.Value = -2; }

    private async void HipName_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading || HipNameLabel == null) return;
        var val = Math.Round(HipNameSlider.Value, 1);
        HipNameLabel.Text = val < -1.5 ? "Off" : $"mag {val:F1}";
        SaveSetting("DSS_HipNameMagLimit", val.Fmt("F1"));
        if (_webViewReady) await ExecuteJs($"dssApi.setHipNameMagLimit({val.ToString(CultureInfo.InvariantCulture)})");
    }

    /// <summary>
    /// Unlike the named-star reset, 1.0 is a real limit shown as "mag 1.0", not "Off".
    /// </summary>
    private void ResetHipName_Click(object sender, RoutedEventArgs e)
    { HipNameSlider.Value = 1.0; }

    private async Task UpdateStarStats()
    {
        if (!_webViewReady) return;
        try
        {
            // ExecuteScriptAsync returns the result JSON-encoded, so a string result arrives
            // quoted with escaped inner quotes, for example "{\"named\":5}", which the next lines
            // turn into {"named":5}.
            var json = await SkyWebView.CoreWebView2.ExecuteScriptAsync("dssApi.getStarStats()");
            if (string.IsNullOrEmpty(json) || json == "null") return;

            json = json.Trim('"').Replace("\\\"", "\"");
            var parsed = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string,System.Text.Json.JsonElement>>(json);
            if (parsed == null) return;

            // A missing key or wrong type throws here and is swallowed by the catch below, leaving
            // the labels as they were.
            int named = parsed["named"].GetInt32();
            int hip = parsed["hip"].GetInt32();
            int gaia = parsed["gaia"].GetInt32();
            int namedVis = parsed["namedVis"].GetInt32();
            int hipVis = parsed["hipVis"].GetInt32();
            int gaiaVis = parsed["gaiaVis"].GetInt32();
            int total = parsed["total"].GetInt32();
            int visible = parsed["visible"].GetInt32();
            double effMag = parsed["effMag"].GetDouble();

            // Marshals the label updates to the UI thread in case the await resumed elsewhere.
            this.Dispatcher.Invoke(() =>
            {
                StarStatsNamed.Text   = $"Named Stars: {namedVis:N0} / {named:N0}";
                StarStatsHIP.Text     = $"HIP Catalog: {hipVis:N0} / {hip:N0}";
                // A Gaia total of 0 is shown as "not imported" instead of "0 / 0".
                StarStatsGaia.Text    = gaia > 0 ? $"Gaia DR3: {gaiaVis:N0} / {gaia:N0}" : "Gaia DR3: not imported";
                StarStatsVisible.Text = $"Visible (mag ≤{effMag:F1}): {visible:N0}";
                StarStatsTotal.Text   = $"Total in DB: {total:N0}";
            });
        }
        catch { }
    }

    private async void MilkyWay_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var on = OptMilkyWay.IsChecked == true;
        // Saved as "True" or "False", the form bool.TryParse reads back.
        SaveSetting("DSS_MilkyWay", on.ToString());
        if (_webViewReady) await ExecuteJs($"dssApi.setMilkyWay({(on ? "true" : "false")})");
    }
}
