/*
 * Checks that the logbook database migrates to the current model and that the gallery, PlaneWave
 * telescope and moon profile seed steps add their rows once only. The first context migrates and
 * seeds. The second reads the gallery back with its related entities and records six table counts.
 * The third repeats the same migrate and seed calls, requires the counts to be unchanged, and then
 * checks the built-in moon profiles. Each phase opens a fresh context, so reads come from the
 * database rather than from entities the first context is tracking.
 */
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Views;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace JALVOTRO.AstroPM.Tests;

public class DataLayerTests
{
    [Fact]
    public void MigrateAndSeed_FillsGalleryOnce()
    {
        using (var db = new LogbookDbContext())
        {
            // Migration runs before seeding because the seed methods write to tables that must
            // already exist.
            db.Database.Migrate();
            Assert.Empty(db.Database.GetPendingMigrations());
            // Fails if the entity model has drifted from the latest migration snapshot, even when
            // every migration has been applied.
            Assert.False(db.Database.HasPendingModelChanges());
            GallerySeedData.SeedIfNeeded(db);
            GallerySeedData.SeedPlaneWaveTelescopesIfNeeded(db);
            GallerySeedData.SeedMoonProfilesIfNeeded(db);
        }

        int projects, sites, scopes, cameras, filters, sets;
        using (var db = new LogbookDbContext())
        {
            // The Include chain is what loads the navigations; without it ObservingSite, Telescope
            // and Camera would stay null and the NotNull checks below would fail.
            var gallery = db.Projects
                .Include(p => p.ObservingSite).Include(p => p.Telescope).Include(p => p.Camera)
                .Include(p => p.Panels).ThenInclude(m => m.ExposureSets).ThenInclude(es => es.Filter)
                .ToList();
            Assert.NotEmpty(gallery);
            Assert.All(gallery, p =>
            {
                Assert.NotNull(p.ObservingSite);
                Assert.NotNull(p.Telescope);
                Assert.NotNull(p.Camera);
            });
            Assert.Contains(gallery, p => p.Panels.SelectMany(m => m.ExposureSets).Any(es => es.Filter != null));
            Assert.Contains(db.Telescopes, t => t.Brand == "PlaneWave");
            (projects, sites, scopes, cameras, filters, sets) = (db.Projects.Count(), db.ObservingSites.Count(),
                db.Telescopes.Count(), db.Cameras.Count(), db.Filters.Count(), db.ExposureSets.Count());
        }

        using (var db = new LogbookDbContext())
        {
            db.Database.Migrate();
            GallerySeedData.SeedIfNeeded(db);
            GallerySeedData.SeedPlaneWaveTelescopesIfNeeded(db);
            GallerySeedData.SeedMoonProfilesIfNeeded(db);
            // Tuple equality compares all six counts at once, so any seed step that adds rows on a
            // second call fails here.
            Assert.Equal((projects, sites, scopes, cameras, filters, sets), (db.Projects.Count(), db.ObservingSites.Count(),
                db.Telescopes.Count(), db.Cameras.Count(), db.Filters.Count(), db.ExposureSets.Count()));
            // The built-in moon profiles, once each, strictest first.
            var builtIn = db.MoonAvoidanceProfiles.Where(p => p.IsBuiltIn).OrderByDescending(p => p.MoonSeparationDeg).ToList();
            // Sorting by MoonSeparationDeg descending puts the strictest first, and each built-in
            // name must appear exactly once in this order.
            Assert.Equal(new[] { "No Moon", "Strict", "Moderate", "Relaxed" }, builtIn.Select(p => p.Name));
            Assert.True(TierClassifier.IsNoMoonProfile(builtIn[0]));
            // Avoidance width must fall strictly from Strict to Moderate to Relaxed.
            Assert.True(builtIn[1].MoonAvoidanceWidthDays > builtIn[2].MoonAvoidanceWidthDays && builtIn[2].MoonAvoidanceWidthDays > builtIn[3].MoonAvoidanceWidthDays);
        }
    }
}
