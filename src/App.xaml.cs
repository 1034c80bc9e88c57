using System.Windows;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Services;
using JALVOTRO.AstroPM.Views;
using Microsoft.EntityFrameworkCore;

namespace JALVOTRO.AstroPM
{
    /// <summary>
    /// The program's start: prepares the database, applies the theme, checks the licence, runs the
    /// first-start wizard when it has not been completed, then shows the main window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            using (var db = new LogbookDbContext())
            {
                db.Database.Migrate();
                // Gallery first: the PlaneWave seed skips telescopes the gallery already added.
                GallerySeedData.SeedIfNeeded(db);
                GallerySeedData.SeedPlaneWaveTelescopesIfNeeded(db);
                GallerySeedData.SeedMoonProfilesIfNeeded(db);
            }

            ThemeManager.Initialize();

            bool licensed = LicenseService.CheckLicenseOnStartup();
            AppLog.Log("App", $"Startup: licence valid = {licensed}");

            if (!IsQuickSetupCompleted())
                new QuickSetupWizard().ShowDialog();

            var main = new MainWindow();
            MainWindow = main;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            main.Show();
        }

        private static bool IsQuickSetupCompleted()
        {
            using var db = new LogbookDbContext();
            return db.AppSettings.FirstOrDefault(s => s.Key == QuickSetupWizard.CompletedKey)?.Value == "true";
        }
    }
}
