using System.Collections.Generic;

namespace JALVOTRO.AstroPM.Models;

/// <summary>
/// Named set of moon-avoidance settings.
/// </summary>
public class MoonAvoidanceProfile
{
    public int Id { get; set; }
    
    /// <summary>
    /// Human-readable name for this avoidance profile, e.g. "Strict (Full Moon)",
    /// "Light Avoidance".
    /// </summary>
    public string Name { get; set; } = string.Empty;
    
    /// <summary>
    /// Optional description of what the profile represents.
    /// </summary>
    public string Description { get; set; } = string.Empty;
    
    /// <summary>
    /// Minimum separation in degrees between target and moon.
    /// </summary>
    public double MoonSeparationDeg { get; set; } = 60.0;
    
    /// <summary>
    /// Width in days of the avoidance window around full moon.
    /// </summary>
    public double MoonAvoidanceWidthDays { get; set; } = 7.0;
    
    /// <summary>
    /// Minimum moon altitude in degrees.
    /// </summary>
    public double MoonMinAltitude { get; set; } = -15.0;
    
    /// <summary>
    /// Maximum moon altitude in degrees.
    /// </summary>
    public double MoonMaxAltitude { get; set; } = 5.0;
    
    /// <summary>
    /// Maximum allowed moon illumination (0-100%).
    /// </summary>
    public double MaxMoonIlluminationPct { get; set; } = 40.0;
    
    /// <summary>
    /// Whether this is a built-in default profile.
    /// </summary>
    public bool IsBuiltIn { get; set; } = false;
    
    /// <summary>
    /// Multiplier applied to <see cref="MoonSeparationDeg"/> when the
    /// separation threshold is relaxed.
    /// </summary>
    public double MoonRelaxScale { get; set; }

    /// <summary>When this profile was created.</summary>
    public System.DateTime CreatedAt { get; set; } = System.DateTime.UtcNow;

    public override string ToString() => Name;

    // Navigation properties
    public ICollection<ExposureSet> ExposureSets { get; set; } = new List<ExposureSet>();
}
