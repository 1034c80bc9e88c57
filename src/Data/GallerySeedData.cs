/*
 * Fills a logbook database with a finished imaging portfolio and with reference data. Each part is
 * guarded by its own AppSettings key, which holds "1" once that part is done. SeedIfNeeded runs
 * the private Seed. Seed saves sites, telescopes, cameras and filters first so they get keys. It
 * then builds each completed project through a local helper that saves a Project, one MosaicPanel,
 * its ExposureSets and a CompletedImage, in that order. Finally it writes sky coordinates onto
 * projects found by exact name. SeedPlaneWaveTelescopesIfNeeded and SeedMoonProfilesIfNeeded are
 * separate entry points that add equipment or moon profiles only when absent. All three public
 * methods take the caller's LogbookDbContext and commit any work with SaveChanges on it.
 */
using JALVOTRO.AstroPM.Models;

namespace JALVOTRO.AstroPM.Data;

/// <summary>
/// Seeds completed deep-sky gallery projects with their equipment, sites, filters and exposures.
/// Idempotent: the seed only runs once per database (flag stored in AppSetting).
/// </summary>
public static class GallerySeedData
{
    /// <summary>
    /// Key of the AppSettings row that marks the gallery seed as done. Only the value "1" counts as
    /// done, so changing this key string makes an already seeded database run Seed again.
    /// </summary>
    private const string SeedFlag = "Seed_GalleryProjectsV1";
    /// <summary>
    /// Key marking that SeedPlaneWaveTelescopesIfNeeded has run. It is written even when that
    /// method added no telescopes.
    /// </summary>
    private const string PlaneWaveSeedFlag = "Seed_PlaneWaveTelescopesV1";
    /// <summary>
    /// Key marking that SeedMoonProfilesIfNeeded has run. As with the other two keys, only the
    /// value "1" stops a rerun.
    /// </summary>
    private const string MoonProfilesSeedFlag = "Seed_MoonProfilesV1";

    /// <summary>
    /// Returns at once when the flag row holds "1". Otherwise it runs Seed and then stores the
    /// flag, so the flag is the only thing that prevents a second run.
    /// </summary>
    public static void SeedIfNeeded(LogbookDbContext db)
    {
        // Queries the database for the flag row. A missing row and a row with any value other than
        // "1" both lead to seeding.
        var existing = db.AppSettings.FirstOrDefault(s => s.Key == SeedFlag);
        // The comparison is on the exact string "1". Values such as "true", "0" or an empty string
        // all fall through to seeding.
        if (existing != null && existing.Value == "1") return;

        // Remove the old flag row if it's not "1" and re-seed
        if (existing != null) db.AppSettings.Remove(existing);

        // The flag removal above is not saved on its own. It is committed by the first SaveChanges
        // inside Seed, together with the new sites and equipment.
        Seed(db);
        // The flag is added only after Seed returns. If Seed throws, no "1" row is stored and the
        // next call runs Seed from the start. Rows that Seed already committed through its own
        // SaveChanges calls stay in the database.
        db.AppSettings.Add(new AppSetting { Key = SeedFlag, Value = "1" });
        // Commits the flag row. By this point Seed has already saved all of its own rows.
        db.SaveChanges();
    }

