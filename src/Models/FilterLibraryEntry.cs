/*
 * Holds reference data for one filter passband, and FilterLibraryRoot wraps a list of such entries
 * under Filters, the shape System.Text.Json reads, with the "_verified" and "_verifyNotes" keys
 * mapped by attribute. DisplayName builds the label that ToString also returns.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace JALVOTRO.AstroPM.Models;

/// <summary>
/// Filter passband reference entry (broadband/narrowband).
/// Pure reference data — no preference/camera knowledge.
/// </summary>
public class FilterLibraryEntry
{
    public string Name { get; set; } = "";
    public string Brand { get; set; } = "";
    public string Type { get; set; } = "";

    public double? BandwidthNm { get; set; }
    public double? CenterWavelengthNm { get; set; }

    public string? ColorHex { get; set; }
    public string? Notes { get; set; }

    public List<string>? Sources { get; set; }

    /// <summary>False = entry is labeled unverified in its display name.</summary>
    [JsonPropertyName("_verified")]
    public bool? Verified { get; set; }

    [JsonPropertyName("_verifyNotes")]
    public string? VerifyNotes { get; set; }

    public string DisplayName
    {
        get
        {
            var parts = new List<string>();
            // Blank brand or name is skipped, so no stray space appears; if both are blank the
            // label is empty.
            if (!string.IsNullOrWhiteSpace(Brand)) parts.Add(Brand);
            if (!string.IsNullOrWhiteSpace(Name)) parts.Add(Name);
            var label = string.Join(" ", parts);
            // A null Verified counts as verified; only an explicit false appends the suffix.
            return Verified == false ? label + "  (unverified)" : label;
        }
    }

    public override string ToString() => DisplayName;
}

public class FilterLibraryRoot
{
    /// <summary>
    /// Starts as an empty list, so JSON without a Filters key still gives an empty collection
    /// rather than null.
    /// </summary>
    public List<FilterLibraryEntry> Filters { get; set; } = new();
}
