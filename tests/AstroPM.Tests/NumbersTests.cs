/*
 * Checks user number parsing and sexagesimal normalisation. Point and comma decimals are both
 * accepted, while blanks, junk and NaN fail with a zero result. Rounded seconds carry into minutes
 * and hours, wrapping at 24 h but not at 90°. An H-alpha filter name written with the Greek letter
 * resolves to 656 nm, so calibration applies its colour term.
 */
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using Xunit;

namespace JALVOTRO.AstroPM.Tests;

public class NumbersTests
{
    [Theory]
    [InlineData("12.5", 12.5)]
    [InlineData(" 12,5 ", 12.5)]
    [InlineData("-0.25", -0.25)]
    [InlineData("1e3", 1000)]
    public void TryParseUser_AcceptsPointAndCommaDecimals(string text, double expected)
    {
        // " 12,5 " shows that surrounding blanks are trimmed and a single comma is read as the
        // decimal point.
        Assert.True(Numbers.TryParseUser(text, out var v));
        Assert.Equal(expected, v, 9);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("   ")]
    [InlineData("abc")]
    [InlineData("1,2,3")]
    [InlineData("NaN")]
    public void TryParseUser_RefusesBlanksAndJunk(string? text)
    {
        // On failure the out value must be 0, and the nullable helper must agree by returning
        // null.
        Assert.False(Numbers.TryParseUser(text, out var v));
        Assert.Equal(0, v);
        Assert.Null(UiHelpers.ParseNullableDoubleUserOrNull(text));
    }

    [Fact]
    public void NormalizeHms_CarriesRoundedSecondsIntoMinutesAndHours()
    {
        // 59.99 s rounds to 60.0 at one decimal, which carries into a minute and then an hour.
        int h = 5, m = 59; double s = 59.99;
        Numbers.NormalizeHms(ref h, ref m, ref s);
        Assert.Equal((6, 0, 0.0), (h, m, s));

        h = 23; m = 59; s = 59.96;
        Numbers.NormalizeHms(ref h, ref m, ref s);
        // 23:59:59.96 rounds up to 24:00:00 and wraps to 0 h.
        Assert.Equal((0, 0, 0.0), (h, m, s));

        h = 1; m = 2; s = 59.94;
        Numbers.NormalizeHms(ref h, ref m, ref s);
        // 59.94 rounds down to 59.9, so nothing carries.
        Assert.Equal((1, 2, 59.9), (h, m, s));
    }

    [Fact]
    public void NormalizeDms_CarriesIntoDegreesWithoutWrapping()
    {
        // A declination of -29° 59' 59.98" is passed as magnitudes; the sign stays with the caller.
        int d = 29, m = 59; double s = 59.98;
        Numbers.NormalizeDms(ref d, ref m, ref s);
        Assert.Equal((30, 0, 0.0), (d, m, s));

        d = 89; m = 59; s = 59.99;
        Numbers.NormalizeDms(ref d, ref m, ref s);
        // Degrees reach 90 and stay there instead of wrapping.
        Assert.Equal(90, d);
    }

    [Fact]
    public void FilterNames_ReadHAlphaWrittenWithTheGreekLetter_SoCalibrationAppliesItsColourTerm()
    {
        Assert.Equal(656, ExposureCalculator.FilterCenterNmByName("Hα"));
        // Two V = 10 stars of the same flux, an A0 and an M, calibrate to different Hα zero points.
        var a0 = new CalStar { VMag = 10, TempK = 9500, NetFluxAdu = 1000 };
        var m = new CalStar { VMag = 10, TempK = 3500, NetFluxAdu = 1000 };
        foreach (var star in new[] { a0, m })
            StarCalibration.Compute(star, ExposureCalculator.FilterCenterNmByName("Hα"), 1, 1);
        // The 9500 K and 3500 K stars must differ by more than 0.5 mag at the 656 nm centre.
        Assert.True(Math.Abs(m.ZeroPoint - a0.ZeroPoint) > 0.5);
    }
}
