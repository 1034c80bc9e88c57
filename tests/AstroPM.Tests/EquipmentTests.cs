/*
 * Exercises equipment storage end to end against the test database. A site, telescope and camera
 * with two filters are saved, exported to a package file and imported into an empty database with
 * the telescope renamed. The shipped equipment libraries are checked for the figures their
 * converters copy, and deleting an imaging system is checked for what it leaves behind. Each test
 * opens its database through TestEnvironment. The import test switches to a fresh one inside a
 * using block, so the exported rows are absent when the import runs.
 */
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using Xunit;

namespace JALVOTRO.AstroPM.Tests;

public class EquipmentTests
{
    [Fact]
    public void SharedEquipment_ExportThenImportIntoFreshDatabase_BringsRowsBackWithTheirFilters()
    {
        // A random file name in the temp folder keeps repeated or parallel runs from sharing a
        // package; the finally block deletes it.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".astropmeq");
        int siteId, scopeId, cameraId;
        using (var db = TestEnvironment.OpenDb())
        {
            var site = new ObservingSite { Name = "Export site", LatitudeDeg = 31.9, LongitudeDeg = -111.6, BortleClass = 3 };
            var scope = new Telescope { Name = "Export scope", ApertureMm = 130, FocalLengthMm = 910 };
            var camera = new Camera { Name = "Export camera", SensorWidthPx = 6248, SensorHeightPx = 4176, PixelSizeUm = 3.76,
                                      ReadoutModesJson = "[\"Normal\",\"High Gain\",\"Low Noise\"]", DefaultReadoutMode = "High Gain" };
            // The first SaveChanges assigns scope.Id, which the filters need as their TelescopeId
            // before they can be added.
            db.AddRange(site, scope, camera);
            db.SaveChanges();
            db.Filters.AddRange(new Filter { Name = "Ha", BandwidthNm = 3, TelescopeId = scope.Id },
                                new Filter { Name = "OIII", BandwidthNm = 3, TelescopeId = scope.Id });
            db.SaveChanges();
            (siteId, scopeId, cameraId) = (site.Id, scope.Id, camera.Id);
        }
        // Only the ids leave the using block, so Export takes keys and is called after the context
        // has been disposed.
        SharedEquipmentService.Export(new[] { siteId }, new[] { scopeId }, new[] { cameraId }, file);

        try
        {
            using var fresh = TestEnvironment.UseFreshDatabase();
            var preview = SharedEquipmentService.ReadPreview(file);
            // The filters travel with their telescope: none were chosen for export, yet the
            // preview holds both.
            Assert.Equal(2, preview.Package.Filters!.Count);
            // Choices are keyed by the names stored in the file, not by the renamed ones. Only the
            // telescope is renamed, so the site and camera keep their exported names.
            var choices = new EquipmentImportChoices
            {
                IncludeSiteByOriginalName = { ["Export site"] = true },
                IncludeTelescopeByOriginalName = { ["Export scope"] = true },
                IncludeCameraByOriginalName = { ["Export camera"] = true },
                TelescopeRenames = { ["Export scope"] = "Imported scope" },
            };
            var result = SharedEquipmentService.CommitImport(file, choices);
            // Expected counts are one of each selected row plus the two filters attached to the
            // telescope.
            Assert.Equal((1, 1, 1, 2), (result.AddedSites, result.AddedTelescopes, result.AddedCameras, result.AddedFilters));

            using var db = new LogbookDbContext();
            var scope = db.Telescopes.Single();
            Assert.Equal(("Imported scope", 910.0), (scope.Name, scope.FocalLengthMm));
            // The filters must hang off the new telescope's id, not the id it had in the exporting
            // database.
            Assert.Equal(new[] { "Ha", "OIII" }, db.Filters.Where(f => f.TelescopeId == scope.Id).Select(f => f.Name).OrderBy(n => n).ToArray());
            var camera = db.Cameras.Single();
            Assert.Equal(3.76, camera.PixelSizeUm);
            // The readout modes are stored as a JSON array, and GetReadoutModes must return them
            // in their stored order.
            Assert.Equal(new[] { "Normal", "High Gain", "Low Noise" }, camera.GetReadoutModes());
            Assert.Equal("High Gain", camera.DefaultReadoutMode);
            Assert.Equal(3, db.ObservingSites.Single().BortleClass);

            // Importing the same file again adds nothing: every name exists now.
            var again = SharedEquipmentService.CommitImport(file, choices);
            // The second commit uses the same choices, so the rename meets the row it created
            // before and every category adds zero.
            Assert.Equal(0, again.AddedSites + again.AddedTelescopes + again.AddedCameras + again.AddedFilters);

            // A name that differs only in case is the same equipment, as the preview marks it.
            choices.TelescopeRenames["Export scope"] = "IMPORTED SCOPE";
            var cased = SharedEquipmentService.CommitImport(file, choices);
            // The case-only match is counted as skipped, so the result is one skipped telescope
            // and none added.
            Assert.Equal((0, 1), (cased.AddedTelescopes, cased.SkippedTelescopes));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void EquipmentLibraries_LoadTheShippedFiles_AndToCameraKeepsTheSensorFigures()
    {
        // Matches on brand and focal length only, so any shipped entry meeting both passes.
        Assert.Contains(TelescopeLibraryService.GetAll(), t => t.Brand == "Celestron" && t.FocalLengthMm == 400);
        var filter = FilterLibraryService.GetAll().First(f => f.Name.StartsWith("H-alpha 6nm"));
        var f = FilterLibraryService.ToFilter(filter);
        // ToFilter gives Name the short band label and FullName the brand-qualified name, and
        // carries the 6 nm bandwidth.
        Assert.Equal(("Ha", "Astronomik H-alpha 6nm CCD", 6.0), (f.Name, f.FullName, f.BandwidthNm));

        var entry = CameraLibraryService.GetAll().First(c => c.Model == "ASI2600MM Pro");
        var cam = CameraLibraryService.ToCamera(entry);
        Assert.Equal((6248, 4176, 3.76, 16), (cam.SensorWidthPx, cam.SensorHeightPx, cam.PixelSizeUm, cam.BitDepth));
        // Gain, read noise, full well and default gain must survive ToCamera unchanged, alongside
        // the sensor size.
        Assert.Equal((0.25, 1.5, 16000.0, 100), (cam.GainEPerADU, cam.ReadNoiseE, cam.FullWellCapacityE, cam.DefaultGain));
        Assert.Equal(2, cam.GetGainModes().Count);
        Assert.Equal(new[] { "Normal" }, cam.GetReadoutModes());

        var scope = TelescopeLibraryService.ToTelescope(TelescopeLibraryService.GetAll().First(t => t.Model == "RedCat 51"));
        // ToTelescope joins brand and model into Name and leaves ReducerFactor at 1.0, so the 250
        // mm focal length is not reduced.
        Assert.Equal(("William Optics RedCat 51", 250.0, 1.0), (scope.Name, scope.FocalLengthMm, scope.ReducerFactor));
    }

    [Fact]
    public void DeleteImagingSystem_RemovesTheRigButKeepsItsEquipmentAndProjects()
    {
        int rigId, projectId;
        using (var db = TestEnvironment.OpenDb())
        {
            var site = new ObservingSite { Name = "Rig site" };
            var scope = new Telescope { Name = "Rig scope" };
            var camera = new Camera { Name = "Rig camera" };
            // The rig and the project share the same site, telescope and camera instances, so one
            // SaveChanges inserts each once and both rows point at them.
            var rig = new ImagingSystem { Name = "Rig", ObservingSite = site, Telescope = scope, Camera = camera };
            var project = new Project { Name = "Rig project", ImagingSystem = rig, ObservingSite = site, Telescope = scope, Camera = camera };
            db.AddRange(rig, project);
            db.SaveChanges();
            (rigId, projectId) = (rig.Id, project.Id);
        }

        // Only the Id is set, so the helper gets a detached stub and must find the row by key. The
        // second call returns false because the row is already gone.
        Assert.True(EquipmentDeleteHelper.DeleteImagingSystem(new ImagingSystem { Id = rigId }));
        Assert.False(EquipmentDeleteHelper.DeleteImagingSystem(new ImagingSystem { Id = rigId }));

        using (var db = new LogbookDbContext())
        {
            Assert.Null(db.ImagingSystems.Find(rigId));
            var project = db.Projects.Find(projectId)!;
            // The project survives with its ImagingSystemId cleared while its own TelescopeId is
            // kept.
            Assert.Null(project.ImagingSystemId);
            Assert.NotNull(project.TelescopeId);
            Assert.Contains(db.ObservingSites, s => s.Name == "Rig site");
            Assert.Contains(db.Telescopes, t => t.Name == "Rig scope");
            Assert.Contains(db.Cameras, c => c.Name == "Rig camera");
        }
    }
}
