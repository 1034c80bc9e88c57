using JALVOTRO.AstroPM.Models;

namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// Root object serialised to/from a .json export file.
/// Covers all equipment, observing plans, app settings and projects.
/// </summary>
public class AstroPmExport
{
    /// <summary>
    /// Written into every export so an import can tell which layout of the file it is reading.
    /// </summary>
    public int      ExportVersion { get; set; }
    public DateTime ExportedAt    { get; set; }
    public string   AppVersion    { get; set; } = "";

    // ── Equipment ────────────────────────────────────────────────────
    public List<Telescope>             Telescopes             { get; set; } = [];
    public List<Eyepiece>              Eyepieces              { get; set; } = [];
    public List<Camera>                Cameras                { get; set; } = [];
    public List<Accessory>             Accessories            { get; set; } = [];
    public List<Filter>                Filters                { get; set; } = [];
    public List<ObservingSite>         ObservingSites         { get; set; } = [];
    public List<ImagingSystem>         ImagingSystems         { get; set; } = [];

    // ── Observing plans ───────────────────────────────────────────────
    public List<ExposurePlanTemplate>  ExposurePlanTemplates  { get; set; } = [];
    public List<ExposurePlanItem>      ExposurePlanItems      { get; set; } = [];
    public List<MoonAvoidanceProfile>  MoonAvoidanceProfiles  { get; set; } = [];

    // ── Application settings ──────────────────────────────────────────
    public List<RemoteConnection>      RemoteConnections      { get; set; } = [];
    public List<CustomApp>             CustomApps             { get; set; } = [];
    public List<AppSetting>            AppSettings            { get; set; } = [];

    // ── Observation log ───────────────────────────────────────────────
    public List<Project>               Projects               { get; set; } = [];

    // ── Photos (WC-014B, Sprint WC-10, v1.3.4) ───────────────────────
    /// <summary>When true, the .astropm is actually a ZIP archive containing
    /// Photos/*.jpg alongside the .json. When false (default), it's a plain
    /// JSON file with no embedded photos — backwards-compatible with v1.3.3
    /// and earlier.</summary>
    public bool IncludesImages { get; set; } = false;
}
