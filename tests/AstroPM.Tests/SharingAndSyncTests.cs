/*
 * Checks project sharing and two helpers. A seeded project with panels, exposure sets, filters and
 * a new moon-avoidance profile is exported, then imported into a fresh database that already holds
 * a same-named filter on another telescope. The import must rebuild the plan and tie every filter
 * to its own telescope, and a second import must reuse that equipment. The scanner test lays out
 * frame files and a rejected subfolder on disk. The cloud test checks that sync calls without a
 * token fail with the same message.
 */
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace JALVOTRO.AstroPM.Tests;

public class SharingAndSyncTests
{
    [Fact]
    public void SharedProject_ExportThenImportIntoFreshDatabase_BringsPlanBackAndMatchesExistingEquipment()
    {
        // The name takes the service's own extension, and the Guid keeps runs apart.
        var shareFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + SharedProjectService.ShareFileExtension);
        int projectId, panels, sets;
        string[] filterNames;
        using (var db = TestEnvironment.OpenDb())
        {
            GallerySeedData.SeedIfNeeded(db);
            // AsEnumerable moves the filtering into memory, because the predicate walks loaded
            // collections. The chosen project needs a telescope and a filtered exposure set so the
            // filter checks below have data.
            var project = db.Projects.Include(p => p.Telescope).Include(p => p.Panels).ThenInclude(m => m.ExposureSets).ThenInclude(es => es.Filter)
                .AsEnumerable().First(p => p.Telescope != null && p.Panels.SelectMany(m => m.ExposureSets).Any(es => es.Filter != null));
            var profile = new MoonAvoidanceProfile { Name = "Narrowband 30°", MoonSeparationDeg = 30 };
            // Giving one exposure set a new profile puts a moon-avoidance profile into the export
            // so its import can be checked.
            project.Panels.SelectMany(m => m.ExposureSets).First().MoonAvoidanceProfile = profile;
            db.SaveChanges();
            projectId = project.Id;
            panels = project.Panels.Count;
            sets = project.Panels.Sum(m => m.ExposureSets.Count);
            // Sorted distinct filter names of the original, compared with the imported set below.
            filterNames = project.Panels.SelectMany(m => m.ExposureSets).Where(es => es.Filter != null)
                .Select(es => es.Filter!.Name).Distinct().OrderBy(n => n).ToArray();
        }
        SharedProjectService.Export(projectId, shareFile);

