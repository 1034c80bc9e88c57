using System;

namespace JALVOTRO.AstroPM.Models;

/// <summary>
/// Represents a planned exposure set for one specific filter within a mosaic panel.
/// Tracks what you intend to acquire vs what has been completed.
/// </summary>
public class ExposureSet
{
    public int Id { get; set; }
    
    /// <summary>Owning mosaic panel.</summary>
    public int MosaicPanelId { get; set; }
    public MosaicPanel MosaicPanel { get; set; } = null!;

    /// <summary>
    /// Optional: which filter this exposure set uses.
    /// Null = unfiltered or applies to any/all filters.
    /// </summary>
    public int? FilterId { get; set; }
    public Filter? Filter { get; set; }

    /// <summary>Exposure length per sub in seconds.</summary>
    public double ExposureLengthSec { get; set; }

    /// <summary>How many accepted subs you want to end up with.</summary>
    public int PlannedCount { get; set; }

    /// <summary>Total subs actually taken, accepted or not.</summary>
    public int AcquiredCount { get; set; }

    /// <summary>How many of those subs were accepted. This is the number used for the total integration time.</summary>
    public int AcceptedCount { get; set; }

    /// <summary>Camera gain setting for this filter/exposure combo.</summary>
    public int Gain { get; set; }

    /// <summary>Camera offset setting (black level).</summary>
    public int Offset { get; set; }

    /// <summary>Whether this set should avoid the Moon.</summary>
    public bool AvoidLunar { get; set; }

    /// <summary>
    /// Optional moon-avoidance profile for this set (null = no dedicated profile).
    /// </summary>
    public int? MoonAvoidanceProfileId { get; set; }
    public MoonAvoidanceProfile? MoonAvoidanceProfile { get; set; }

    /// <summary>Number of subs found on the remote side.</summary>
    public int RemoteAcquiredCount { get; set; }

    /// <summary>When RemoteAcquiredCount was last refreshed.</summary>
    public DateTime? RemoteScannedAt { get; set; }

    /// <summary>How many subs of this set have already been inspected.</summary>
    public int InspectedCount { get; set; }

    /// <summary>How many subs of this set are not yet synchronized.</summary>
    public int UnsyncedCount { get; set; }

    // Binning per axis.
    public int BinningX { get; set; } = 1;
    /// <summary>
    /// Binning is split into two axes here, whereas ExposurePlanItem stores it as one string such
    /// as "1x1".
    /// </summary>
    public int BinningY { get; set; } = 1;

    public string ReadoutMode { get; set; } = string.Empty;

    /// <summary>Whether this exposure set is enabled.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Local folder where the subs for this set live.</summary>
    public string SubsFolderPath { get; set; } = string.Empty;

    /// <summary>Folder of this set on the remote machine.</summary>
    public string RemoteFolderPath { get; set; } = string.Empty;

    /// <summary>Free-form notes for this set.</summary>
    public string Notes { get; set; } = string.Empty;  // e.g. "Sky is clear, moon not up until late"

    /// <summary>When this exposure set was created.</summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    // Totals for this exposure set (computed, not stored)
    public double TotalIntegrationSec => AcceptedCount * ExposureLengthSec;
}