    /// <summary>
    /// Builds the portfolio in dependency order. Sites, telescopes, cameras and filters are saved
    /// first so their generated Ids can be copied into foreign keys. Then 28 projects are added one
    /// at a time, and finally coordinates are written onto them by name. Seed checks nothing
    /// already present and relies on the flag in SeedIfNeeded, so calling it twice adds every site,
    /// telescope, camera, filter and project twice.
    /// </summary>
    private static void Seed(LogbookDbContext db)
    {
        // ── New observation sites ────────────────────────────────────
        var siteNexDome = new ObservingSite
        {
            Name = "JALVOTRO Dual Dome Observatory",
            LatitudeDeg = 45.6721,
            LongitudeDeg = -118.7886,
            ElevationM = 455,
            BortleClass = 4,
            TimeZoneId = "America/Los_Angeles",
            ObservatoryType = "Dome",
            Notes = "Hillcrest, Example County – NexDome 2.2m"
        };

        // Used by exactly two projects, both with the Takahashi telescope and the QHY camera.
        // Every other project points at siteNexDome.
        var siteDeepSky = new ObservingSite
        {
            Name = "Deep Sky Chile Remote Observatory",
            LatitudeDeg = -30.4700,
            LongitudeDeg = -70.7600,
            ElevationM = 1580,
            BortleClass = 1,
            TimeZoneId = "America/Santiago",
            ObservatoryType = "Dome",
            Notes = "Remote hosting facility, Bortle 1"
        };

        // Added to the context only. The sites get database Ids at the SaveChanges after the
        // filters, and AddProject reads site.Id only after that.
        db.ObservingSites.AddRange(siteNexDome, siteDeepSky);

        // ── New telescopes ───────────────────────────────────────────
        var scopeRasa = new Telescope
        {
            Name = "Celestron RASA 11",
            Brand = "Celestron",
            Model = "RASA 11",
            OpticalDesign = "Rowe-Ackermann Schmidt Astrograph",
            ApertureMm = 280,
            FocalLengthMm = 620,
        };

        var scopeTakahashi = new Telescope
        {
            Name = "Takahashi Epsilon 160ed",
            Brand = "Takahashi",
            Model = "Epsilon 160ed",
            OpticalDesign = "Hyperbolic Astrograph",
            ApertureMm = 160,
            FocalLengthMm = 530,
        };

        // Projects 27 and 28 refer to this object as scopeConstructed. The stored FocalLengthMm is
        // the native 1600; any reducer appears only in a project's notes, never in this row.
        var scopeConstructed = new Telescope
        {
            Name = "TPO Ritchey-Chretien 10\"",
            Brand = "TPO",
            Model = "RC 10\" Truss Tube",
            OpticalDesign = "Ritchey-Chrétien",
            ApertureMm = 254,
            FocalLengthMm = 1600,
        };

        // Used by projects 25 and 26, whose notes record the corrector and mount rather than any
        // change to this telescope row.
        var scopeTsOnt = new Telescope
        {
            Name = "TS-Optics 8\" ONTC Newtonian Carbon",
            Brand = "TS-Optics",
            Model = "8\" ONTC Carbon",
            OpticalDesign = "Newtonian",
            ApertureMm = 203,
            FocalLengthMm = 800,
        };

        // PlaneWave telescopes
        var scopeDeltaRho350 = new Telescope
        {
            Name = "PlaneWave DeltaRho 350",
            Brand = "PlaneWave",
            Model = "DeltaRho 350",
            OpticalDesign = "Corrected Dall-Kirkham",
            ApertureMm = 350,
            FocalLengthMm = 1050,
            ObstructionPercent = 39,
            ImageCircleMm = 60,
            BackfocusMm = 64.1,
            WeightKg = 32,
            LengthMm = 838,
        };

        // The three PlaneWave entries are repeated field for field in
        // SeedPlaneWaveTelescopesIfNeeded. That method looks only for any telescope with Brand
        // "PlaneWave", so once these are saved it adds nothing. Seed, however, adds them without
        // checking. Keep both copies in step when changing a value.
        var scopeDeltaRho500 = new Telescope
        {
            Name = "PlaneWave DeltaRho 500",
            Brand = "PlaneWave",
            Model = "DeltaRho 500",
            OpticalDesign = "Corrected Dall-Kirkham",
            ApertureMm = 508,
            FocalLengthMm = 1537,
            ObstructionPercent = 40,
            ImageCircleMm = 70,
            BackfocusMm = 147.6,
            WeightKg = 52,
            LengthMm = 1194,
        };

        // The focal ratio here is far slower than the DeltaRho rows: 3962 / 610 is about f/6.5,
        // against 1050 / 350 = f/3 for the DeltaRho 350 and 1537 / 508 ≈ f/3 for the DeltaRho 500.
        var scopeCdk600 = new Telescope
        {
            Name = "PlaneWave CDK600",
            Brand = "PlaneWave",
            Model = "CDK600",
            OpticalDesign = "Corrected Dall-Kirkham",
            ApertureMm = 610,
            FocalLengthMm = 3962,
            ObstructionPercent = 41,
            ImageCircleMm = 70,
            BackfocusMm = 133,
            WeightKg = 109,
            LengthMm = 1778,
        };

        // Nothing checks for an existing telescope of the same Name, so each run of Seed stores a
        // further copy of all seven. Their Ids appear only at the SaveChanges below.
        db.Telescopes.AddRange(scopeRasa, scopeTakahashi, scopeConstructed, scopeTsOnt,
            scopeDeltaRho350, scopeDeltaRho500, scopeCdk600);

        // ── New cameras ──────────────────────────────────────────────
        var camZwoMono = new Camera
        {
            Name = "ZWO ASI 6200mm-pro",
            Brand = "ZWO",
            Model = "ASI 6200MM Pro",
            SensorName = "Sony IMX455",
            SensorWidthPx = 9576,
            SensorHeightPx = 6388,
            PixelSizeUm = 3.76,
            IsCooled = true,
            IsColor = false,
            BitDepth = 16,
            ReadNoiseE = 1.2,
            FullWellCapacityE = 51400,
            QuantumEfficiency = 0.91,
        };

        // Shares sensor, pixel grid and pixel size with camZwoMono but is a separate row. Only the
        // two Southern-site projects pass this camera to AddProject.
        var camQhyMono = new Camera
        {
            Name = "QHY 600M SBFL",
            Brand = "QHY",
            Model = "600M SBFL",
            SensorName = "Sony IMX455",
            SensorWidthPx = 9576,
            SensorHeightPx = 6388,
            PixelSizeUm = 3.76,
            IsCooled = true,
            IsColor = false,
            BitDepth = 16,
            ReadNoiseE = 1.3,
            FullWellCapacityE = 51000,
            QuantumEfficiency = 0.90,
        };

        // Used only by project 1. Its BitDepth of 12 and FullWellCapacityE of 20000 differ from
        // the two 16-bit cameras above.
        var camZwoConstructed = new Camera
        {
            Name = "ZWO ASI 1600mm-pro",
            Brand = "ZWO",
            Model = "ASI 1600MM Pro",
            SensorName = "Panasonic MN34230",
            SensorWidthPx = 4656,
            SensorHeightPx = 3520,
            PixelSizeUm = 3.8,
            IsCooled = true,
            IsColor = false,
            BitDepth = 12,
            ReadNoiseE = 1.2,
            FullWellCapacityE = 20000,
            QuantumEfficiency = 0.75,
        };

        // Like the sites and telescopes, the cameras are committed by the SaveChanges after the
        // filters.
        db.Cameras.AddRange(camZwoMono, camQhyMono, camZwoConstructed);

        // ── Filters ──────────────────────────────────────────────────
        var filterHa   = new Filter { Name = "Ha",   Brand = "Astronomik", Type = "Narrowband", BandwidthNm = 6, CenterWavelengthNm = 656.3, ColorHex = "#CC3333", Size = "50mm", Shape = "Circular" };
        // CenterWavelengthNm follows the usual emission lines: 656.3 nm for Ha, 500.7 nm for OIII
        // and 672.4 nm for SII.
        var filterOiii = new Filter { Name = "OIII", Brand = "Astronomik", Type = "Narrowband", BandwidthNm = 6, CenterWavelengthNm = 500.7, ColorHex = "#33AACC", Size = "50mm", Shape = "Circular" };
        var filterSii  = new Filter { Name = "SII",  Brand = "Astronomik", Type = "Narrowband", BandwidthNm = 6, CenterWavelengthNm = 672.4, ColorHex = "#992233", Size = "50mm", Shape = "Circular" };
        // The broadband and luminance rows set neither BandwidthNm nor CenterWavelengthNm, so
        // those properties keep whatever default the Filter model gives them.
        var filterR    = new Filter { Name = "R",    Brand = "Astronomik", Type = "Broadband",  ColorHex = "#DD3333", Size = "50mm", Shape = "Circular" };
        var filterG    = new Filter { Name = "G",    Brand = "Astronomik", Type = "Broadband",  ColorHex = "#33BB33", Size = "50mm", Shape = "Circular" };
        var filterB    = new Filter { Name = "B",    Brand = "Astronomik", Type = "Broadband",  ColorHex = "#3366DD", Size = "50mm", Shape = "Circular" };
        // The circular Ha, OIII, SII, R, G and B objects are what every project except project 1
        // passes in. Projects hold the filter object itself, so the duplicate names elsewhere in
        // this list do not affect linking.
        var filterL    = new Filter { Name = "L",    Brand = "Astronomik", Type = "Luminance",  ColorHex = "#CCCCCC", Size = "50mm", Shape = "Circular" };

        // The Baader rows leave Size and Shape unset, unlike every Astronomik row. Their narrower
        // BandwidthNm (3.5 and 4.0 against 6) is the only optical field that tells them apart from
        // the Astronomik filters of the same Name.
        var filterHaBaader = new Filter
        {
            Name = "Ha", Brand = "Baader", Type = "Narrowband",
            BandwidthNm = 3.5, CenterWavelengthNm = 656.3, ColorHex = "#CC3333"
        };
        // Project 1 uses these three Baader filters, matching the 3.5 nm and 4 nm bandwidths its
        // notes mention.
        var filterOiiiBaader = new Filter
        {
            Name = "OIII", Brand = "Baader", Type = "Narrowband",
            BandwidthNm = 4.0, CenterWavelengthNm = 500.7, ColorHex = "#33AACC"
        };
        var filterSiiBaader = new Filter
        {
            Name = "SII", Brand = "Baader", Type = "Narrowband",
            BandwidthNm = 4.0, CenterWavelengthNm = 672.4, ColorHex = "#992233"
        };

        // The rectangular twins match the circular set in Name, Brand, Type and optics and differ
        // only in Size and Shape. A lookup of a filter by Name and Brand alone therefore finds two
        // rows.
        var filterHaRect   = new Filter { Name = "Ha",   Brand = "Astronomik", Type = "Narrowband", BandwidthNm = 6, CenterWavelengthNm = 656.3, ColorHex = "#CC3333", Size = "50x50mm", Shape = "Rectangular" };
        var filterOiiiRect = new Filter { Name = "OIII", Brand = "Astronomik", Type = "Narrowband", BandwidthNm = 6, CenterWavelengthNm = 500.7, ColorHex = "#33AACC", Size = "50x50mm", Shape = "Rectangular" };
        var filterSiiRect  = new Filter { Name = "SII",  Brand = "Astronomik", Type = "Narrowband", BandwidthNm = 6, CenterWavelengthNm = 672.4, ColorHex = "#992233", Size = "50x50mm", Shape = "Rectangular" };
        var filterRRect    = new Filter { Name = "R",    Brand = "Astronomik", Type = "Broadband",  ColorHex = "#DD3333", Size = "50x50mm", Shape = "Rectangular" };
        var filterGRect    = new Filter { Name = "G",    Brand = "Astronomik", Type = "Broadband",  ColorHex = "#33BB33", Size = "50x50mm", Shape = "Rectangular" };
        var filterBRect    = new Filter { Name = "B",    Brand = "Astronomik", Type = "Broadband",  ColorHex = "#3366DD", Size = "50x50mm", Shape = "Rectangular" };
        var filterLRect    = new Filter { Name = "L",    Brand = "Astronomik", Type = "Luminance",  ColorHex = "#CCCCCC", Size = "50x50mm", Shape = "Rectangular" };

        // Collected in one list so that a single AddRange stores all seventeen filters (7
        // circular, 3 Baader, 7 rectangular).
        var defaultFilters = new List<Filter>
        {
            filterHa, filterOiii, filterSii, filterR, filterG, filterB, filterL,
            filterHaBaader, filterOiiiBaader, filterSiiBaader,
            filterHaRect, filterOiiiRect, filterSiiRect, filterRRect, filterGRect, filterBRect, filterLRect,
        };
        
        db.Filters.AddRange(defaultFilters);

        // This makes the database generate Ids for every site, telescope, camera and filter
        // tracked so far. AddProject copies telescope.Id, camera.Id, site.Id and filter.Id into
        // plain foreign key fields rather than navigation properties, so those Ids must already be
        // real keys before the first AddProject call.
        db.SaveChanges(); // Save equipment/sites so FKs are assigned

        // ── Helper to add a complete imaging project ─────────────────
        void AddProject(
            string name, string targetName, string targetType, string catalogNames,
            Telescope telescope, Camera camera, ObservingSite site,
            DateTime completedAt, double totalIntegrationHrs, int totalSubs,
            string notes, (Filter filter, double expSec, int count)[] exposures)
        {
            // Every seeded project is created as Completed, with CreatedAt set 14 days before
            // completedAt. Only scalar foreign key Ids are set, not navigation objects.
            var proj = new Project
            {
                Name = name,
                TargetName = targetName,
                TargetType = targetType,
                CatalogNames = catalogNames,
                Status = ProjectStatus.Completed,
                TelescopeId = telescope.Id,
                CameraId = camera.Id,
                ObservingSiteId = site.Id,
                CompletedAt = completedAt,
                CreatedAt = completedAt.AddDays(-14),
                Notes = notes
            };
            // Saved at once because the panel below needs proj.Id, which the database generates on
            // insert.
            db.Projects.Add(proj);
            db.SaveChanges();

            // Each seeded project gets exactly one panel with PanelIndex 0, and all of its
            // exposure sets hang off that single panel.
            var panel = new MosaicPanel { ProjectId = proj.Id, PanelIndex = 0, Label = "Panel 1" };
            db.MosaicPanels.Add(panel);
            // Saved so that panel.Id exists before the ExposureSet rows reference it.
            db.SaveChanges();

            // Adds one ExposureSet per tuple, where expSec is the length of one sub and count is
            // the number of subs. For example, the Baader Ha tuple (240, 159) becomes a set of 159
            // subs of 240 s each.
            foreach (var (filter, expSec, count) in exposures)
            {
                // PlannedCount, AcquiredCount and AcceptedCount all take the same count, so every
                // seeded set reads as fully captured with no rejected frames.
                db.ExposureSets.Add(new ExposureSet
                {
                    MosaicPanelId   = panel.Id,
                    FilterId        = filter.Id,
                    ExposureLengthSec = expSec,
                    PlannedCount    = count,
                    AcquiredCount   = count,
                    AcceptedCount   = count
                });
            }
            // One SaveChanges covers all sets of this project. An empty exposures array adds no
            // sets and this call saves nothing new.
            db.SaveChanges();

            // TotalIntegrationSec comes from the hours argument, not from the sets. Project 1's
            // 26.8 h gives about 96480 s, while its sets sum to 403 × 240 = 96720 s.
            // TotalSubFrames is also stored as passed; for project 1 it equals 159 + 144 + 100 =
            // 403.
            db.CompletedImages.Add(new CompletedImage
            {
                ProjectId        = proj.Id,
                TotalIntegrationSec = totalIntegrationHrs * 3600,
                TotalSubFrames   = totalSubs,
                ProcessingSoftware = "PixInsight",
                ProcessingNotes  = "Captured with NINA, Stacked with Astro Pixel Processor, Processed in PixInsight",
                CompletedDate    = completedAt
            });
            // This is the fourth SaveChanges of the helper, so the 28 projects cause 112 commits.
            // Each project's rows are committed before the next AddProject call starts.
            db.SaveChanges();
        }

        // ── Project 1: B33 Horsehead Nebula ─────────────────────────
        AddProject(
            name: "B33 Horsehead Nebula",
            targetName: "Horsehead Nebula",
            targetType: "Nebula",
            catalogNames: "B33, IC 434",
            telescope: scopeRasa, camera: camZwoConstructed,
            site: siteNexDome,
            completedAt: new DateTime(2022, 10, 12),
            totalIntegrationHrs: 26.8,
            totalSubs: 403,
            notes: "Baader Ultra-Highspeed F/2 3.5nm & 4nm filters, Skywatcher EQ6r-Pro mount",
            exposures:
            [
                (filterHaBaader,   240, 159),
                (filterSiiBaader,  240, 144),
                (filterOiiiBaader, 240, 100),
            ]);

        // ── Project 2: NGC 1499 California Nebula ────────────────────
        AddProject(
            name: "NGC 1499 California Nebula",
            targetName: "California Nebula",
            targetType: "Nebula",
            catalogNames: "NGC 1499, SH2-220",
            telescope: scopeRasa, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2023, 2, 9),
            totalIntegrationHrs: 7.6,
            totalSubs: 91,
            notes: "",
            exposures:
            [
                (filterHa,   300, 26),
                (filterSii,  300, 24),
                (filterOiii, 300, 41),
            ]);

