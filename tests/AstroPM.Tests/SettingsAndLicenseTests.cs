/*
 * Checks that the settings getters read values whether a row was added straight to AppSettings or
 * saved through SaveSettings. It also checks that failed licence activations leave no licence
 * stored, and that a stored licence past its expiry fails every check. All tests in a run share
 * one data folder, set once by TestEnvironment, and the assembly runs its tests one at a time.
 * Anything a test saves stays visible to later tests unless the test removes it.
 */
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using JALVOTRO.AstroPM.Views;
using Xunit;

namespace JALVOTRO.AstroPM.Tests;

public class SettingsAndLicenseTests
{
    [Fact]
    public void SettingsGetters_ReturnWhatThePageAndTheWizardSaved()
    {
        // The context is saved and disposed before any getter runs, so the getters must read the
        // rows back from the database.
        using (var db = TestEnvironment.OpenDb())
        {
            // The wizard's own keys.
            db.AppSettings.Add(new AppSetting { Key = "Settings_AstapExePath", Value = @"C:\astap\astap.exe" });
            db.AppSettings.Add(new AppSetting { Key = "Settings_StellariumPort", Value = "8090" });
            db.SaveChanges();
        }
        Assert.Equal(@"C:\astap\astap.exe", SettingsPanel.GetAstapPath());
        Assert.True(SettingsPanel.IsStellariumConfigured());
        // A missing CCD Inspector path reads as null, while a missing Stellarium password reads as
        // an empty string. The two getters treat absence differently.
        Assert.Null(SettingsPanel.GetCcdInspectorPath());
        Assert.Equal("", SettingsPanel.GetStellariumPassword());
        Assert.False(SettingsPanel.IsSyncActiveOnlyEnabled);

        // SaveSettings takes key/value tuples. Saving an empty port makes GetStellariumPort return
        // null and IsStellariumConfigured false, so an empty value counts as unset.
        SettingsPanel.SaveSettings(new[]
        {
            (SettingsPanel.CcdInspectorPathKey, @"C:\ci\CCDInspector.exe"),
            (SettingsPanel.StellariumPortKey, ""),
            (SettingsPanel.StellariumPasswordKey, "secret"),
            (SettingsPanel.SyncActiveOnlyKey, "true"),
        });
        Assert.Equal(@"C:\ci\CCDInspector.exe", SettingsPanel.GetCcdInspectorPath());
        Assert.Null(SettingsPanel.GetStellariumPort());
        Assert.False(SettingsPanel.IsStellariumConfigured());
        Assert.Equal("secret", SettingsPanel.GetStellariumPassword());
        Assert.True(SettingsPanel.IsSyncActiveOnlyEnabled);
    }

    /// <summary>
    /// The three keys fail at successive stages: an empty key, then a bad format, then a
    /// well-formed key that cannot reach the server because TestEnvironment routes HTTP through a
    /// proxy on a closed local port.
    /// </summary>
    [Theory]
    [InlineData("", "Please enter a license key.")]
    [InlineData("not-a-key", "Invalid license key format")]
    [InlineData("ASTROPM-ABCD-EFGH-IJKL", "Unable to reach license server")]
    public async Task ActivateLicense_RefusesAndStoresNothing(string key, string expectedMessage)
    {
        // Opening and disposing a context only applies the migrations, so the licence service
        // finds the schema.
        using (TestEnvironment.OpenDb()) { }
        var (success, message, expires) = await LicenseService.ActivateLicense(key, "Ann", "ann@example.org");
        Assert.False(success);
        Assert.Contains(expectedMessage, message);
        Assert.Null(expires);
        Assert.Null(LicenseService.GetLicenseKey());
        Assert.False(LicenseService.IsLicenseValid());
    }

    [Fact]
    public void LicenseCheck_FailsWithoutAStoredLicenceAndAfterExpiry()
    {
        using (TestEnvironment.OpenDb()) { }
        Assert.False(LicenseService.IsLicenseValid());
        Assert.False(LicenseService.CheckLicenseOnStartup());

        using (var db = TestEnvironment.OpenDb())
        {
            // The status says Valid and the last check is now, but the expiry is a day past. The
            // checks below must therefore go by the expiry date, not by the stored status.
            db.AppSettings.AddRange(
                new AppSetting { Key = "License_Key", Value = "ASTROPM-ABCD-EFGH-IJKL" },
                new AppSetting { Key = "License_Status", Value = "Valid" },
                new AppSetting { Key = "License_ExpiresUtc", Value = DateTime.UtcNow.AddDays(-1).ToString("O") },
                new AppSetting { Key = "License_LastCheck", Value = DateTime.UtcNow.ToString("O") });
            db.SaveChanges();
        }
        // The finally block removes the licence, so later tests in the shared database start
        // without one.
        try
        {
            Assert.False(LicenseService.IsLicenseValid());
            Assert.False(LicenseService.CheckLicenseOnStartup());
            Assert.Equal("Expired", LicenseService.GetStatusCategory());
        }
        finally { LicenseService.RemoveLicense(); }
    }
}
