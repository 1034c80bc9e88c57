/*
 * Plain data classes that carry a shared astronomy project between installations, with no logic
 * beyond default values. A manifest describes the export, and the equipment, site, filter,
 * project, panel and exposure-set objects are flat value copies that SharedProjectPackage groups
 * together. Exposure sets sit inside panels and refer back to filters by the sender's filter Id.
 * For import, SharedProjectPreview wraps a package with per-item match flags and proposed names,
 * and SharedProjectImportChoices holds the names and target folder that were finally picked.
 */
using System;
using System.Collections.Generic;
namespace JALVOTRO.AstroPM.Services;

/// <summary>Top-level metadata of a shared project.</summary>
public class SharedProjectManifest
{
    /// <summary>
    /// Has no initializer, so a manifest that never sets it holds 0.
    /// </summary>
    public int      FormatVersion   { get; set; }
    public DateTime ExportedAtUtc   { get; set; }
    /// <summary>
    /// The string members here start as empty strings rather than null, so reading them on a fresh
    /// instance needs no null check.
    /// </summary>
    public string   AppVersion      { get; set; } = "";
    public string   ProjectName     { get; set; } = "";
    public string   TargetName      { get; set; } = "";

    /// <summary>Online-share provider, if applicable.</summary>
    public string?  ShareProvider   { get; set; }

    /// <summary>Download URL of the online share, if applicable.</summary>
    public string?  ShareUrl        { get; set; }
}

/// <summary>Project-level planning data (no DB navigation properties).</summary>
public class ProjectDto
{
    public string   Name                  { get; set; } = "";
    public string   TargetName            { get; set; } = "";
    /// <summary>
    /// Unlike Name and TargetName, this and the other plain strings below start as null unless
    /// assigned.
    /// </summary>
    public string   TargetType            { get; set; }
    /// <summary>
    /// Hours, not degrees: SimbadLookup.QueryAsync takes degrees, and hours convert by ×15, so 5.5
    /// h is 82.5°.
    /// </summary>
    public double   RaHours               { get; set; }
    public double   DecDegrees            { get; set; }
    public double   FieldOfViewArcmin     { get; set; }
    public double   RotationDeg           { get; set; }
    public string   Description           { get; set; }
    public string   CatalogNames          { get; set; }
    /// <summary>
    /// Rows and columns both default to 1, so a fresh instance describes a single 1×1 frame instead
    /// of an empty 0×0 grid.
    /// </summary>
    public int      PanelRows             { get; set; } = 1;
    public int      PanelColumns          { get; set; } = 1;
    public double   PanelOverlapPercent   { get; set; }
    /// <summary>
    /// The nullable settings from here on use null to mean "not given", which keeps that case apart
    /// from a real 0 or false.
    /// </summary>
    public double?  MinTargetAltitude     { get; set; }
    public double?  MinTimeOnTargetHrs    { get; set; }
    public bool?    MoonAvoidanceEnabled  { get; set; }
    public double?  MoonSeparationDeg     { get; set; }
    public double?  MoonAvoidanceWidthDays { get; set; }
    public double?  MoonRelaxScale        { get; set; }
    public double?  MoonMinAltitude       { get; set; }
    public double?  MoonMaxAltitude       { get; set; }
    public bool?    NightModeEnabled      { get; set; }
    public int?     TwilightTypeIndex     { get; set; }
    public string   ImagingSystemName     { get; set; }
    public string   Notes                 { get; set; }
}

/// <summary>Telescope specification.</summary>
public class TelescopeDto
{
    /// <summary>
    /// Only Name has a default; every numeric spec starts at 0 unless set.
    /// </summary>
    public string Name             { get; set; } = "";
    public string Brand            { get; set; }
    public string Model            { get; set; }
    public string OpticalDesign    { get; set; }
    public double ApertureMm       { get; set; }
    public double FocalLengthMm    { get; set; }
    public double ObstructionPercent { get; set; }
    /// <summary>
    /// Defaults to 0, not 1, so code that multiplies by this factor on an unset instance gets 0.
    /// </summary>
    public double ReducerFactor    { get; set; }
    public double WeightKg         { get; set; }
    public double LengthMm         { get; set; }
    public double ImageCircleMm    { get; set; }
    public double BackfocusMm      { get; set; }
    public double SpotSizeAxisUm   { get; set; }
    public double SpotSizeEdgeUm   { get; set; }
    public double FocuserTravelMm  { get; set; }
    public double FocuserMmPerTurn { get; set; }
    public string Notes            { get; set; }
}

/// <summary>Camera specification.</summary>
public class CameraDto
{
    public string  Name               { get; set; } = "";
    public string  Brand              { get; set; }
    public string  Model              { get; set; }
    public string  SensorName         { get; set; }
    public int     SensorWidthPx      { get; set; }
    public int     SensorHeightPx     { get; set; }
    public double  PixelSizeUm        { get; set; }
    public bool    IsCooled           { get; set; }
    public bool    IsColor            { get; set; }
    public int     BitDepth           { get; set; }
    public double  ReadNoiseE         { get; set; }
    public double  FullWellCapacityE  { get; set; }
    public double  QuantumEfficiency  { get; set; }
    public double  DarkCurrentEPerSecAt20C { get; set; }
    public double  GainEPerADU        { get; set; }
    public int     DefaultGain        { get; set; }
    public int     DefaultOffset      { get; set; }
    public string  DefaultBinning     { get; set; }
    /// <summary>
    /// Only 1×1 binning is on by default; 2×2 and 3×3 start false.
    /// </summary>
    public bool    Binning1x1         { get; set; } = true;
    public bool    Binning2x2         { get; set; }
    public bool    Binning3x3         { get; set; }
    /// <summary>
    /// Kept as raw JSON text; nothing in these classes parses or checks it.
    /// </summary>
    public string  GainModesJson      { get; set; }
    public string  ReadoutModesJson   { get; set; }
    public string  DefaultReadoutMode { get; set; }
    public string  Notes              { get; set; }
}