        // ── Project 3: IC 2177 Seagull Nebula ───────────────────────
        AddProject(
            name: "IC 2177 Seagull Nebula",
            targetName: "Seagull Nebula",
            targetType: "Nebula",
            catalogNames: "IC 2177, SH2-296",
            telescope: scopeRasa, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2023, 1, 26),
            totalIntegrationHrs: 14.7,
            totalSubs: 327,
            notes: "",
            exposures:
            [
                (filterHa,   300, 46),
                (filterSii,  300, 44),
                (filterOiii, 300, 79),
                (filterR,     15, 47),
                (filterG,     15, 48),
                (filterB,     15, 63),
            ]);

        // ── Project 4: IC 1805 Heart Nebula ─────────────────────────
        AddProject(
            name: "IC 1805 Heart Nebula",
            targetName: "Heart Nebula",
            targetType: "Nebula",
            catalogNames: "IC 1805, SH2-190",
            telescope: scopeRasa, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2023, 3, 22),
            totalIntegrationHrs: 13.5,
            totalSubs: 233,
            notes: "",
            exposures:
            [
                (filterHa,   300, 70),
                (filterSii,  300, 45),
                (filterOiii, 300, 42),
                (filterR,     15, 36),
                (filterG,     15, 40),
                (filterB,     15, 40),
            ]);

        // ── Project 5: NGC 6888 Crescent Nebula ──────────────────────
        AddProject(
            name: "NGC 6888 Crescent Nebula",
            targetName: "Crescent Nebula",
            targetType: "Nebula",
            catalogNames: "NGC 6888, SH2-105",
            telescope: scopeRasa, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2023, 5, 30),
            totalIntegrationHrs: 5.6,
            totalSubs: 248,
            notes: "",
            exposures:
            [
                (filterHa,   300, 27),
                (filterOiii, 300, 21),
                (filterR,     30, 62),
                (filterG,     30, 57),
                (filterB,     30, 81),
            ]);

        // ── Project 6: VdB 123 Reflection Nebula in Serpens ─────────
        AddProject(
            name: "VdB 123 Reflection Nebula in Serpens",
            targetName: "VdB 123",
            targetType: "Nebula",
            catalogNames: "VdB 123",
            telescope: scopeRasa, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2023, 7, 18),
            totalIntegrationHrs: 3.8,
            totalSubs: 458,
            notes: "",
            exposures:
            [
                (filterR,  30, 122),
                (filterG,  30, 118),
                (filterB,  30, 218),
            ]);

        // ── Project 7: Wolf-Rayet 134 ────────────────────────────────
        AddProject(
            name: "Wolf-Rayet 134",
            targetName: "WR 134 Ring Nebula",
            targetType: "Nebula",
            catalogNames: "WR 134",
            telescope: scopeRasa, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2023, 7, 16),
            totalIntegrationHrs: 11.0,
            totalSubs: 423,
            notes: "",
            exposures:
            [
                (filterHa,   300, 29),
                (filterOiii, 300, 66),
                (filterR,     30, 137),
                (filterG,     30, 69),
                (filterB,     30, 122),
            ]);

        // ── Project 8: LDN 1251 Dark Nebula ──────────────────────────
        AddProject(
            name: "LDN 1251",
            targetName: "LDN 1251 Dark Nebula",
            targetType: "Nebula",
            catalogNames: "LDN 1251",
            telescope: scopeRasa, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2023, 8, 15),
            totalIntegrationHrs: 6.2,
            totalSubs: 477,
            notes: "",
            exposures:
            [
                (filterHa,  300, 30),
                (filterR,    30, 157),
                (filterG,    30, 141),
                (filterB,    30, 149),
            ]);

        // ── Project 9: NGC 6960 West Veil Nebula ────────────────────
        AddProject(
            name: "NGC 6960 West Veil Nebula",
            targetName: "Western Veil Nebula",
            targetType: "Nebula",
            catalogNames: "NGC 6960",
            telescope: scopeRasa, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2023, 9, 23),
            totalIntegrationHrs: 13.0,
            totalSubs: 432,
            notes: "",
            exposures:
            [
                (filterHa,   300, 49),
                (filterOiii, 300, 41),
                (filterSii,  300, 33),
                (filterR,     30, 134),
                (filterG,     30, 41),
                (filterB,     30, 134),
            ]);

        // ── Project 10: Barnard 343 Dark Nebula ──────────────────────
        AddProject(
            name: "Barnard 343",
            targetName: "Barnard 343 Dark Nebula",
            targetType: "Nebula",
            catalogNames: "B343",
            telescope: scopeRasa, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2023, 10, 9),
            totalIntegrationHrs: 13.5,
            totalSubs: 162,
            notes: "",
            exposures:
            [
                (filterHa,   300, 62),
                (filterOiii, 300, 45),
                (filterSii,  300, 55),
            ]);

        // ── Project 11: NGC 2359 Thor's Helmet ───────────────────────
        AddProject(
            name: "NGC 2359 Thor's Helmet",
            targetName: "Thor's Helmet",
            targetType: "Nebula",
            catalogNames: "NGC 2359, SH2-298",
            telescope: scopeRasa, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2023, 10, 20),
            totalIntegrationHrs: 2.8,
            totalSubs: 343,
            notes: "",
            exposures:
            [
                (filterR,     30, 120),
                (filterG,     30, 115),
                (filterB,     30, 108),
            ]);

        // ── Project 12: IC 1396 Elephant's Trunk ─────────────────────
        AddProject(
            name: "IC 1396 Elephant's Trunk Nebula",
            targetName: "Elephant's Trunk Nebula",
            targetType: "Nebula",
            catalogNames: "IC 1396",
            telescope: scopeRasa, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2024, 10, 4),
            totalIntegrationHrs: 20.0,
            totalSubs: 317,
            notes: "",
            exposures:
            [
                (filterHa,   300, 79),
                (filterOiii, 300, 66),
                (filterSii,  300, 69),
                (filterR,     60, 27),
                (filterG,     60, 31),
                (filterB,     60, 45),
            ]);

        // ── Project 13: Mandel-Wilson 7 Cepheus ──────────────────────
        AddProject(
            name: "Mandel-Wilson 7 – Integrated Flux Nebula of Cepheus",
            targetName: "Mandel-Wilson 7",
            targetType: "Nebula",
            catalogNames: "MW 7",
            telescope: scopeRasa, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2024, 10, 7),
            totalIntegrationHrs: 10.4,
            totalSubs: 314,
            notes: "",
            exposures:
            [
                (filterR, 120, 126),
                (filterG, 120, 93),
                (filterB, 120, 95),
            ]);

        // ── Project 14: SH2 119 Clamshell Nebula ─────────────────────
        AddProject(
            name: "SH2 119 – The Clamshell Nebula",
            targetName: "Clamshell Nebula",
            targetType: "Nebula",
            catalogNames: "SH2-119",
            telescope: scopeRasa, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2024, 10, 24),
            totalIntegrationHrs: 16.9,
            totalSubs: 267,
            notes: "",
            exposures:
            [
                (filterHa,   300, 106),
                (filterOiii, 300, 36),
                (filterSii,  300, 54),
                (filterR,     30, 26),
                (filterG,     30, 19),
                (filterB,     30, 22),
            ]);

        // ── Project 15: SH2 275 Rosette Nebula ───────────────────────
        AddProject(
            name: "SH2 275 – Rosette Nebula",
            targetName: "Rosette Nebula",
            targetType: "Nebula",
            catalogNames: "SH2-275, NGC 2237",
            telescope: scopeRasa, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2024, 11, 8),
            totalIntegrationHrs: 17.1,
            totalSubs: 262,
            notes: "RGB: 71 × 60s, Narrowband: 191 × 300s across Ha/SII/OIII",
            exposures:
            [
                (filterHa,   300, 64),
                (filterOiii, 300, 64),
                (filterSii,  300, 63),
                (filterR,     60, 24),
                (filterG,     60, 24),
                (filterB,     60, 23),
            ]);

        // ── Project 16: VdB 152 Wolf's Cave Nebula ───────────────────
        AddProject(
            name: "VdB 152 Wolf's Cave Nebula",
            targetName: "Wolf's Cave Nebula",
            targetType: "Nebula",
            catalogNames: "VdB 152",
            telescope: scopeRasa, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2024, 9, 30),
            totalIntegrationHrs: 30.0,
            totalSubs: 483,
            notes: "",
            exposures:
            [
                (filterHa,   300, 200),
                (filterOiii, 300, 67),
                (filterSii,  300, 19),
                (filterR,    120, 61),
                (filterG,    120, 76),
                (filterB,    120, 60),
            ]);

        // ── Project 17: NGC 6188 Fighting Dragons of Ara (Deep Sky Chile) ──
        AddProject(
            name: "NGC 6188 – The Fighting Dragons of Ara",
            targetName: "Fighting Dragons of Ara",
            targetType: "Nebula",
            catalogNames: "NGC 6188, RCW 108",
            telescope: scopeTakahashi, camera: camQhyMono,
            site: siteDeepSky,
            completedAt: new DateTime(2025, 5, 15),
            totalIntegrationHrs: 50.0,
            totalSubs: 733,
            notes: "10Micron mount, Deep Sky Chile",
            exposures:
            [
                (filterHa,   300, 128),
                (filterSii,  300, 155),
                (filterOiii, 300, 143),
                (filterR,    180, 101),
                (filterG,    180, 102),
                (filterB,    180, 104),
            ]);

        // ── Project 18: NGC 3372 Great Carina Nebula (Deep Sky Chile) ─
        AddProject(
            name: "NGC 3372 – The Great Carina Nebula",
            targetName: "Carina Nebula",
            targetType: "Nebula",
            catalogNames: "NGC 3372, Eta Carinae",
            telescope: scopeTakahashi, camera: camQhyMono,
            site: siteDeepSky,
            completedAt: new DateTime(2025, 2, 4),
            totalIntegrationHrs: 36.0,
            totalSubs: 513,
            notes: "10Micron mount, Deep Sky Chile",
            exposures:
            [
                (filterHa,   300, 103),
                (filterSii,  300, 155),
                (filterOiii, 300, 165),
                (filterR,     60, 30),
                (filterG,     60, 30),
                (filterB,     60, 30),
            ]);

        // ── Project 19: NGC 6618 Omega Nebula ────────────────────────
        AddProject(
            name: "M17 Omega, M16 Eagle, SH2-54 Nebulas",
            targetName: "Nebulas of Scutum",
            targetType: "Nebula",
            catalogNames: "M17, M16, SH2-54",
            telescope: scopeRasa, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2025, 6, 11),
            totalIntegrationHrs: 9.0,
            totalSubs: 109,
            notes: "",
            exposures:
            [
                (filterHa,   300, 50),
                (filterOiii, 300, 30),
                (filterSii,  300, 29),
            ]);

        // ── Project 20: Brocchi's Cluster ────────────────────────────
        AddProject(
            name: "Collinder 399 – Brocchi's Cluster",
            targetName: "Brocchi's Cluster",
            targetType: "Cluster",
            catalogNames: "Cr 399, The Coathanger",
            telescope: scopeRasa, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2025, 6, 15),
            totalIntegrationHrs: 9.0,
            totalSubs: 180,
            notes: "",
            exposures:
            [
                (filterR, 180, 60),
                (filterG, 180, 60),
                (filterB, 180, 60),
            ]);

        // ── Project 21: SNR G119.5 CTA1 Supernova Remnant ────────────
        AddProject(
            name: "SNR G119.5+10.2 (CTA1)",
            targetName: "CTA1 Supernova Remnant",
            targetType: "Nebula",
            catalogNames: "SNR G119.5+10.2, CTA1",
            telescope: scopeRasa, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2025, 9, 30),
            totalIntegrationHrs: 36.0,
            totalSubs: 433,
            notes: "",
            exposures:
            [
                (filterHa,   300, 180),
                (filterOiii, 300, 200),
                (filterSii,  300, 53),
            ]);

        // ── Project 22: California Nebula (second imaging) ────────────
        AddProject(
            name: "NGC 1499 California Nebula (v2)",
            targetName: "California Nebula",
            targetType: "Nebula",
            catalogNames: "NGC 1499, SH2-220",
            telescope: scopeRasa, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2025, 9, 30),
            totalIntegrationHrs: 22.0,
            totalSubs: 264,
            notes: "Second imaging of this target with improved integration",
            exposures:
            [
                (filterHa,   300, 67),
                (filterOiii, 300, 103),
                (filterSii,  300, 94),
            ]);

        // ── Project 23: Pleiades Open Cluster ────────────────────────
        AddProject(
            name: "Pleiades",
            targetName: "Pleiades",
            targetType: "Cluster",
            catalogNames: "M45, Melotte 22",
            telescope: scopeRasa, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2025, 9, 30),
            totalIntegrationHrs: 24.0,
            totalSubs: 288,
            notes: "",
            exposures:
            [
                (filterR, 300, 107),
                (filterG, 300, 74),
                (filterB, 300, 107),
            ]);

        // ── Project 24: Dark Nebula LDN 673 ──────────────────────────
        AddProject(
            name: "LDN 673 – Dark Nebula",
            targetName: "LDN 673",
            targetType: "Nebula",
            catalogNames: "LDN 673",
            telescope: scopeRasa, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2025, 9, 30),
            totalIntegrationHrs: 19.0,
            totalSubs: 236,
            notes: "",
            exposures:
            [
                (filterR, 300, 81),
                (filterG, 300, 61),
                (filterB, 300, 94),
            ]);

        // ── Project 25: B213 Dark Nebula (TS-Optics 8" ONTC) ──────────
        AddProject(
            name: "Barnard 213",
            targetName: "Barnard 213 Dark Nebula",
            targetType: "Nebula",
            catalogNames: "B213",
            telescope: scopeTsOnt, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2026, 1, 15),
            totalIntegrationHrs: 25.0,
            totalSubs: 304,
            notes: "TS-Optics 8\" ONTC Newtonian Carbon with 1.0x corrector, Eq6R mount, William Optics 200mm guide scope",
            exposures:
            [
                (filterR, 300, 95),
                (filterG, 300, 114),
                (filterB, 300, 95),
            ]);

        // ── Project 26: The Rosette Nebula (TS-Optics 8" ONTC) ────────
        AddProject(
            name: "NGC 2244 – Rosette Nebula",
            targetName: "Rosette Nebula",
            targetType: "Nebula",
            catalogNames: "NGC 2244, NGC 2237",
            telescope: scopeTsOnt, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2026, 1, 15),
            totalIntegrationHrs: 15.0,
            totalSubs: 272,
            notes: "TS-Optics 8\" ONTC Newtonian Carbon with 1.0x corrector, Eq6R mount",
            exposures:
            [
                (filterHa,   300, 58),
                (filterOiii, 300, 32),
                (filterSii,  300, 59),
                (filterR,     60, 51),
                (filterG,     60, 41),
                (filterB,     60, 31),
            ]);

        // ── Project 27: Melotte 15 / IC 1805 Heart Nebula (Re-imaged with TPO RC 10") ─────
        AddProject(
            name: "Melotte 15",
            targetName: "Melotte 15",
            targetType: "Nebula",
            catalogNames: "Melotte 15, IC 1805",
            telescope: scopeConstructed, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2026, 1, 15),
            totalIntegrationHrs: 15.0,
            totalSubs: 315,
            notes: "TPO RC 10\" with TSRCRed-G2 0.8x reducer, CEM 120EC mount",
            exposures:
            [
                (filterHa,   300, 54),
                (filterOiii, 300, 54),
                (filterSii,  300, 37),
                (filterR,     60, 54),
                (filterG,     60, 54),
                (filterB,     60, 62),
            ]);

        // ── Project 28: Rosette Nebula Stars (TPO 10" Image) ──────────
        AddProject(
            name: "NGC 2244 – Stars of Rosette",
            targetName: "Rosette Nebula Stars",
            targetType: "Nebula",
            catalogNames: "NGC 2244",
            telescope: scopeConstructed, camera: camZwoMono,
            site: siteNexDome,
            completedAt: new DateTime(2026, 1, 20),
            totalIntegrationHrs: 7.5,
            totalSubs: 90,
            notes: "TPO RC 10\" at 1600mm, CEM120ec mount, OAG",
            exposures:
            [
                (filterSii,   300, 41),
                (filterHa,    300, 42),
                (filterOiii,  300,  7),
            ]);

        // Fill RA/Dec/Rotation for newly re-imaged targets
        SetSeedProjectCoordinates("NGC 2244 – Stars of Rosette", 6.52920, 4.937650, -0.35, db);
        // RA is given in decimal hours and Dec in decimal degrees, matching the RaHours and
        // DecDegrees properties. The third number is stored as RotationDeg.
        SetSeedProjectCoordinates("NGC 2244 – Rosette Nebula", 6.534980, 4.981600, -0.41, db);
        SetSeedProjectCoordinates("Melotte 15", 2.544650, 61.459750, -0.25, db);
        // Rotation values such as 135.87 or -92.0 are stored exactly as given; nothing here brings
        // angles into a fixed range.
        SetSeedProjectCoordinates("SNR G119.5+10.2 (CTA1)", 0.087880, 72.897500, 135.87, db);
        SetSeedProjectCoordinates("NGC 1499 California Nebula (v2)", 3.999430, 36.376610, 135.91, db);
        SetSeedProjectCoordinates("Pleiades", 3.771120, 24.171110, 135.76, db);
        SetSeedProjectCoordinates("NGC 6188 – The Fighting Dragons of Ara", 16.698970, -48.587680, -1.28, db);
        SetSeedProjectCoordinates("IC 1396 Elephant's Trunk Nebula", 21.649300, 57.501040, -91.96, db);
        SetSeedProjectCoordinates("NGC 3372 – The Great Carina Nebula", 10.679740, -59.320040, 134.70, db);
        SetSeedProjectCoordinates("SH2 275 – Rosette Nebula", 6.557550, 5.037810, 2.65, db);
        SetSeedProjectCoordinates("VdB 152 Wolf's Cave Nebula", 22.225980, 70.361160, 88.11, db);
        SetSeedProjectCoordinates("M17 Omega, M16 Eagle, SH2-54 Nebulas", 18.312740, -13.801370, -92.0, db);
        SetSeedProjectCoordinates("Wolf-Rayet 134", 20.169810, 36.166400, -2.48, db);
        SetSeedProjectCoordinates("NGC 6960 West Veil Nebula", 20.821800, 30.882380, 88.61, db);
        SetSeedProjectCoordinates("NGC 2359 Thor's Helmet", 7.313160, -13.209800, 89.02, db);
        SetSeedProjectCoordinates("LDN 1251", 22.409750, 75.310410, -1.98, db);
        SetSeedProjectCoordinates("NGC 6888 Crescent Nebula", 20.201870, 38.370860, -2.38, db);
        SetSeedProjectCoordinates("IC 1805 Heart Nebula", 2.546010, 61.402060, 90.49, db);
        // These calls only change tracked Project entities. Nothing reaches the database until the
        // SaveChanges at the end of Seed.
        SetSeedProjectCoordinates("B33 Horsehead Nebula", 5.683160, -2.464000, 89.47, db);

        // Fill RA/Dec for the remaining targets
        SetSeedProjectCoordinates("Barnard 213", 4.293330, 28.100000, 0.0, db);
        // The targets in this group all get a rotation of 0.0. Each name must match the name given
        // to AddProject character for character, including the en dashes, or the call silently
        // changes nothing.
        SetSeedProjectCoordinates("LDN 673 – Dark Nebula", 19.183330, 11.350000, 0.0, db);
        SetSeedProjectCoordinates("IC 2177 Seagull Nebula", 7.073890, -10.708330, 0.0, db);
        SetSeedProjectCoordinates("Mandel-Wilson 7 – Integrated Flux Nebula of Cepheus", 21.05, 68.17, 0.0, db);
        SetSeedProjectCoordinates("Collinder 399 – Brocchi's Cluster", 19.416670, 20.186110, 0.0, db);
        SetSeedProjectCoordinates("SH2 119 – The Clamshell Nebula", 21.31, 43.95, 0.0, db);
        SetSeedProjectCoordinates("Barnard 343", 20.224, 40.27, 0.0, db);
        SetSeedProjectCoordinates("VdB 123 Reflection Nebula in Serpens", 18.503, 1.20, 0.0, db);
        // This matches only the first California Nebula project. The "(v2)" project is a separate
        // row with its own coordinates set above.
        SetSeedProjectCoordinates("NGC 1499 California Nebula", 4.055, 36.421670, 0.0, db);

        // Commits all of the RA, Dec and rotation changes above in one batch.
        db.SaveChanges();
    }

    /// <summary>
    /// Seeds the three PlaneWave telescopes (DeltaRho 350, DeltaRho 500, CDK600)
    /// if they don't already exist in the database. These are needed to assign
    /// images captured with these scopes.
    /// </summary>
    public static void SeedPlaneWaveTelescopesIfNeeded(LogbookDbContext db)
    {
        // Returns early only when the flag row holds "1".
        var existing = db.AppSettings.FirstOrDefault(s => s.Key == PlaneWaveSeedFlag);
        if (existing != null && existing.Value == "1") return;

        // Only add if not already present
        var hasPlanewaveScopes = db.Telescopes.Any(t => t.Brand == "PlaneWave");
        // The check is by Brand alone. If any PlaneWave telescope exists, whether Seed or a user
        // added it, none of the three is added, even when the other two are missing.
        if (!hasPlanewaveScopes)
        {
            // These field values duplicate the PlaneWave rows created in Seed.
            db.Telescopes.AddRange(
                new Telescope
                {
                    Name = "PlaneWave DeltaRho 350",
                    Brand = "PlaneWave",
                    Model = "DeltaRho 350",
                    OpticalDesign = "Corrected Dall-Kirkham",
                    ApertureMm = 350,
                    FocalLengthMm = 1050,
                    ObstructionPercent = 39,
                    ImageCircleMm = 60,
                    BackfocusMm = 64.1,
                    WeightKg = 32,
                    LengthMm = 838,
                },
                new Telescope
                {
                    Name = "PlaneWave DeltaRho 500",
                    Brand = "PlaneWave",
                    Model = "DeltaRho 500",
                    OpticalDesign = "Corrected Dall-Kirkham",
                    ApertureMm = 508,
                    FocalLengthMm = 1537,
                    ObstructionPercent = 40,
                    ImageCircleMm = 70,
                    BackfocusMm = 147.6,
                    WeightKg = 52,
                    LengthMm = 1194,
                },
                new Telescope
                {
                    Name = "PlaneWave CDK600",
                    Brand = "PlaneWave",
                    Model = "CDK600",
                    OpticalDesign = "Corrected Dall-Kirkham",
                    ApertureMm = 610,
                    FocalLengthMm = 3962,
                    ObstructionPercent = 41,
                    ImageCircleMm = 70,
                    BackfocusMm = 133,
                    WeightKg = 109,
                    LengthMm = 1778,
                }
            );
        }

        // The flag is set whether or not telescopes were added, so later deleting the PlaneWave
        // rows does not make this method add them back.
        db.AppSettings.Add(new AppSetting { Key = PlaneWaveSeedFlag, Value = "1" });
        // Saves the new telescopes, if any, together with the flag in one call.
        db.SaveChanges();
    }

    /// <summary>
    /// Adds the four built-in moon profiles the editor orders and protects: "No Moon" (the Moon
    /// must be down), then Strict, Moderate and Relaxed, each asking less separation and a
    /// narrower window around full moon. A profile whose name is already taken is left alone.
    /// </summary>
    public static void SeedMoonProfilesIfNeeded(LogbookDbContext db)
    {
        // Uses the same flag handling as SeedIfNeeded: "1" returns at once, and any other value is
        // removed and replaced at the end.
        var existing = db.AppSettings.FirstOrDefault(s => s.Key == MoonProfilesSeedFlag);
        if (existing != null && existing.Value == "1") return;
        if (existing != null) db.AppSettings.Remove(existing);

        // MoonSeparationDeg is in degrees and MoonAvoidanceWidthDays in days, for example Strict
        // at 120 and 14 and Relaxed at 60 and 7. Only "No Moon" sets MoonMaxAltitude and
        // MaxMoonIlluminationPct (both 0); the other three keep the model's defaults for those two
        // properties.
        var builtIn = new[]
        {
            new MoonAvoidanceProfile { Name = "No Moon", Description = "Only while the Moon is below the horizon.", MoonSeparationDeg = 180, MoonAvoidanceWidthDays = 14, MoonMaxAltitude = 0, MaxMoonIlluminationPct = 0 },
            new MoonAvoidanceProfile { Name = "Strict", Description = "Far from the Moon around full moon.", MoonSeparationDeg = 120, MoonAvoidanceWidthDays = 14 },
            new MoonAvoidanceProfile { Name = "Moderate", Description = "Between Strict and Relaxed.", MoonSeparationDeg = 90, MoonAvoidanceWidthDays = 10 },
            new MoonAvoidanceProfile { Name = "Relaxed", Description = "Close to the Moon is allowed.", MoonSeparationDeg = 60, MoonAvoidanceWidthDays = 7 },
        };
        // Each name is checked with its own database query as the loop runs. A profile already
        // stored under that name, built-in or user-made, is neither replaced nor marked IsBuiltIn.
        foreach (var profile in builtIn.Where(p => !db.MoonAvoidanceProfiles.Any(x => x.Name == p.Name)))
        {
            // IsBuiltIn is set here rather than in the initialisers above, so it reaches only the
            // rows this call actually adds.
            profile.IsBuiltIn = true;
            db.MoonAvoidanceProfiles.Add(profile);
        }
        // The flag is written even when all four names were already taken and nothing was added.
        db.AppSettings.Add(new AppSetting { Key = MoonProfilesSeedFlag, Value = "1" });
        db.SaveChanges();
    }

    /// <summary>
    /// Updates the RA, Dec and rotation for a seed project by matching its exact name.
    /// </summary>
    private static void SetSeedProjectCoordinates(string name, double ra, double dec, double rot, LogbookDbContext db)
    {
        // Takes the first project whose Name equals the given string. If two projects share a
        // name, only one is updated, and no ordering fixes which one.
        var proj = db.Projects.FirstOrDefault(p => p.Name == name);
        // A name with no match is skipped without error, so a mistyped name leaves that project's
        // coordinates unset.
        if (proj != null)
        {
            // The found entity is tracked by the context, so these assignments are persisted by
            // the caller's next SaveChanges; this method does not save.
            proj.RaHours = ra;
            proj.DecDegrees = dec;
            proj.RotationDeg = rot;
        }
    }

}
