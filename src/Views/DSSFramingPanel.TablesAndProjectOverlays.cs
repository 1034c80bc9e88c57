/*
 * Holds the panel's static lookup tables, an export record and one method that draws saved
 * projects on the sky view. The tables pair survey ids, preset colors, checkbox names, settings
 * keys and per-catalog filter percentages. ApplyActiveProjectOverlaysAsync reads which
 * project-status checkboxes are ticked and loads matching projects with their telescope and
 * camera. It works out each project's field of view and sends the list to the web view in one
 * dssApi.setProjectOverlays script call. A shared HttpClient with a five-second timeout is kept
 * for Stellarium requests.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Web.WebView2.Core;
using Application = System.Windows.Application;

namespace JALVOTRO.AstroPM.Views;

public partial class DSSFramingPanel : UserControl
{
    // Preset colors offered to users as quick picks for the field-of-view frame.
    private static readonly string[] FovColorPresets =
    {
        "#FFFF00", "#FF4444", "#00FF00", "#00FFFF", "#FF8800", "#FF00FF", "#FFFFFF", "#88FF00"
    };

    // (Id, Name) pairs for the survey combobox. "__default__" falls back
    // to the configured default survey.
    private static readonly (string Id, string Name)[] Surveys =
    {
        ("__default__", "Default Survey"),
        ("P/DSS2/color", "DSS2 Color"),
        ("P/DSS2/red", "DSS2 Red"),
        ("P/DSS2/blue", "DSS2 Blue"),
        ("https://www.simg.de/nebulae3/dr0_2/halpha8", "NSNS H-alpha"),
        ("https://www.simg.de/nebulae3/dr0_2/oiii8", "NSNS [OIII]"),
        ("https://www.simg.de/nebulae3/dr0_2/sii8", "NSNS [SII]"),
    };

    // (control name, settings key, default color) rows for project-status
    // overlay checkboxes. The control names are those of the code-built fields
    // (DSSFramingPanel.Layout.cs), looked up through NamedCheckBox.
    private static readonly (string Control, string Key, string Color)[] ProjectOverlayCheckboxes =
    {
        ("ProjPlanning", "DSS_ProjOverlay_Planning", "#555555"),
        ("ProjActive", "DSS_ProjOverlay_Active", "#007ACC"),
        ("ProjDraft", "DSS_ProjOverlay_Draft", "#888888"),
        ("ProjFavorites", "DSS_ProjOverlay_Favorites", "#CCAA00"),
        ("ProjUnfinished", "DSS_ProjOverlay_Unfinished", "#CC8800"),
        ("ProjCompleted", "DSS_ProjOverlay_Completed", "#6AB04C"),
    };

    /// <summary>
    /// (control name, settings key) rows for the sky-option checkboxes; unlike the project rows
    /// they carry no color.
    /// </summary>
    private static readonly (string Control, string Key)[] OptionCheckboxes =
    {
        ("OptEquatorialGrid", "DSS_Opt_EquatorialGrid"),
        ("OptAltAzGrid", "DSS_Opt_AltAzGrid"),
        ("OptEclipticLine", "DSS_Opt_Ecliptic"),
        ("OptGalacticPlane", "DSS_Opt_Galactic"),
        ("OptHorizon", "DSS_Opt_Horizon"),
        ("OptCustomHorizon", "DSS_Opt_CustomHorizon"),
        ("OptMeridian", "DSS_Opt_Meridian"),
        ("OptZenith", "DSS_Opt_Zenith"),
        ("OptHeatmap", "DSS_Opt_Heatmap"),
        ("OptSunMarker", "DSS_Opt_Sun"),
        ("OptDaylightSky", "DSS_Opt_DaylightSky"),
        ("OptMoonMarker", "DSS_Opt_Moon"),
        ("OptPlanets", "DSS_Opt_Planets"),
    };

    /// <summary>
    /// Snapshot of the current framing (target, pointing, field size, equipment, mosaic layout and
    /// optional captured image) gathered into one object for export.
    /// </summary>
    public class SkyViewExportData
    {
        public string SearchQuery { get; set; } = "";
        public double RaDeg { get; set; }
        public double DecDeg { get; set; }
        public double FovWidthDeg { get; set; }
        public double FovHeightDeg { get; set; }
        public double RotationDeg { get; set; }
        public double ArcsecPerPixel { get; set; }
        public double FocalLengthMm { get; set; }
        public Models.Telescope? Telescope { get; set; }
        public Models.Camera? Camera { get; set; }
        public Models.ObservingSite? ObservingSite { get; set; }
        public int? ImagingSystemId { get; set; }
        /// <summary>
        /// A 1×1 mosaic with 20 overlap is the single-frame default, so an export without mosaic
        /// settings still describes one panel.
        /// </summary>
        public int MosaicH { get; set; } = 1;
        public int MosaicV { get; set; } = 1;
        public int MosaicOverlap { get; set; } = 20;
        /// <summary>
        /// Centers and labels of each mosaic panel; starts empty rather than null so callers can
        /// add to it directly.
        /// </summary>
        public List<(double RaDeg, double DecDeg, string Label)> MosaicPanels { get; set; } = new();
        public BitmapImage? CapturedImage { get; set; }
    }

    // Per-category default filter percentage. Higher = more popular/commonly
    // photographed, so defaults start higher and shrink for deeper/less-known
    // catalogs.
    private static readonly Dictionary<string, int> _catalogDefaultFilterPct = new()
    {
        ["catPopular"]      = 100,
        ["catMessier"]      = 100,
        ["catCaldwell"]     = 70,
        ["catNGC"]          = 45,
        ["catIC"]           = 40,
        ["catSNR"]          = 60,
        ["catSH2"]          = 70,
        ["catPN"]           = 70,
        ["catLBN"]          = 55,
        ["catLDN"]          = 55,
        ["catBarnard"]      = 25,
        ["catMandelWilson"] = 100,
    };

    // Short timeout; Stellarium only responds quickly when running, otherwise we
    // want to bail out before the request hangs the panel.
    private static readonly HttpClient _stellariumClient = new() { Timeout = TimeSpan.FromSeconds(5) };

    private async Task ApplyActiveProjectOverlaysAsync()
    {
        // Nothing can be drawn until the web view and its script are loaded.
        if (!_webViewReady) return;
        var statuses = new List<(ProjectStatus Status, string Color)>();
        bool includeFavorites = false;
        var favColor = "#CCAA00";
        foreach (var (ctrl, _, color) in ProjectOverlayCheckboxes)
        {
            // A missing control, a control that is not a CheckBox, or a null IsChecked all count
            // as unticked.
            if (NamedCheckBox(ctrl) is not CheckBox cb || cb.IsChecked != true) continue;
            switch (ctrl)
            {
                case "ProjPlanning":
                    statuses.Add((ProjectStatus.Planning, color));
                    break;
                case "ProjActive":
                    statuses.Add((ProjectStatus.Active, color));
                    break;
                case "ProjDraft":
                    statuses.Add((ProjectStatus.Draft, color));
                    break;
                // Favorites is a flag rather than a status, so it is kept apart from the status
                // list and only its color is remembered.
                case "ProjFavorites":
                    includeFavorites = true;
                    favColor = color;
                    break;
                case "ProjUnfinished":
                    statuses.Add((ProjectStatus.Unfinished, color));
                    break;
                case "ProjCompleted":
                    statuses.Add((ProjectStatus.Completed, color));
                    break;
            }
        }

        // With nothing ticked, the overlays are cleared without opening the database.
        if (statuses.Count == 0 && !includeFavorites)
        {
            await ExecuteJs("dssApi.setProjectOverlays([])");
            return;
        }

        using var db = new LogbookDbContext();
        var statusSet = statuses.Select(s => s.Status).ToHashSet();
        // Each status is added from a single table row, so ToDictionary never sees a duplicate
        // key.
        var statusColor = statuses.ToDictionary(s => s.Status, s => s.Color);

        // A project is included if its status is ticked, or if Favorites is ticked and the project
        // is a favorite.
        var projects = db.Projects
            .Include(p => p.Telescope)
            .Include(p => p.Camera)
            .Where(p => statusSet.Contains(p.Status) || (includeFavorites && p.IsFavorite))
            .ToList();

        var overlays = new List<string>();
        foreach (var p in projects)
        {
            // The frame size needs both a telescope and a camera.
            if (p.Telescope == null || p.Camera == null) continue;
            // RA 0 and Dec 0 together are treated as coordinates never set.
            if (p.RaHours == 0 && p.DecDegrees == 0) continue;

            // With a reducer (ReducerFactor above 0) the reduced focal length is used; a focal
            // length of 0 or below is skipped to avoid dividing by zero.
            double rFL = p.Telescope.ReducerFactor > 0 ? p.Telescope.ReducedFocalLengthMm : p.Telescope.FocalLengthMm;
            if (rFL <= 0) continue;
            // Sensor size in mm over focal length gives the angle in radians, then degrees: 6000
            // px × 3.76 µm = 22.56 mm, /530 mm = 0.04257 rad ≈ 2.44°.
            double fovW = (p.Camera.SensorWidthPx * p.Camera.PixelSizeUm / 1000.0) / rFL * (180.0 / Math.PI);
            double fovH = (p.Camera.SensorHeightPx * p.Camera.PixelSizeUm / 1000.0) / rFL * (180.0 / Math.PI);

            // Hours to degrees at 15° per hour, so 5.5 h becomes 82.5°.
            double ra = p.RaHours * 15.0;
            // The favorite color wins over the status color when a project qualifies both ways;
            // white is the fallback.
            string color = (includeFavorites && p.IsFavorite)
                ? favColor
                : (statusColor.TryGetValue(p.Status, out var c) ? c : "#FFFFFF");
            // Backslashes are doubled first so the backslashes added by the later escapes are not
            // doubled again; the values go into single-quoted script strings.
            string name = p.TargetName.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n");
            string scope = p.Telescope.Name.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n");
            string camera = p.Camera.Name.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n");
            // Status is an enum name, so only apostrophes are escaped.
            string status = p.Status.ToString().Replace("'", "\\'");

            // Invariant formatting keeps a dot as the decimal mark on every culture, so the script
            // always reads valid numbers.
            overlays.Add(FormattableString.Invariant(
                $"{{id:{p.Id},ra:{ra:F6},dec:{p.DecDegrees:F6},fovW:{fovW:F6},fovH:{fovH:F6},rot:{p.RotationDeg:F4},color:'{color}',name:'{name}',scope:'{scope}',camera:'{camera}',status:'{status}'}}"));
        }

        // The result is a script array literal with unquoted keys and single-quoted strings, not
        // strict JSON; it is passed straight into the call.
        var json = "[" + string.Join(",", overlays) + "]";
        await ExecuteJs($"dssApi.setProjectOverlays({json})");
    }
}
