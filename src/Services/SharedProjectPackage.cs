using System;
using System.Collections.Generic;
namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// Self-contained project package for sharing — includes full equipment and
/// observing-site data so the recipient does not need matching equipment
/// already in their project.
/// Enum values are stored as strings.
/// </summary>
public class SharedProjectPackage
{
    // ── Equipment data included directly in the package ───────────────────────
    public TelescopeDto       Telescope    { get; set; }
    /// <summary>
    /// Telescope, camera and site are full specifications, so the import can recreate them when the
    /// recipient has no matching equipment. The preview then reports either a match or a proposed
    /// name for each.
    /// </summary>
    public CameraDto          Camera       { get; set; }
    public ObservingSiteDto   ObservingSite { get; set; }
    /// <summary>
    /// Each Id is the sender's database id. Exposure sets refer to filters by that id, so it only
    /// links entries within this package.
    /// </summary>
    public List<FilterDto>    Filters      { get; set; }

    // ── Project + structure ──────────────────────────────────────────────────
    public ProjectDto          Project   { get; set; } = new();
    /// <summary>
    /// Each panel owns its exposure sets, which are nested rather than kept in a flat list.
    /// </summary>
    public List<MosaicPanelDto> Panels   { get; set; }

    // ── Remote connections & moon profiles ────────────────────────────────────
    /// <summary>
    /// Remote connections required by this project's panels.
    /// </summary>
    public List<RemoteConnectionDto> RemoteConnections { get; set; }

    /// <summary>
    /// Moon-avoidance profiles referenced by exposure sets in the project.
    /// </summary>
    public List<MoonProfileDto> MoonProfiles { get; set; }
}

// ── Moon avoidance profile DTO ─────────────────────────────────────────────────

/// <summary>
/// Serialises a moon-avoidance profile for sharing.
/// </summary>
public class MoonProfileDto
{
    /// <summary>
    /// Exposure sets refer to a profile by this name through MoonProfileName, so the name is the
    /// link key inside a package.
    /// </summary>
    public string Name               { get; set; } = "";
    public string Description        { get; set; }
    public double MoonSeparationDeg  { get; set; }
    public double MoonAvoidanceWidthDays { get; set; }
    public double MoonRelaxScale     { get; set; }
    public double MoonMinAltitude    { get; set; }
    public double MoonMaxAltitude    { get; set; }
    public double MaxMoonIlluminationPct { get; set; }
}

// ── Remote connection DTO ─────────────────────────────────────────────────────

/// <summary>
/// Serialises a remote connection for project sharing.
/// The <c>ServiceType</c> field stores the enum as a string.
/// </summary>
public class RemoteConnectionDto
{
    /// <summary>Stringified service-type enum value.</summary>
    public string ServiceType     { get; set; } = "";
    /// <summary>
    /// ServiceType and IsDefault together mark the default connection for each service type.
    /// </summary>
    public string ConnectionName  { get; set; } = "";
    public string RemoteId        { get; set; } = "";
    public string Username        { get; set; } = "";
    public string Password        { get; set; } = "";
    public string FilePath        { get; set; } = "";
    public string Notes           { get; set; } = "";
    /// <summary>True when this is the default connection for its service type.</summary>
    public bool   IsDefault       { get; set; }
}
