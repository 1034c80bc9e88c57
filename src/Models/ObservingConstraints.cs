namespace JALVOTRO.AstroPM.Models;

/// <summary>
/// Observing constraint parameters for night quality calculation.
/// </summary>
public class ObservingConstraints
{
    /// <summary>Whether moon-aware constraints are enabled globally. Default: false.</summary>
    public bool MoonAvoidanceEnabled { get; set; } = false;

    /// <summary>
    /// Unlike the other parameters this has no explicit default, so a new instance starts at 0.
    /// </summary>
    public double MoonRelaxScale { get; set; }

    /// <summary>Sun altitude threshold for dark time (degrees). Default: -18 (astronomical twilight).</summary>
    public double SunAltitudeThreshold { get; set; } = -18.0;

    /// <summary>Minimum target altitude when up (degrees). Default: 30.</summary>
    public double MinTargetAltitude { get; set; } = 30.0;

    /// <summary>Maximum moon illumination percentage before moon-free count. Default: 40.</summary>
    public double MaxMoonIlluminationPct { get; set; } = 40.0;

    /// <summary>Minimum moon separation from target in degrees. Default: 60.</summary>
    public double MinMoonSeparationDeg { get; set; } = 60.0;

    /// <summary>Maximum moon altitude for hard moon gate (degrees). Default: 5.</summary>
    public double MaxMoonAltitude { get; set; } = 5.0;

    /// <summary>Minimum moon altitude for hard moon gate (degrees). Default: -15.</summary>
    public double MinMoonAltitude { get; set; } = -15.0;

    /// <summary>Saturating ramp width for soft moon penalty (days). Default: 7.</summary>
    public double MoonAvoidanceWidthDays { get; set; } = 7.0;

    /// <summary>Minimum hours above MinTargetAltitude (usable hours) required for a target
    /// to be schedulable that night. Default: 1.0.</summary>
    public double MinTimeOnTargetHrs { get; set; } = 1.0;
}
