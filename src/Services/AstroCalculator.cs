using JALVOTRO.AstroPM.Models;

namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// The program's astronomy: positions of the Sun and Moon from standard low-precision formulas
/// (about 0.01° for the Sun and 0.3° for the Moon), altitudes through local sidereal time, the
/// Moon's phase, the moon-avoidance rule and the yearly visibility of a target. Longitudes are
/// east-positive degrees, times are UTC.
/// </summary>
public static class AstroCalculator
{
    /// <summary>Mean length of the lunar phase cycle, in days.</summary>
    public const double SynodicMonthDays = 29.530588853;

    private const double Deg = Math.PI / 180.0;

    // ── Time ──

    /// <summary>Days since J2000.0 (2000-01-01 12:00 UTC).</summary>
    private static double DaysSinceJ2000(DateTime utc) =>
        (DateTime.SpecifyKind(utc, DateTimeKind.Utc) - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays;

    /// <summary>Local sidereal time in degrees at an east-positive longitude.</summary>
    private static double LocalSiderealDeg(DateTime utc, double lonDeg) =>
        Norm360(280.46061837 + 360.98564736629 * DaysSinceJ2000(utc) + lonDeg);

    private static double Norm360(double a) => ((a % 360.0) + 360.0) % 360.0;

    private static double ObliquityDeg(double n) => 23.439 - 0.0000004 * n;

    // ── Positions ──

    /// <summary>The Sun's ecliptic longitude and its RA/Dec, degrees.</summary>
    private static (double Lambda, double RaDeg, double DecDeg) Sun(DateTime utc)
    {
        double n = DaysSinceJ2000(utc);
        double l = 280.460 + 0.9856474 * n;
        double g = (357.528 + 0.9856003 * n) * Deg;
        double lambda = Norm360(l + 1.915 * Math.Sin(g) + 0.020 * Math.Sin(2 * g));
        var (ra, dec) = EclipticToEquatorial(lambda, 0, ObliquityDeg(n));
        return (lambda, ra, dec);
    }

    /// <summary>The Moon's geocentric ecliptic longitude, RA/Dec (degrees) and horizontal parallax.</summary>
    private static (double Lambda, double RaDeg, double DecDeg, double ParallaxDeg) Moon(DateTime utc)
    {
        double n = DaysSinceJ2000(utc);
        double t = n / 36525.0;
        double S(double a) => Math.Sin(a * Deg);
        double C(double a) => Math.Cos(a * Deg);
        double lambda = Norm360(218.32 + 481267.881 * t
            + 6.29 * S(135.0 + 477198.87 * t) - 1.27 * S(259.3 - 413335.36 * t)
            + 0.66 * S(235.7 + 890534.22 * t) + 0.21 * S(269.9 + 954397.74 * t)
            - 0.19 * S(357.5 + 35999.05 * t) - 0.11 * S(186.5 + 966404.03 * t));
        double beta = 5.13 * S(93.3 + 483202.02 * t) + 0.28 * S(228.2 + 960400.89 * t)
            - 0.28 * S(318.3 + 6003.15 * t) - 0.17 * S(217.6 - 407332.21 * t);
        double parallax = 0.9508 + 0.0518 * C(135.0 + 477198.87 * t) + 0.0095 * C(259.3 - 413335.36 * t)
            + 0.0078 * C(235.7 + 890534.22 * t) + 0.0028 * C(269.9 + 954397.74 * t);
        var (ra, dec) = EclipticToEquatorial(lambda, beta, ObliquityDeg(n));
        return (lambda, ra, dec, parallax);
    }

    private static (double RaDeg, double DecDeg) EclipticToEquatorial(double lambdaDeg, double betaDeg, double epsDeg)
    {
        double l = lambdaDeg * Deg, b = betaDeg * Deg, e = epsDeg * Deg;
        double ra = Math.Atan2(Math.Sin(l) * Math.Cos(e) - Math.Tan(b) * Math.Sin(e), Math.Cos(l));
        double dec = Math.Asin(Math.Sin(b) * Math.Cos(e) + Math.Cos(b) * Math.Sin(e) * Math.Sin(l));
        return (Norm360(ra / Deg), dec / Deg);
    }

    /// <summary>Altitude (degrees) of an RA/Dec position seen from a place at a time.</summary>
    private static double Altitude(DateTime utc, double raDeg, double decDeg, double latDeg, double lonDeg)
    {
        double h = (LocalSiderealDeg(utc, lonDeg) - raDeg) * Deg;
        double lat = latDeg * Deg, dec = decDeg * Deg;
        double sinAlt = Math.Sin(lat) * Math.Sin(dec) + Math.Cos(lat) * Math.Cos(dec) * Math.Cos(h);
        return Math.Asin(Math.Clamp(sinAlt, -1, 1)) / Deg;
    }

    /// <summary>Angular distance (degrees) between two RA/Dec positions given in degrees.</summary>
    private static double Separation(double ra1, double dec1, double ra2, double dec2)
    {
        double c = Math.Sin(dec1 * Deg) * Math.Sin(dec2 * Deg)
                   + Math.Cos(dec1 * Deg) * Math.Cos(dec2 * Deg) * Math.Cos((ra1 - ra2) * Deg);
        return Math.Acos(Math.Clamp(c, -1, 1)) / Deg;
    }

    // ── Public API ──

    /// <summary>
    /// A site's wall-clock time as UTC. Unlike <see cref="TimeZoneInfo.ConvertTimeToUtc(DateTime, TimeZoneInfo)"/>
    /// it cannot throw: a time in the hour skipped when the clocks go forward gives the instant just
    /// after the change, and every time that exists gives the same UTC.
    /// </summary>
    public static DateTime SiteTimeToUtc(DateTime siteTime, TimeZoneInfo tz)
    {
        // Unspecified, so GetUtcOffset reads the time in tz and not as machine-local.
        var t = DateTime.SpecifyKind(siteTime, DateTimeKind.Unspecified);
        return DateTime.SpecifyKind(t - tz.GetUtcOffset(t), DateTimeKind.Utc);
    }

    /// <summary>The Sun's altitude in degrees.</summary>
    public static double SunAltitudeAtTime(DateTime utc, double lat, double lon)
    {
        var s = Sun(utc);
        return Altitude(utc, s.RaDeg, s.DecDeg, lat, lon);
    }

    /// <summary>The altitude in degrees of a target (RA in hours, Dec in degrees).</summary>
    public static double TargetAltitudeAtTime(DateTime utc, double raHours, double decDeg, double lat, double lon) =>
        Altitude(utc, raHours * 15.0, decDeg, lat, lon);

    /// <summary>The Moon's topocentric altitude in degrees at the given instant (callers pass local midnight or the time of interest).</summary>
    public static double MoonAltitudeAtMidnight(DateTime utc, double lat, double lon)
    {
        var m = Moon(utc);
        double geo = Altitude(utc, m.RaDeg, m.DecDeg, lat, lon);
        return geo - m.ParallaxDeg * Math.Cos(geo * Deg);
    }

    /// <summary>The angle in degrees between the Moon and a target (RA in hours, Dec in degrees).</summary>
    public static double MoonTargetSeparation(DateTime utc, double raHours, double decDeg, double lonDeg)
    {
        var m = Moon(utc);
        return Separation(m.RaDeg, m.DecDeg, raHours * 15.0, decDeg);
    }

    /// <summary>The illuminated fraction of the Moon's disc, 0–100 %.</summary>
    public static double MoonIllumination(DateTime utc)
    {
        var s = Sun(utc);
        var m = Moon(utc);
        double elongation = Separation(s.RaDeg, s.DecDeg, m.RaDeg, m.DecDeg);
        return 100.0 * (1 - Math.Cos(elongation * Deg)) / 2.0;
    }

    /// <summary>Days between the instant and the nearest full moon, 0 to half a cycle.</summary>
    public static double DaysFromFullMoon(DateTime utc)
    {
        double age = Norm360(Moon(utc).Lambda - Sun(utc).Lambda) / 360.0 * SynodicMonthDays;
        return Math.Abs(age - SynodicMonthDays / 2.0);
    }

    /// <summary>
    /// The Moon–target separation (degrees) that the moon-avoidance rule asks for: the
    /// constraints' separation at full moon, falling as SEP / (1 + (d / WIDTH)²) with d the days
    /// from full moon, so it is half of it WIDTH days away. With the Moon below MinMoonAltitude
    /// nothing is required. With a relax scale, a Moon below MaxMoonAltitude asks for less:
    /// the separation drops by the scale per degree below MaxMoonAltitude and the width narrows
    /// in proportion to the Moon's height above MinMoonAltitude.
    /// </summary>
    public static double RequiredMoonSeparation(DateTime utc, double moonAltDeg, ObservingConstraints c)
    {
        if (moonAltDeg < c.MinMoonAltitude) return 0;
        double sep = c.MinMoonSeparationDeg;
        double width = c.MoonAvoidanceWidthDays;
        if (c.MoonRelaxScale > 0 && moonAltDeg < c.MaxMoonAltitude)
        {
            double range = c.MaxMoonAltitude - c.MinMoonAltitude;
            sep = Math.Max(0, sep + c.MoonRelaxScale * (moonAltDeg - c.MaxMoonAltitude));
            if (range > 0) width = Math.Max(0.1, width * Math.Max(0, (moonAltDeg - c.MinMoonAltitude) / range));
        }
        if (width <= 0) width = 0.1;
        double d = DaysFromFullMoon(utc);
        return sep / (1 + d * d / (width * width));
    }

    /// <summary>
    /// Whether the Moon leaves a target usable: with avoidance on, when the Moon is at or below
    /// MaxMoonAltitude or far enough by <see cref="RequiredMoonSeparation"/>; without it, when the
    /// Moon is down or no brighter than MaxMoonIlluminationPct.
    /// </summary>
    private static bool MoonAllows(DateTime utc, double moonAlt, double moonSep, double illumPct, ObservingConstraints c)
    {
        if (c.MoonAvoidanceEnabled)
            return moonAlt <= c.MaxMoonAltitude || moonSep >= RequiredMoonSeparation(utc, moonAlt, c);
        return moonAlt < 0 || illumPct <= c.MaxMoonIlluminationPct;
    }

    /// <summary>
    /// One <see cref="VisibilityData"/> per night for 366 nights from <paramref name="start"/>
    /// (a local date at the site): each night runs from local noon to the next noon in
    /// 10-minute steps.
    /// </summary>
    public static VisibilityData[] CalculateYearlyVisibility(DateTime start, double ra, double dec,
        double lat, double lon, string tzId, ObservingConstraints constraints)
    {
        TimeZoneInfo? tz = null;
        try { if (!string.IsNullOrWhiteSpace(tzId)) tz = TimeZoneInfo.FindSystemTimeZoneById(tzId); } catch { }
        const double step = 10.0 / 60.0;
        var result = new VisibilityData[366];
        for (int day = 0; day < result.Length; day++)
        {
            var localNoon = DateTime.SpecifyKind(start.Date.AddDays(day).AddHours(12), DateTimeKind.Unspecified);
            DateTime noonUtc = tz != null
                ? TimeZoneInfo.ConvertTimeToUtc(localNoon, tz)
                : DateTime.SpecifyKind(localNoon.AddHours(-lon / 15.0), DateTimeKind.Utc);

            var v = new VisibilityData { Date = localNoon.Date, TargetMaxAltDeg = double.MinValue };
            double maxAltAll = double.MinValue;
            for (int i = 0; i < 144; i++)
            {
                var t = noonUtc.AddMinutes(i * 10);
                double sunAlt = SunAltitudeAtTime(t, lat, lon);
                double targetAlt = TargetAltitudeAtTime(t, ra, dec, lat, lon);
                maxAltAll = Math.Max(maxAltAll, targetAlt);
                if (sunAlt < 0) v.TargetMaxAltDeg = Math.Max(v.TargetMaxAltDeg, targetAlt);
                if (sunAlt >= constraints.SunAltitudeThreshold) continue;

                double moonAlt = MoonAltitudeAtMidnight(t, lat, lon);
                v.DarkHours += step;
                if (moonAlt < 0) v.MoonlessHours += step;
                if (targetAlt < constraints.MinTargetAltitude) continue;
                v.TargetAboveMinAltHours += step;
                v.UsableHoursNoMoon += step;
                if (MoonAllows(t, moonAlt, MoonTargetSeparation(t, ra, dec, lon), MoonIllumination(t), constraints))
                    v.UsableHours += step;
            }
            if (v.TargetMaxAltDeg == double.MinValue) v.TargetMaxAltDeg = maxAltAll;
            var midnight = noonUtc.AddHours(12);
            v.MoonIlluminationPct = MoonIllumination(midnight);
            v.MoonSeparationDeg = MoonTargetSeparation(midnight, ra, dec, lon);
            result[day] = v;
        }
        return result;
    }
}
