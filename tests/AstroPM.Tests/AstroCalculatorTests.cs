using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using Xunit;

namespace JALVOTRO.AstroPM.Tests;

public class AstroCalculatorTests
{
    private static DateTime Utc(int y, int mo, int d, int h = 0, int mi = 0) => new(y, mo, d, h, mi, 0, DateTimeKind.Utc);

    [Fact]
    public void SunAltitude_AtGreenwichOnTheJuneSolsticeNoon_IsColatitudePlusObliquity()
    {
        // 2024-06-20 12:02 UTC is close to solar noon at Greenwich: 90 − 51.48 + 23.44 ≈ 61.96°.
        Assert.InRange(AstroCalculator.SunAltitudeAtTime(Utc(2024, 6, 20, 12, 2), 51.4769, 0), 61.5, 62.2);
        // Midnight at the same place: the Sun is 90 − 51.48 − 23.44 ≈ 15° below the horizon.
        Assert.InRange(AstroCalculator.SunAltitudeAtTime(Utc(2024, 6, 21, 0, 2), 51.4769, 0), -15.5, -14.5);
    }

    [Fact]
    public void TargetAltitude_AtUpperCulmination_Is90MinusLatitudeMinusDeclination()
    {
        // Vega (RA 18h36m56s, Dec +38°47') seen from latitude 45°N: find its highest point over a day.
        double ra = 18 + 36 / 60.0 + 56 / 3600.0, dec = 38.7837, lat = 45.0, lon = -118.8;
        double best = double.MinValue;
        for (int m = 0; m < 24 * 60; m++)
            best = Math.Max(best, AstroCalculator.TargetAltitudeAtTime(Utc(2025, 3, 1).AddMinutes(m), ra, dec, lat, lon));
        Assert.Equal(90 - Math.Abs(lat - dec), best, 1);
    }

    [Fact]
    public void MoonIllumination_IsFullAndNewAtKnownPhases()
    {
        Assert.True(AstroCalculator.MoonIllumination(Utc(2024, 4, 23, 23, 49)) > 99);   // full moon
        Assert.True(AstroCalculator.MoonIllumination(Utc(2024, 4, 8, 18, 21)) < 1);     // new moon (solar eclipse)
        Assert.InRange(AstroCalculator.MoonIllumination(Utc(2024, 4, 15, 19, 13)), 40, 60); // first quarter
        Assert.True(AstroCalculator.DaysFromFullMoon(Utc(2024, 4, 23, 23, 49)) < 0.5);
    }

    [Fact]
    public void MoonTargetSeparation_OfATargetAtTheMoonsOwnPosition_IsNearZero()
    {
        // During the total solar eclipse of 2024-04-08 the Moon stood in front of the Sun, so a
        // target placed at the Sun's position is at the Moon's.
        var t = Utc(2024, 4, 8, 18, 18);
        double raSunHours = 1 + 9 / 60.0 + 50 / 3600.0, decSun = 7.58;
        Assert.True(AstroCalculator.MoonTargetSeparation(t, raSunHours, decSun, 0) < 1.0);
        Assert.InRange(AstroCalculator.MoonTargetSeparation(t, raSunHours + 12, -decSun, 0), 179, 180);
    }

    [Fact]
    public void RequiredMoonSeparation_PeaksAtFullMoon_HalvesOneWidthAway_AndVanishesBelowTheAltitudeLimit()
    {
        var c = new ObservingConstraints { MinMoonSeparationDeg = 60, MoonAvoidanceWidthDays = 7, MinMoonAltitude = -15, MaxMoonAltitude = 5 };
        var full = Utc(2024, 4, 23, 23, 49);
        Assert.InRange(AstroCalculator.RequiredMoonSeparation(full, 30, c), 59.5, 60);
        Assert.InRange(AstroCalculator.RequiredMoonSeparation(full.AddDays(7), 30, c), 27, 33);
        Assert.True(AstroCalculator.RequiredMoonSeparation(Utc(2024, 4, 8, 18, 21), 30, c) < 12);
        Assert.Equal(0, AstroCalculator.RequiredMoonSeparation(full, -20, c));

        // With a relax scale a low Moon asks for less than a high one.
        c.MoonRelaxScale = 2;
        Assert.True(AstroCalculator.RequiredMoonSeparation(full, 0, c) < AstroCalculator.RequiredMoonSeparation(full, 30, c));
    }

    [Fact]
    public void YearlyVisibility_CircumpolarTargetIsAlwaysUp_SouthernTargetNeverRises()
    {
        var c = new ObservingConstraints();
        var polaris = AstroCalculator.CalculateYearlyVisibility(new DateTime(2025, 1, 1), 2.53, 89.26, 45, -118.8, "America/Los_Angeles", c);
        Assert.Equal(366, polaris.Length);
        Assert.Equal(new DateTime(2025, 1, 1), polaris[0].Date);
        Assert.All(polaris, v =>
        {
            Assert.InRange(v.TargetMaxAltDeg, 44, 46.5);
            Assert.Equal(v.DarkHours, v.TargetAboveMinAltHours, 6);
            Assert.InRange(v.UsableHours, 0, v.UsableHoursNoMoon + 1e-9);
        });
        Assert.True(polaris[0].DarkHours > polaris[170].DarkHours);   // long winter nights, short summer ones

        var southern = AstroCalculator.CalculateYearlyVisibility(new DateTime(2025, 1, 1), 6.4, -70, 45, -118.8, "America/Los_Angeles", c);
        Assert.All(southern, v =>
        {
            Assert.True(v.TargetMaxAltDeg < 0);
            Assert.Equal(0, v.TargetAboveMinAltHours);
            Assert.Equal(0, v.UsableHours);
        });
    }

    [Fact]
    public void YearlyVisibility_DarkHoursFollowTheTwilightLimit_AndUsableHoursTheMoonRule()
    {
        // The full-moon night of 2024-04-23 on the equator, the target beside the Moon (antisolar point).
        VisibilityData Night(ObservingConstraints c) =>
            AstroCalculator.CalculateYearlyVisibility(new DateTime(2024, 4, 23), 14.1, -12.6, 0, 0, "", c)[0];
        var astronomical = Night(new ObservingConstraints());
        Assert.True(Night(new ObservingConstraints { SunAltitudeThreshold = -12 }).DarkHours > astronomical.DarkHours + 0.3);

        var avoiding = Night(new ObservingConstraints { MoonAvoidanceEnabled = true });
        Assert.True(avoiding.UsableHoursNoMoon > 4);
        Assert.True(avoiding.UsableHours < avoiding.UsableHoursNoMoon - 3);
        var anyMoon = Night(new ObservingConstraints { MaxMoonIlluminationPct = 100 });
        Assert.Equal(anyMoon.UsableHoursNoMoon, anyMoon.UsableHours, 6);
    }
}
