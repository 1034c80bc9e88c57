namespace JALVOTRO.AstroPM.Models;

/// <summary>
/// Computed visibility data for one target on one night, given a specific date/location/constraints.
/// All altitude values are in degrees.
/// </summary>
public class VisibilityData
{
    /// <summary>Date for which visibility was computed.</summary>
    public DateTime Date { get; set; }

    /// <summary>Moon illumination as a percentage (0-100).</summary>
    public double MoonIlluminationPct { get; set; }

    /// <summary>Maximum altitude of the target during this night (degrees).
    /// May be negative if the target never rises (below horizon all night).</summary>
    public double TargetMaxAltDeg { get; set; }

    /// <summary>Hours of darkness during this night (Sun below SunAltitudeThreshold).</summary>
    public double DarkHours { get; set; }

    /// <summary>Hours that are both dark and moon-free.</summary>
    public double MoonlessHours { get; set; }

    /// <summary>Hours where target is above MinTargetAltitude during darkness.</summary>
    public double TargetAboveMinAltHours { get; set; }

    /// <summary>Usable hours: target at/above MinTargetAltitude AND dark AND moon-free.</summary>
    public double UsableHours { get; set; }

    /// <summary>Usable hours without moon restriction.</summary>
    public double UsableHoursNoMoon { get; set; }

    /// <summary>Angular separation between target and moon (degrees).</summary>
    public double MoonSeparationDeg { get; set; }
}