/// <summary>Observing-site / pier coordinates.</summary>
public class ObservingSiteDto
{
    /// <summary>
    /// Only Name has a default, so coordinates on an unset site read 0°, 0° and 0 m.
    /// </summary>
    public string Name           { get; set; } = "";
    public string PierName       { get; set; }
    public double LatitudeDeg    { get; set; }
    public double LongitudeDeg   { get; set; }
    public double ElevationM     { get; set; }
    public double BortleClass    { get; set; }
    public string TimeZoneId     { get; set; }
    public string ObservatoryType { get; set; }
    public string Notes          { get; set; }
}

/// <summary>Filter definition.</summary>
public class FilterDto
{
    /// <summary>
    /// Exposure sets point at this number through FilterId. It comes from the sender's database, so
    /// it only links entries within the same package.
    /// </summary>
    public int    Id                    { get; set; }   // original DB id
    public string Name                  { get; set; } = "";
    public string Brand                 { get; set; }
    public string Type                  { get; set; }
    public string Size                  { get; set; }
    public string Shape                 { get; set; }
    public string MountType             { get; set; }
    public double BandwidthNm           { get; set; }
    public double CenterWavelengthNm    { get; set; }
    public double ThicknessMm           { get; set; }
    public string ColorHex              { get; set; }
    public double DefaultExposureSec    { get; set; }
}

/// <summary>Mosaic panel / framing position — value-only copy.</summary>
public class MosaicPanelDto
{
    /// <summary>
    /// Nothing here checks that indexes are unique or contiguous.
    /// </summary>
    public int               PanelIndex  { get; set; }
    public string            Label       { get; set; }
    public double            RaHours     { get; set; }
    public double            DecDegrees  { get; set; }
    public double            RotationDeg { get; set; }
    public string            Notes       { get; set; }
    /// <summary>
    /// No initializer, so a panel created in code has a null list until one is assigned.
    /// </summary>
    public List<ExposureSetDto> ExposureSets { get; set; }
}

/// <summary>Planned exposure set — value-only copy.</summary>
public class ExposureSetDto
{
    /// <summary>
    /// Original Filter.Id in the SENDER's database.
    /// </summary>
    public int?    FilterId         { get; set; }
    /// <summary>
    /// Holds counts and camera settings per filter; the Filters list of the package resolves
    /// FilterId.
    /// </summary>
    public double  ExposureLengthSec { get; set; }
    public int     PlannedCount     { get; set; }
    public int     RemoteCount      { get; set; }
    public int     Gain             { get; set; }
    public int     Offset           { get; set; }
    /// <summary>
    /// Binning defaults to 1 on both axes, matching the camera's default 1×1 mode.
    /// </summary>
    public int     BinningX         { get; set; } = 1;
    public int     BinningY         { get; set; } = 1;
    public bool    AvoidLunar       { get; set; }
    /// <summary>
    /// Refers by name to an entry in SharedProjectPackage.MoonProfiles, not by id.
    /// </summary>
    public string  MoonProfileName  { get; set; }
    public string  ReadoutMode      { get; set; }
    public string  Notes            { get; set; }
}

// ── Import preview / result ───────────────────────────────────────────────────

/// <summary>
/// Describes what is inside a shared package so the import dialog can show before/after state.
/// </summary>
public class SharedProjectPreview
{
    /// <summary>
    /// Starts as a new empty package, so Package is never null unless null is assigned; its Project
    /// also starts non-null, while its lists start null.
    /// </summary>
    public SharedProjectPackage Package               { get; set; } = new();
    /// <summary>
    /// Each Match flag pairs with the ProposedName after it, which can stay null when no name is
    /// proposed.
    /// </summary>
    public bool    TelescopeMatch                     { get; set; }
    public string? TelescopeProposedName              { get; set; }
    public bool    CameraMatch                        { get; set; }
    public string? CameraProposedName                 { get; set; }
    public bool    SiteMatch                          { get; set; }
    public string? SiteProposedName                   { get; set; }

    /// <summary>Online-share provider, if applicable.</summary>
    public string? ShareProvider                      { get; set; }

    /// <summary>Download URL of the online share, if applicable.</summary>
    public string? ShareUrl                           { get; set; }
}

/// <summary>The user's resolved choices after reviewing the preview.</summary>
public class SharedProjectImportChoices
{
    /// <summary>Final name to use for the imported telescope.</summary>
    public string? TelescopeName { get; set; }
    /// <summary>
    /// Holds the final camera name, like TelescopeName; null means no name was chosen.
    /// </summary>
    public string? CameraName    { get; set; }
    /// <summary>
    /// Holds the final observing-site name, like TelescopeName and CameraName.
    /// </summary>
    public string? SiteName      { get; set; }

    /// <summary>Local folder to import into.</summary>
    public string? LocalFolderPath { get; set; }
}