        try
        {
            using var fresh = TestEnvironment.UseFreshDatabase();
            // The recipient has a filter of the same name on another telescope, which the import must not borrow.
            using (var db = new LogbookDbContext())
            {
                var redCat = new Telescope { Name = "My RedCat", ApertureMm = 51, FocalLengthMm = 250 };
                db.Add(redCat);
                db.SaveChanges();
                db.Filters.Add(new Filter { Name = filterNames[0], BandwidthNm = 7, TelescopeId = redCat.Id });
                db.SaveChanges();
            }
            var preview = SharedProjectService.ReadPreview(shareFile);
            // The recipient's only telescope differs from the exported one, so the preview finds
            // no match.
            Assert.False(preview.TelescopeMatch);
            // The choices accept the names the preview proposes for telescope, camera and site.
            var choices = new SharedProjectImportChoices
            {
                TelescopeName = preview.TelescopeProposedName,
                CameraName = preview.CameraProposedName,
                SiteName = preview.SiteProposedName,
            };
            int newId = SharedProjectService.CommitImport(shareFile, choices);

            using (var db = new LogbookDbContext())
            {
                var imported = db.Projects.Include(p => p.Panels).ThenInclude(m => m.ExposureSets).ThenInclude(es => es.Filter)
                    .Include(p => p.Panels).ThenInclude(m => m.ExposureSets).ThenInclude(es => es.MoonAvoidanceProfile)
                    .Single(p => p.Id == newId);
                Assert.Equal(panels, imported.Panels.Count);
                var importedSets = imported.Panels.SelectMany(m => m.ExposureSets).ToList();
                Assert.Equal(sets, importedSets.Count);
                Assert.Equal(filterNames, importedSets.Where(es => es.Filter != null).Select(es => es.Filter!.Name).Distinct().OrderBy(n => n).ToArray());
                Assert.Contains(importedSets, es => es.MoonAvoidanceProfile?.Name == "Narrowband 30°");
                Assert.NotNull(imported.TelescopeId);
                // Every filtered set must point at the imported project's telescope, not at the
                // recipient's telescope whose filter shares the name.
                Assert.All(importedSets.Where(es => es.Filter != null), es => Assert.Equal(imported.TelescopeId, es.Filter!.TelescopeId));
            }

            // Counts every kind of row the import can add besides projects, so reuse shows as an
            // unchanged total.
            int Count(LogbookDbContext db) => db.Telescopes.Count() + db.Cameras.Count() + db.ObservingSites.Count()
                                               + db.Filters.Count() + db.MoonAvoidanceProfiles.Count();
            int before;
            using (var db = new LogbookDbContext()) before = Count(db);
            // The first import created the telescope, so the preview now matches it.
            Assert.True(SharedProjectService.ReadPreview(shareFile).TelescopeMatch);
            SharedProjectService.CommitImport(shareFile, choices);
            using (var db = new LogbookDbContext())
            {
                Assert.Equal(before, Count(db));
                // Only the project is duplicated: there are two projects and the equipment total
                // is unchanged.
                Assert.Equal(2, db.Projects.Count());
            }
        }
        finally { File.Delete(shareFile); }
    }

    [Fact]
    public void SubFolderScanner_ListsFramesAndSeparatesTheRejectedOnes()
    {
        var root = Path.Combine(Path.GetTempPath(), "subs-" + Guid.NewGuid().ToString("N"));
        // Creating the rejected folder also creates Ha under the root.
        Directory.CreateDirectory(Path.Combine(root, "Ha", "rejected"));
        // Empty files suffice. The .XISF name shows extensions are matched without regard to case,
        // and notes.txt must be left out.
        File.WriteAllText(Path.Combine(root, "Ha", "a.fits"), "");
        File.WriteAllText(Path.Combine(root, "Ha", "b.XISF"), "");
        File.WriteAllText(Path.Combine(root, "Ha", "notes.txt"), "");
        File.WriteAllText(Path.Combine(root, "Ha", "rejected", "c.fit"), "");
        try
        {
            Assert.Equal(new[] { "a.fits", "b.XISF" },
                SubFolderScanner.EnumerateAccepted(root).Select(Path.GetFileName).OrderBy(n => n).ToArray());
            // Frames in the "rejected" subfolder appear only in EnumerateRejected.
            Assert.Equal(new[] { "c.fit" }, SubFolderScanner.EnumerateRejected(root).Select(Path.GetFileName).ToArray());
            // A missing root gives an empty sequence rather than an exception.
            Assert.Empty(SubFolderScanner.EnumerateSubs(Path.Combine(root, "missing")));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task CloudTargets_WithoutSyncToken_SendNothingAndRefuse()
    {
        // Opening and disposing a context prepares the test database, which has no sync token
        // stored.
        using (TestEnvironment.OpenDb()) { }
        Assert.Null(LicenseService.GetSyncToken());

        var (ok, targets, error) = await ProjectSyncService.ListProjectsAsync();
        Assert.False(ok);
        Assert.Empty(targets);
        Assert.Equal("No sync token available.", error);

        var (deletedOk, deleteError) = await ProjectSyncService.DeleteProjectAsync("M 31", "Home");
        Assert.False(deletedOk);
        Assert.Equal("No sync token available.", deleteError);

        var (bulkOk, deleted, _) = await ProjectSyncService.DeleteProjectsBulkAsync(new() { ("M 31", "Home") });
        Assert.False(bulkOk);
        // The bulk delete reports zero deletions alongside the failure.
        Assert.Equal(0, deleted);
        // PushProjectAsync is only awaited: it must complete without throwing when there is no
        // token.
        await ProjectSyncService.PushProjectAsync(1);
    }
}
