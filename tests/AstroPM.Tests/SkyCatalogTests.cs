/*
 * Checks object lookup in the deep-sky catalog, the embedded Messier, Caldwell and popular tables,
 * and horizon-file parsing. Search returns designations and common names in one ranked list,
 * capped at the requested count.
 */
using JALVOTRO.AstroPM.Services;
using Xunit;

namespace JALVOTRO.AstroPM.Tests;

public class SkyCatalogTests
{
    [Fact]
    public void DsoCatalog_FindsByDesignationAndCommonName_AndStopsAtTheCount()
    {
        Assert.Equal("M 31", DsoCatalog.Search("m31", 10)[0]);
        // A query by NGC number returns the Caldwell designation that the catalog holds for that
        // object.
        Assert.Equal("C 14", DsoCatalog.Search("NGC 869", 10)[0]);
        Assert.Equal("M 31", DsoCatalog.Search("NGC 224", 10)[0]);      // not NGC 2244
        Assert.Contains("Andromeda Galaxy", DsoCatalog.Search("androm", 10));
        Assert.Contains("Orion Nebula", DsoCatalog.Search("Orion", 10));
        // The count caps the list: a query of a single letter matches many entries, but only five
        // come back.
        Assert.Equal(5, DsoCatalog.Search("M", 5).Count);
        // A query of only whitespace gives an empty list rather than matching everything.
        Assert.Empty(DsoCatalog.Search("   ", 10));
        Assert.Empty(DsoCatalog.Search("no such object", 10));
    }

    [Fact]
    public void EmbeddedCatalogs_GiveTheObjectsWithTheirCoordinates()
    {
        var messier = EmbeddedDeepSkyCatalogs.GetAll("catMessier");
        var caldwell = EmbeddedDeepSkyCatalogs.GetAll("catCaldwell");
        Assert.Equal(110, messier.Length);
        Assert.Equal(109, caldwell.Length);
        var m42 = messier.Single(e => e.Name == "M 42");
        Assert.Equal(83.85, m42.RaDeg, 1);      // 05h 35.4m
        Assert.Equal(-5.45, m42.DecDeg, 1);     // −05° 27′
        Assert.Equal(85, m42.SizeArcmin);
        Assert.Equal(-72.083, caldwell.Single(e => e.Name == "C 106").DecDeg, 2);
        Assert.All(EmbeddedDeepSkyCatalogs.GetAll("catPopular"), e => Assert.NotEqual("", e.CommonName));
        Assert.True(EmbeddedDeepSkyCatalogs.IsSupported("catCaldwell"));
        Assert.False(EmbeddedDeepSkyCatalogs.IsSupported("catNGC"));
    }

    [Fact]
    public void HorizonProfile_ParsesAHorizonFileIntoTheArrayThePanelSends()
    {
        // Lines starting with # or ; and unparsable lines are skipped. Space, comma and tab all
        // separate fields, and -90 becomes 270. The second entry at 90 (30) replaces the first
        // (25.5), and the output is sorted by azimuth.
        var profile = HorizonProfile.Parse("# my horizon\n0 20\n90,25.5\n; note\n-90\t10\n180 15\n90 30\nbad line\n");
        Assert.NotNull(profile);
        Assert.Equal("[[0,20],[90,30],[180,15],[270,10]]", profile!.ToJsArray());
        Assert.Equal(15, profile.AltitudeAt(315), 6);     // halfway between 270° (10) and 360° = 0° (20)
        // This lies halfway between 0° (20) and 90° (30), which gives 25.
        Assert.Equal(25, profile.AltitudeAt(45), 6);
        // A single point, or no points at all, yields null instead of a profile.
        Assert.Null(HorizonProfile.Parse("45 10"));
        Assert.Null(HorizonProfile.Parse(""));
    }
}
