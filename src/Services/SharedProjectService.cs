/*
 * Packs one logbook project into a ZIP share file and reads such a file back. The export includes
 * its telescope, camera, site, mosaic panels, exposure sets, referenced filters and moon profiles,
 * and optionally its site's remote connections. Export loads the project graph through the
 * database context, maps entities to DTOs, and writes a project JSON entry, a manifest JSON entry
 * and up to three PNG entries. ReadPreview opens the same archive and reports, by exact name,
 * which telescope, camera and site already exist so the caller can collect confirmed names.
 * CommitImport takes those names, reuses or creates equipment, filters, profiles and an imaging
 * system, copies images to a local folder, and inserts the project with freshly generated Ids.
 * Both directions share the entry-name constants and one set of serializer options, so what Export
 * writes is what the readers expect.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;

namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// Exports and imports .astropm shared project files (ZIP archives).
/// </summary>
public static class SharedProjectService
{
    /// <summary>
    /// Export writes each entry under these exact paths and the import methods look entries up by
    /// the same strings, so renaming one makes files written with the other name lose that entry on
    /// import.
    /// </summary>
    private const string ManifestEntryName  = "manifest.json";
    private const string ProjectEntryName   = "project.json";
    private const string SkyViewEntryName   = "images/skyview.png";
    private const string ReferenceEntryName = "images/reference.png";
    private const string FinalEntryName     = "images/final.png";
    /// <summary>
    /// Public so callers can build save and open dialogs with the same extension the share files
    /// use.
    /// </summary>
    public  const string ShareFileExtension = ".astropm";

    /// <summary>
    /// Used for both serializing and deserializing, so camelCase property names and string enum
    /// values round-trip; the null-ignore rule only affects writing, which keeps unset optional
    /// fields out of the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented             = true,
        PropertyNamingPolicy      = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition    = JsonIgnoreCondition.WhenWritingNull,
        Converters                = { new JsonStringEnumConverter() }
    };

    // ===================================================================
    // Export
    // ===================================================================

    public static void Export(int projectId, string outputPath, string? shareProvider = null, string? shareUrl = null, bool includeRemoteConnections = false)
    {
        // The context is disposed when Export returns, so every query, including the lazy filter
        // and remote connection lookups below, must run to completion inside this method.
        using var db = new LogbookDbContext();

        // Two Include chains through Panels are needed because each ThenInclude path reaches only
        // one navigation of ExposureSet, here Filter and MoonAvoidanceProfile; an unknown Id
        // throws instead of writing an empty package.
        var project = db.Projects
            .Include(p => p.Telescope)
            .Include(p => p.Camera)
            .Include(p => p.ObservingSite)
            .Include(p => p.ImagingSystem)
            .Include(p => p.Panels)
                .ThenInclude(panel => panel.ExposureSets)
                    .ThenInclude(es => es.Filter)
            .Include(p => p.Panels)
                .ThenInclude(panel => panel.ExposureSets)
                    .ThenInclude(es => es.MoonAvoidanceProfile)
            .FirstOrDefault(p => p.Id == projectId)
            ?? throw new InvalidOperationException($"Project {projectId} not found.");

        // BuildPackage maps the project, equipment and panels; the moon profiles, filters and
        // connections are added to the package afterwards because they come from collections
        // across panels or from separate queries.
        var package = BuildPackage(project);

        // Collect unique moon profiles referenced by this project's exposure sets
        package.MoonProfiles = project.Panels
            .SelectMany(panel => panel.ExposureSets)
            .Where(es => es.MoonAvoidanceProfile is not null)
            .Select(es => es.MoonAvoidanceProfile!)
            .GroupBy(mp => mp.Id)
            .Select(g => MapMoonProfile(g.First()))
            .ToList();

        // Lookup filters
        var filterIds = project.Panels
            .SelectMany(p => p.ExposureSets)
            .Where(es => es.FilterId.HasValue)
            .Select(es => es.FilterId!.Value)
            .Distinct()
            .ToList();

        // Filters are fetched by the distinct Ids collected above, so a filter used by several
        // exposure sets appears once; their original Ids travel with them so import can remap
        // exposure sets.
        var filters = db.Filters.Where(f => filterIds.Contains(f.Id)).ToList();
        package.Filters = filters.Select(MapFilter).ToList();

        // Connections are only exported when the caller opts in and the project has a site, since
        // they are stored per site rather than per project.
        if (includeRemoteConnections && project.ObservingSiteId.HasValue)
        {
            // Every connection of the project's site is included, not only ones tied to this
            // project.
            var connections = db.RemoteConnections.Where(r => r.ObservingSiteId == project.ObservingSiteId.Value).ToList();
            package.RemoteConnections = connections.Select(MapRemoteConnection).ToList();
        }

        // The stream below opens with CreateNew, which throws when the file exists, so an existing
        // file at the path is removed first to allow overwriting.
        if (File.Exists(outputPath)) File.Delete(outputPath);

        // The archive owns the FileStream and closes it on dispose; the ZIP central directory is
        // only written then, so the file is complete only after Export returns.
        using var zip = new ZipArchive(new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write), ZipArchiveMode.Create);
        // The project entry goes first and the manifest second; readers look entries up by name,
        // so the order within the archive has no effect on import.
        WriteJson(zip, ProjectEntryName, package);
        // The manifest carries share provider and URL, which ReadPreview surfaces but CommitImport
        // does not read.
        WriteJson(zip, ManifestEntryName, BuildManifest(project, shareProvider, shareUrl));

        // An empty or null thumbnail produces no entry, and import then leaves the new project's
        // thumbnail null.
        if (project.ThumbnailPng is { Length: > 0 })
            WriteBytes(zip, SkyViewEntryName, project.ThumbnailPng);

        // Prefers the image file on disk and falls back to the stored bytes, so an export works
        // for projects that have either form.
        var refBytes = LoadImageBytes(project.ReferenceImagePath, project.ReferenceImagePng);
        if (refBytes is not null)
            WriteBytes(zip, ReferenceEntryName, refBytes);

        var finalBytes = LoadImageBytes(project.FinalImagePath, project.FinalImagePng);
        if (finalBytes is not null)
            WriteBytes(zip, FinalEntryName, finalBytes);
    }

    // ===================================================================
    // Import preview
    // ===================================================================

    public static SharedProjectPreview ReadPreview(string filePath)
    {
        // Opened read-only; the archive and stream stay open until the method returns, after the
        // database checks.
        using var zip = new ZipArchive(new FileStream(filePath, FileMode.Open, FileAccess.Read), ZipArchiveMode.Read);

        // Thrown both when the entry is absent and when it deserializes to null; malformed JSON
        // surfaces as the serializer's own exception instead.
        var package = ReadJson<SharedProjectPackage>(zip, ProjectEntryName)
                      ?? throw new InvalidDataException("project.json missing or invalid.");
        // The manifest is optional here, so a file without it still previews, with null share
        // provider and URL.
        var manifest = ReadJson<SharedProjectManifest>(zip, ManifestEntryName);

        // The context is only used for name lookups; nothing is written during preview.
        using var db = new LogbookDbContext();
        var preview = new SharedProjectPreview
        {
            Package = package,
            ShareProvider = manifest?.ShareProvider,
            ShareUrl = manifest?.ShareUrl
        };

        // Check equipment existence
        if (package.Telescope is { } t)
        {
            // Exact name comparison as performed by the database; a match means CommitImport will
            // reuse that record if the user keeps the name, otherwise it creates a new one.
            var match = db.Telescopes.FirstOrDefault(x => x.Name == t.Name);
            preview.TelescopeMatch = match is not null;
            // The proposed name is the package's own name, which the caller can offer for the user
            // to edit before committing.
            preview.TelescopeProposedName = t.Name;
        }

        if (package.Camera is { } c)
        {
            var match = db.Cameras.FirstOrDefault(x => x.Name == c.Name);
            preview.CameraMatch = match is not null;
            preview.CameraProposedName = c.Name;
        }

        if (package.ObservingSite is { } s)
        {
            var match = db.ObservingSites.FirstOrDefault(x => x.Name == s.Name);
            preview.SiteMatch = match is not null;
            preview.SiteProposedName = s.Name;
        }

        // For any equipment the package lacks, the corresponding match flag and proposed name are
        // left unset.
        return preview;
    }

    // ===================================================================
    // Import commit
    // ===================================================================

    /// <summary>
    /// Import a .astropm share file with the user's resolved names. Returns the new project Id.
    /// </summary>
    public static int CommitImport(string filePath, SharedProjectImportChoices choices)
    {
        // The file is reopened independently of ReadPreview, so the preview result is not needed,
        // only the user's choices.
        using var zip = new ZipArchive(new FileStream(filePath, FileMode.Open, FileAccess.Read), ZipArchiveMode.Read);

        // Same failure rule as in ReadPreview: a missing or null project entry aborts before
        // anything is written to the database.
        var package = ReadJson<SharedProjectPackage>(zip, ProjectEntryName)
                      ?? throw new InvalidDataException("project.json missing or invalid.");

        using var db = new LogbookDbContext();

        // Equipment is resolved first because the filter lookup needs the telescope Id and the
        // imaging system needs all three; a blank confirmed name yields null and the project is
        // stored without that item.
        var telescopeId = ResolveTelescope(db, package.Telescope, choices.TelescopeName);
        var cameraId = ResolveCamera(db, package.Camera, choices.CameraName);
        var siteId = ResolveSite(db, package.ObservingSite, choices.SiteName);

        // Import filters — keep an original Id → local Id map for exposure set remapping
        var filterIdMap = new Dictionary<int, int>(); // original filter Id -> new/existing filter Id
        // Filters are matched by name within the resolved telescope, so the same filter name under
        // another telescope produces a new filter record.
        if (package.Filters is not null)
        {
            foreach (var f in package.Filters)
            {
                // When telescopeId is null this looks for a filter with the same name and no
                // telescope.
                var existing = db.Filters.FirstOrDefault(x => x.Name == f.Name && x.TelescopeId == telescopeId);
                if (existing is null)
                {
                    var newFilter = new Filter
                    {
                        Name = f.Name, Brand = f.Brand ?? "", Type = f.Type ?? "",
                        Size = f.Size ?? "", Shape = f.Shape ?? "", MountType = f.MountType ?? "",
                        BandwidthNm = f.BandwidthNm, CenterWavelengthNm = f.CenterWavelengthNm,
                        ThicknessMm = f.ThicknessMm, ColorHex = f.ColorHex ?? "",
                        DefaultExposureSec = f.DefaultExposureSec,
                        TelescopeId = telescopeId,
                        CreatedAt = DateTime.UtcNow
                    };
                    db.Filters.Add(newFilter);
                    // Saved immediately so the database assigns newFilter.Id before it goes into
                    // the map; each SaveChanges commits on its own, so earlier inserts remain if a
                    // later step throws.
                    db.SaveChanges();
                    // Keys are the exporter's filter Ids from MapFilter; exposure sets carry those
                    // same Ids and are remapped through this dictionary below.
                    filterIdMap[f.Id] = newFilter.Id;
                }
                else
                {
                    filterIdMap[f.Id] = existing.Id;
                }
            }
        }

        // Import moon avoidance profiles from the share package
        var moonProfileIdMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Profiles are keyed by name, not Id, because exposure sets reference them by
        // MoonProfileName in the package.
        if (package.MoonProfiles is not null)
        {
            foreach (var mp in package.MoonProfiles)
            {
                // Blank names are skipped since they could never be referenced, and a name already
                // mapped, compared case-insensitively, is handled only once, e.g. "Narrowband" and
                // "narrowband" map to the same local profile.
                if (string.IsNullOrWhiteSpace(mp.Name) || moonProfileIdMap.ContainsKey(mp.Name))
                    continue;

                // An existing profile with the same name is reused unchanged, so the package's
                // settings for that profile are not applied.
                var existing = db.MoonAvoidanceProfiles.FirstOrDefault(x => x.Name == mp.Name);
                if (existing is not null)
                {
                    moonProfileIdMap[mp.Name] = existing.Id;
                    continue;
                }

                // Imported profiles are always stored as user profiles, never built-in.
                var profile = new MoonAvoidanceProfile
                {
                    Name                    = mp.Name,
                    Description             = mp.Description ?? "",
                    MoonSeparationDeg       = mp.MoonSeparationDeg,
                    MoonAvoidanceWidthDays  = mp.MoonAvoidanceWidthDays,
                    MoonRelaxScale          = mp.MoonRelaxScale,
                    MoonMinAltitude         = mp.MoonMinAltitude,
                    MoonMaxAltitude         = mp.MoonMaxAltitude,
                    MaxMoonIlluminationPct  = mp.MaxMoonIlluminationPct,
                    IsBuiltIn               = false,
                    CreatedAt               = DateTime.UtcNow
                };
                db.MoonAvoidanceProfiles.Add(profile);
                // Saved per profile so profile.Id is assigned before it is recorded in the map.
                db.SaveChanges();
                moonProfileIdMap[mp.Name] = profile.Id;
            }
        }

        // Runs after equipment resolution so a newly created imaging system links to the resolved
        // site, telescope and camera Ids; a blank name means no imaging system.
        var imagingSystemId = ResolveImagingSystem(db, package.Project.ImagingSystemName,
            siteId, telescopeId, cameraId);

        // Write images to the ImportedImages folder (not in DB)
        string? finalPath = null, refPath = null;
        // Images are written under the local application data folder rather than stored as blobs,
        // and the folder is created if missing.
        var imagesDir = GetImportedImagesDirectory();
        Directory.CreateDirectory(imagesDir);
        // One stamp and one suffix are shared by both images of this import; the first eight hex
        // digits of a hyphen-free GUID keep two imports within the same second from colliding,
        // while the reference_ and final_ prefixes keep the pair apart.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var rand  = Guid.NewGuid().ToString("N")[..8];

        // Each image entry is optional; when absent the matching path stays null on the project.
        var refEntry = zip.GetEntry(ReferenceEntryName);
        if (refEntry is not null)
        {
            refPath = Path.Combine(imagesDir, $"reference_{stamp}_{rand}.png");
            // The scoped usings close both the entry stream and the file before the next entry is
            // opened.
            using var s = refEntry.Open();
            using var dest = File.Create(refPath);
            s.CopyTo(dest);
        }

        var finalEntry = zip.GetEntry(FinalEntryName);
        if (finalEntry is not null)
        {
            finalPath = Path.Combine(imagesDir, $"final_{stamp}_{rand}.png");
            using var s = finalEntry.Open();
            using var dest = File.Create(finalPath);
            s.CopyTo(dest);
        }

        // SkyView thumbnail stays in DB (small, integral)
        byte[]? thumbnail = null;
        // The thumbnail is read fully into memory because it is stored on the project record,
        // unlike the other two images.
        var thumbEntry = zip.GetEntry(SkyViewEntryName);
        if (thumbEntry is not null)
        {
            using var s = thumbEntry.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            thumbnail = ms.ToArray();
        }

        // Create the project record
        var pack = package.Project;
        // Only planning data is copied; status is forced to Active and the record is flagged as
        // imported.
        var newProject = new Project
        {
            Name                 = pack.Name,
            TargetName           = pack.TargetName,
            TargetType           = pack.TargetType ?? "",
            RaHours              = pack.RaHours,
            DecDegrees           = pack.DecDegrees,
            FieldOfViewArcmin    = pack.FieldOfViewArcmin,
            RotationDeg          = pack.RotationDeg,
            Description          = pack.Description ?? "",
            CatalogNames         = pack.CatalogNames ?? "",
            PanelRows            = Math.Max(1, pack.PanelRows),
            PanelColumns         = Math.Max(1, pack.PanelColumns),
            PanelOverlapPercent  = pack.PanelOverlapPercent,
            MinTargetAltitude    = pack.MinTargetAltitude,
            MinTimeOnTargetHrs   = pack.MinTimeOnTargetHrs,
            MoonAvoidanceEnabled = pack.MoonAvoidanceEnabled,
            MoonSeparationDeg    = pack.MoonSeparationDeg,
            MoonAvoidanceWidthDays = pack.MoonAvoidanceWidthDays,
            MoonRelaxScale       = pack.MoonRelaxScale,
            MoonMinAltitude      = pack.MoonMinAltitude,
            MoonMaxAltitude      = pack.MoonMaxAltitude,
            NightModeEnabled     = pack.NightModeEnabled,
            TwilightTypeIndex    = pack.TwilightTypeIndex,
            TelescopeId          = telescopeId,
            CameraId             = cameraId,
            ObservingSiteId      = siteId,
            ImagingSystemId      = imagingSystemId,
            ThumbnailPng         = thumbnail,
            FinalImagePath       = finalPath,
            ReferenceImagePath   = refPath,
            Status               = ProjectStatus.Active,
            Notes                = pack.Notes ?? "",
            IsImported           = true,
            CreatedAt            = DateTime.UtcNow
        };
        db.Projects.Add(newProject);
        // Saved before panels are created because each panel needs newProject.Id as its foreign
        // key.
        db.SaveChanges();

        // Create panels and exposure sets
        if (package.Panels is not null)
        {
            // Panels are inserted in PanelIndex order, matching the order BuildPackage exported
            // them in.
            foreach (var panelPack in package.Panels.OrderBy(p => p.PanelIndex))
            {
                // A missing label becomes "Main".
                var panel = new MosaicPanel
                {
                    ProjectId  = newProject.Id,
                    PanelIndex = panelPack.PanelIndex,
                    Label      = panelPack.Label ?? "Main",
                    RaHours    = panelPack.RaHours,
                    DecDegrees = panelPack.DecDegrees,
                    RotationDeg = panelPack.RotationDeg,
                    Notes      = panelPack.Notes ?? ""
                };
                db.MosaicPanels.Add(panel);
                // Saved per panel so panel.Id exists for its exposure sets.
                db.SaveChanges();

                if (panelPack.ExposureSets is not null)
                {
                    foreach (var esPack in panelPack.ExposureSets)
                    {
                        int? mappedFilterId = null;
                        // A set whose filter Id is missing or was not in the package's filter list
                        // gets no filter rather than failing.
                        if (esPack.FilterId.HasValue && filterIdMap.TryGetValue(esPack.FilterId.Value, out var newFilterId))
                            mappedFilterId = newFilterId;

                        // Acquisition counts start at zero because frames captured elsewhere do
                        // not exist locally, and binning is clamped to at least 1 on each axis.
                        var es = new ExposureSet
                        {
                            MosaicPanelId      = panel.Id,
                            FilterId           = mappedFilterId,
                            ExposureLengthSec  = esPack.ExposureLengthSec,
                            PlannedCount       = esPack.PlannedCount,
                            AcquiredCount      = 0,
                            AcceptedCount      = 0,
                            Gain               = esPack.Gain,
                            Offset             = esPack.Offset,
                            BinningX           = Math.Max(1, esPack.BinningX),
                            BinningY           = Math.Max(1, esPack.BinningY),
                            ReadoutMode        = esPack.ReadoutMode ?? "",
                            AvoidLunar         = esPack.AvoidLunar,
                            MoonAvoidanceProfileId = !string.IsNullOrWhiteSpace(esPack.MoonProfileName) &&
                                moonProfileIdMap.TryGetValue(esPack.MoonProfileName, out var pid) ? pid : null,
                            SubsFolderPath     = string.IsNullOrWhiteSpace(choices.LocalFolderPath) ? "" : choices.LocalFolderPath,
                            RemoteFolderPath    = "",
                            Notes              = esPack.Notes ?? "",
                            CreatedAt          = DateTime.UtcNow
                        };
                        db.ExposureSets.Add(es);
                    }
                    // All sets of one panel are saved together; a panel with a null set list is
                    // saved without sets.
                    db.SaveChanges();
                }
            }
        }

        // Import remote connections included in the package
        if (package.RemoteConnections is not null && package.RemoteConnections.Count > 0 && siteId.HasValue)
        {
            // Skip connections already listed for this site
            var existing = db.RemoteConnections
                .Where(r => r.ObservingSiteId == siteId.Value)
                .Select(r => new { r.ServiceType, r.ConnectionName })
                .ToHashSet();

            // Connections are only added when a site was resolved, since each one must belong to a
            // site.
            foreach (var rcDto in package.RemoteConnections)
            {
                // Anonymous types with the same property names, types and order share one type and
                // compare member-wise, so this matches on the ServiceType and ConnectionName pair;
                // duplicates within the package itself are not checked against each other.
                if (existing.Contains(new { rcDto.ServiceType, rcDto.ConnectionName }))
                    continue;
                // All fields except FilePath are copied from the package, with nulls turned into
                // empty strings.
                db.RemoteConnections.Add(new RemoteConnection
                {
                    ObservingSiteId = siteId.Value,
                    ServiceType     = rcDto.ServiceType ?? "",
                    ConnectionName  = rcDto.ConnectionName ?? "",
                    RemoteId        = rcDto.RemoteId ?? "",
                    Username        = rcDto.Username ?? "",
                    Password        = rcDto.Password ?? "",
                    FilePath        = "", // Stays local — user must re-pick
                    Notes           = rcDto.Notes ?? "",
                    IsDefault       = rcDto.IsDefault,
                    CreatedAt       = DateTime.UtcNow
                });
            }
            // One save covers all new connections for the site.
            db.SaveChanges();
        }

        // The Id was assigned at the project's first SaveChanges.
        return newProject.Id;
    }

    // ===================================================================
    // Equipment resolution (create if missing)
    // ===================================================================

    private static int? ResolveImagingSystem(LogbookDbContext db, string? name, int? siteId, int? telescopeId, int? cameraId)
    {
        // A blank name means the project had no imaging system, so none is looked up or created.
        if (string.IsNullOrWhiteSpace(name))
            return null;

        // Trimming happens before lookup and storage, so " Rig A " matches an existing "Rig A".
        var trimmed = name.Trim();
        var existing = db.ImagingSystems.FirstOrDefault(s => s.Name == trimmed);
        if (existing is not null)
            return existing.Id;

        // Matching is by name only; an existing system with that name is reused even if its site,
        // telescope or camera differ.
        var entity = new ImagingSystem
        {
            Name = trimmed,
            ObservingSiteId = siteId,
            TelescopeId = telescopeId,
            CameraId = cameraId,
            Enabled = true,
            CreatedAt = DateTime.UtcNow
        };
        db.ImagingSystems.Add(entity);
        db.SaveChanges();
        return entity.Id;
    }

    private static int? ResolveTelescope(LogbookDbContext db, TelescopeDto? dto, string? confirmedName)
    {
        // A blank confirmed name is how the user chooses to import without a telescope.
        if (dto is null || string.IsNullOrWhiteSpace(confirmedName)) return null;

        // Lookup uses the user's confirmed name, not the package name, so renaming in the preview
        // creates a new telescope.
        var existing = db.Telescopes.FirstOrDefault(t => t.Name == confirmedName);
        if (existing is not null) return existing.Id;

        // The new record takes the confirmed name and every other field from the package, with
        // null strings replaced by empty ones.
        var tel = new Telescope
        {
            Name = confirmedName, Brand = dto.Brand ?? "", Model = dto.Model ?? "",
            OpticalDesign = dto.OpticalDesign ?? "", ApertureMm = dto.ApertureMm,
            FocalLengthMm = dto.FocalLengthMm, ObstructionPercent = dto.ObstructionPercent,
            ReducerFactor = dto.ReducerFactor, WeightKg = dto.WeightKg,
            LengthMm = dto.LengthMm, ImageCircleMm = dto.ImageCircleMm,
            BackfocusMm = dto.BackfocusMm, SpotSizeAxisUm = dto.SpotSizeAxisUm,
            SpotSizeEdgeUm = dto.SpotSizeEdgeUm, FocuserTravelMm = dto.FocuserTravelMm,
            FocuserMmPerTurn = dto.FocuserMmPerTurn, Notes = dto.Notes ?? "",
            CreatedAt = DateTime.UtcNow
        };
        db.Telescopes.Add(tel);
        db.SaveChanges();
        return tel.Id;
    }

    private static int? ResolveCamera(LogbookDbContext db, CameraDto? dto, string? confirmedName)
    {
        // Same opt-out and lookup rules as ResolveTelescope, applied to cameras.
        if (dto is null || string.IsNullOrWhiteSpace(confirmedName)) return null;

        var existing = db.Cameras.FirstOrDefault(c => c.Name == confirmedName);
        if (existing is not null) return existing.Id;

        // Empty text settings get defaults: binning "1x1", readout modes a one-item list holding
        // "Default", default readout mode "Default", gain modes an empty JSON array; all three
        // binning options are enabled.
        var cam = new Camera
        {
            Name = confirmedName, Brand = dto.Brand ?? "", Model = dto.Model ?? "",
            SensorName = dto.SensorName ?? "", SensorWidthPx = dto.SensorWidthPx,
            SensorHeightPx = dto.SensorHeightPx, PixelSizeUm = dto.PixelSizeUm,
            IsCooled = dto.IsCooled, IsColor = dto.IsColor, BitDepth = dto.BitDepth,
            ReadNoiseE = dto.ReadNoiseE, FullWellCapacityE = dto.FullWellCapacityE,
            QuantumEfficiency = dto.QuantumEfficiency,
            DarkCurrentEPerSecAt20C = dto.DarkCurrentEPerSecAt20C,
            GainEPerADU = dto.GainEPerADU, DefaultGain = dto.DefaultGain,
            DefaultOffset = dto.DefaultOffset,
            DefaultBinning = string.IsNullOrEmpty(dto.DefaultBinning) ? "1x1" : dto.DefaultBinning,
            Binning1x1 = true, Binning2x2 = true, Binning3x3 = true,
            GainModesJson = dto.GainModesJson ?? "[]",
            ReadoutModesJson = string.IsNullOrEmpty(dto.ReadoutModesJson) ? "[\"Default\"]" : dto.ReadoutModesJson,
            DefaultReadoutMode = string.IsNullOrEmpty(dto.DefaultReadoutMode) ? "Default" : dto.DefaultReadoutMode,
            Notes = dto.Notes ?? "",
            CreatedAt = DateTime.UtcNow
        };
        db.Cameras.Add(cam);
        db.SaveChanges();
        return cam.Id;
    }

    private static int? ResolveSite(LogbookDbContext db, ObservingSiteDto? dto, string? confirmedName)
    {
        // Same opt-out and lookup rules as ResolveTelescope, applied to observing sites.
        if (dto is null || string.IsNullOrWhiteSpace(confirmedName)) return null;

        var existing = db.ObservingSites.FirstOrDefault(s => s.Name == confirmedName);
        if (existing is not null) return existing.Id;

        // Coordinates, elevation and sky class come from the package as given.
        var site = new ObservingSite
        {
            Name = confirmedName, PierName = dto.PierName ?? "",
            LatitudeDeg = dto.LatitudeDeg, LongitudeDeg = dto.LongitudeDeg,
            ElevationM = dto.ElevationM, BortleClass = dto.BortleClass,
            TimeZoneId = dto.TimeZoneId ?? "", ObservatoryType = dto.ObservatoryType ?? "",
            Notes = dto.Notes ?? "", CreatedAt = DateTime.UtcNow
        };
        db.ObservingSites.Add(site);
        db.SaveChanges();
        return site.Id;
    }

    // ===================================================================
    // Build / Write
    // ===================================================================

    private static SharedProjectPackage BuildPackage(Project project)
    {
        // Panels are ordered by PanelIndex so the JSON lists them in grid order; equipment is null
        // when the project has none.
        var package = new SharedProjectPackage();
        package.Project           = MapProject(project);
        package.Telescope         = project.Telescope is not null ? MapTelescope(project.Telescope) : null;
        package.Camera            = project.Camera is not null ? MapCamera(project.Camera) : null;
        package.ObservingSite     = project.ObservingSite is not null ? MapSite(project.ObservingSite) : null;
        package.Panels            = project.Panels.OrderBy(p => p.PanelIndex).Select(MapPanel).ToList();
        return package;
    }

    /// <summary>
    /// The imaging system is exported by name only; CommitImport resolves it back by name.
    /// </summary>
    private static ProjectDto MapProject(Project p) => new()
    {
        Name = p.Name, TargetName = p.TargetName, TargetType = p.TargetType,
        RaHours = p.RaHours, DecDegrees = p.DecDegrees,
        FieldOfViewArcmin = p.FieldOfViewArcmin, RotationDeg = p.RotationDeg,
        Description = p.Description, CatalogNames = p.CatalogNames,
        PanelRows = p.PanelRows, PanelColumns = p.PanelColumns,
        PanelOverlapPercent = p.PanelOverlapPercent,
        MinTargetAltitude = p.MinTargetAltitude, MinTimeOnTargetHrs = p.MinTimeOnTargetHrs,
        MoonAvoidanceEnabled = p.MoonAvoidanceEnabled,
        MoonSeparationDeg = p.MoonSeparationDeg,
        MoonAvoidanceWidthDays = p.MoonAvoidanceWidthDays,
        MoonRelaxScale = p.MoonRelaxScale,
        MoonMinAltitude = p.MoonMinAltitude, MoonMaxAltitude = p.MoonMaxAltitude,
        NightModeEnabled = p.NightModeEnabled, TwilightTypeIndex = p.TwilightTypeIndex,
        ImagingSystemName = p.ImagingSystem?.Name,
        Notes = p.Notes
    };

    /// <summary>
    /// Copies every telescope field by value, including Name, which ReadPreview uses for matching.
    /// </summary>
    private static TelescopeDto MapTelescope(Telescope t) => new()
    {
        Name = t.Name, Brand = t.Brand, Model = t.Model, OpticalDesign = t.OpticalDesign,
        ApertureMm = t.ApertureMm, FocalLengthMm = t.FocalLengthMm,
        ObstructionPercent = t.ObstructionPercent, ReducerFactor = t.ReducerFactor,
        WeightKg = t.WeightKg, LengthMm = t.LengthMm, ImageCircleMm = t.ImageCircleMm,
        BackfocusMm = t.BackfocusMm, SpotSizeAxisUm = t.SpotSizeAxisUm,
        SpotSizeEdgeUm = t.SpotSizeEdgeUm, FocuserTravelMm = t.FocuserTravelMm,
        FocuserMmPerTurn = t.FocuserMmPerTurn, Notes = t.Notes
    };

    /// <summary>
    /// The binning flags are written as true regardless of the camera's stored values.
    /// </summary>
    private static CameraDto MapCamera(Camera c) => new()
    {
        Name = c.Name, Brand = c.Brand, Model = c.Model, SensorName = c.SensorName,
        SensorWidthPx = c.SensorWidthPx, SensorHeightPx = c.SensorHeightPx,
        PixelSizeUm = c.PixelSizeUm, IsCooled = c.IsCooled, IsColor = c.IsColor,
        BitDepth = c.BitDepth, ReadNoiseE = c.ReadNoiseE, FullWellCapacityE = c.FullWellCapacityE,
        QuantumEfficiency = c.QuantumEfficiency,
        DarkCurrentEPerSecAt20C = c.DarkCurrentEPerSecAt20C,
        GainEPerADU = c.GainEPerADU, DefaultGain = c.DefaultGain,
        DefaultOffset = c.DefaultOffset, DefaultBinning = c.DefaultBinning,
        Binning1x1 = true, Binning2x2 = true, Binning3x3 = true,
        GainModesJson = c.GainModesJson, ReadoutModesJson = c.ReadoutModesJson,
        DefaultReadoutMode = c.DefaultReadoutMode, Notes = c.Notes
    };

    /// <summary>
    /// The site name is what ReadPreview and ResolveSite match on.
    /// </summary>
    private static ObservingSiteDto MapSite(ObservingSite s) => new()
    {
        Name = s.Name, PierName = s.PierName, LatitudeDeg = s.LatitudeDeg,
        LongitudeDeg = s.LongitudeDeg, ElevationM = s.ElevationM,
        BortleClass = s.BortleClass, TimeZoneId = s.TimeZoneId,
        ObservatoryType = s.ObservatoryType, Notes = s.Notes
    };

    /// <summary>
    /// Copies all connection fields including credentials and file path; import discards the file
    /// path.
    /// </summary>
    private static RemoteConnectionDto MapRemoteConnection(RemoteConnection r) => new()
    {
        ServiceType = r.ServiceType, ConnectionName = r.ConnectionName,
        RemoteId = r.RemoteId, Username = r.Username,
        Password = r.Password,
        FilePath = r.FilePath, Notes = r.Notes, IsDefault = r.IsDefault
    };

    /// <summary>
    /// Id is exported so exposure sets, which carry the same FilterId, can be remapped to local
    /// filters on import.
    /// </summary>
    private static FilterDto MapFilter(Filter f) => new()
    {
        Id = f.Id, Name = f.Name, Brand = f.Brand, Type = f.Type, Size = f.Size,
        Shape = f.Shape, MountType = f.MountType, BandwidthNm = f.BandwidthNm,
        CenterWavelengthNm = f.CenterWavelengthNm, ThicknessMm = f.ThicknessMm,
        ColorHex = f.ColorHex, DefaultExposureSec = f.DefaultExposureSec
    };

    /// <summary>
    /// Each exposure set is exported with its filter Id, its profile's name and a live count of
    /// image files found in its remote folder at export time.
    /// </summary>
    private static MosaicPanelDto MapPanel(MosaicPanel m) => new()
    {
        PanelIndex = m.PanelIndex, Label = m.Label, RaHours = m.RaHours,
        DecDegrees = m.DecDegrees, RotationDeg = m.RotationDeg, Notes = m.Notes,
        ExposureSets = m.ExposureSets.Select(es => new ExposureSetDto
        {
            FilterId = es.FilterId,
            ExposureLengthSec = es.ExposureLengthSec, PlannedCount = es.PlannedCount,
            RemoteCount = CountRemoteFiles(es.RemoteFolderPath),
            Gain = es.Gain, Offset = es.Offset, BinningX = es.BinningX, BinningY = es.BinningY,
            ReadoutMode = es.ReadoutMode, AvoidLunar = es.AvoidLunar,
            MoonProfileName = es.MoonAvoidanceProfile?.Name,
            Notes = es.Notes
        }).ToList()
    };

    /// <summary>Convert a MoonAvoidanceProfile entity to a MoonProfileDto for export.</summary>
    private static MoonProfileDto MapMoonProfile(MoonAvoidanceProfile p) => new()
    {
        Name                    = p.Name,
        Description             = p.Description,
        MoonSeparationDeg       = p.MoonSeparationDeg,
        MoonAvoidanceWidthDays  = p.MoonAvoidanceWidthDays,
        MoonRelaxScale          = p.MoonRelaxScale,
        MoonMinAltitude         = p.MoonMinAltitude,
        MoonMaxAltitude         = p.MoonMaxAltitude,
        MaxMoonIlluminationPct  = p.MaxMoonIlluminationPct
    };

    /// <summary>
    /// Returns the number of FITS or XISF files under the folder and all its subfolders; a blank or
    /// missing path, or any exception while enumerating, gives 0.
    /// </summary>
    private static int CountRemoteFiles(string? remoteFolderPath)
    {
        if (string.IsNullOrWhiteSpace(remoteFolderPath)) return 0;
        try
        {
            if (!Directory.Exists(remoteFolderPath)) return 0;
            // Path.GetExtension returns an empty string for files without an extension, which
            // never matches.
            return Directory.EnumerateFiles(remoteFolderPath, "*.*", SearchOption.AllDirectories)
                .Count(f => IsImageExtension(Path.GetExtension(f)));
        }
        catch { return 0; }
    }

    /// <summary>
    /// Case-insensitive, so ".FITS" and ".Fit" both count.
    /// </summary>
    private static bool IsImageExtension(string ext) =>
        ext.Equals(".fit", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".fits", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".xisf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the file's bytes when the path names a readable file, otherwise the legacyBlob
    /// argument if it has data, otherwise null.
    /// </summary>
    private static byte[]? LoadImageBytes(string? path, byte[]? legacyBlob)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            // Any read error is swallowed so a moved or locked file falls back to the stored
            // bytes.
            try { if (File.Exists(path)) return File.ReadAllBytes(path); } catch { }
        }
        return legacyBlob is { Length: > 0 } ? legacyBlob : null;
    }

    /// <summary>
    /// Import writes images here; the folder sits under the current user's local application data.
    /// </summary>
    private static string GetImportedImagesDirectory()
    {
        var appDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JALVOTRO Astronomy", "AstroPM");
        return Path.Combine(appDir, "ImportedImages");
    }

    private static SharedProjectManifest BuildManifest(Project project, string? shareProvider, string? shareUrl) => new()
    {
        FormatVersion  = 2,
        AppVersion     = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0",
        ExportedAtUtc  = DateTime.UtcNow,
        ProjectName    = project.Name,
        TargetName     = project.TargetName,
        ShareProvider  = string.IsNullOrWhiteSpace(shareProvider) ? null : shareProvider.Trim(),
        ShareUrl       = string.IsNullOrWhiteSpace(shareUrl) ? null : shareUrl.Trim()
    };

    /// <summary>
    /// JSON entries are compressed; the using closes the entry stream, which must happen before
    /// another entry is created in the same archive.
    /// </summary>
    private static void WriteJson<T>(ZipArchive zip, string entryName, T value)
    {
        var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
        using var s = entry.Open();
        JsonSerializer.Serialize(s, value, JsonOpts);
    }

    /// <summary>
    /// PNG data is already compressed, so it is stored without further compression.
    /// </summary>
    private static void WriteBytes(ZipArchive zip, string entryName, byte[] bytes)
    {
        var entry = zip.CreateEntry(entryName, CompressionLevel.NoCompression);
        using var s = entry.Open();
        s.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Returns null when the entry is absent or the JSON is the literal null; malformed JSON throws
    /// from the serializer.
    /// </summary>
    private static T? ReadJson<T>(ZipArchive zip, string entryName) where T : class
    {
        var entry = zip.GetEntry(entryName);
        if (entry is null) return null;
        using var s = entry.Open();
        return JsonSerializer.Deserialize<T>(s, JsonOpts);
    }
}
