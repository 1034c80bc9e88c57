namespace JALVOTRO.AstroPM.Models;

/// <summary>
/// A piece of astrophotography equipment that can be part of a rig
/// (cameras, mounts, filters, flats panels, focusers, etc.)
/// </summary>
public class Accessory
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Brand { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;

    /// <summary>
    /// Category: Camera, Mount, Filter, Flats Panel, Focuser,
    /// Autofocuser, Flip, Rotator, Computer, Tablet
    /// </summary>
    public string Category { get; set; } = string.Empty;

    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the UTC time at construction, so a new accessory gets a creation time without
    /// the caller setting one.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
