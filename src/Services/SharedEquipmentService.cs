/*
 * Moves observing sites, telescopes, cameras and filters between databases as a ZIP archive
 * holding an equipment entry and a manifest entry, both JSON. Export loads the chosen rows by Id,
 * maps them to DTOs that carry names instead of Ids, and writes both entries. ReadPreview and
 * CommitImport each reopen the archive and deserialize the equipment entry; the preview only
 * gathers existing names, while CommitImport inserts the records that EquipmentImportChoices
 * selects and skips name clashes. Imports run in a fixed order so that telescopes have local Ids
 * before filters are linked to them by owner name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;

namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// Export and partial import of equipment catalog entries (observing sites,
/// telescopes, cameras, filters) for sharing between AstroPM users.
///
/// File format: a single .astropmeq file that is actually a ZIP archive
/// containing two JSON entries:
///   manifest.json     — metadata (format version, app version, counts)
///   equipment.json    — the actual portable records
///
/// Profiles are NEVER shared, by design.
/// </summary>
public static class SharedEquipmentService
{
    private const string ManifestEntryName = "manifest.json";
    private const string EquipmentEntryName = "equipment.json";
    public const string ShareFileExtension = ".astropmeq";

    /// <summary>
    /// Used for both writing and reading, so the camelCase property names and string enum values
    /// written by Export are the ones ReadJson expects; null properties are left out of the file
    /// and come back as null, which the import covers with ?? defaults.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    // ---------------------------------------------------------------
    // EXPORT
    // ---------------------------------------------------------------

    /// <summary>
    /// Packs the chosen IDs into a shareable file. Filters with no
    /// associated telescope are never exported (consistent with the
    /// per-telescope filter model). Filters are exported automatically
    /// for any telescope included.
    /// </summary>
    public static void Export(
        IEnumerable<int> siteIds,
        IEnumerable<int> telescopeIds,
        IEnumerable<int> cameraIds,
        string outputPath)
    {
        // One context serves every query below; Export only reads from it.
        using var db = new LogbookDbContext();

        // Sets drop duplicate Ids; an Id with no matching row is simply absent from the export and
        // from the manifest counts.
        var siteIdSet = siteIds.ToHashSet();
        var telescopeIdSet = telescopeIds.ToHashSet();
        var cameraIdSet = cameraIds.ToHashSet();

        var sites = db.ObservingSites.Where(s => siteIdSet.Contains(s.Id)).ToList();
        var telescopes = db.Telescopes.Where(t => telescopeIdSet.Contains(t.Id)).ToList();
        var cameras = db.Cameras.Where(c => cameraIdSet.Contains(c.Id)).ToList();

        // Filters: only those that are owned by an exported telescope.
        var filters = telescopeIdSet.Count > 0
            ? db.Filters.Where(f => f.TelescopeId != null && telescopeIdSet.Contains(f.TelescopeId!.Value)).ToList()
            : new List<Filter>();

        // Each filter's owner is looked up in the exported telescope list and written as that
        // telescope's name, since Ids are local to one database.
        var pkg = new EquipmentSharePackage
        {
            ObservingSites = sites.Select(MapSite).ToList(),
            Telescopes = telescopes.Select(MapTelescope).ToList(),
            Cameras = cameras.Select(MapCamera).ToList(),
            Filters = filters.Select(f => MapFilter(f, telescopes)).ToList(),
        };

        // Replace any existing file
        if (File.Exists(outputPath)) File.Delete(outputPath);

        // CreateNew fails if the file exists, which is why any old file is deleted first;
        // disposing the archive at method end is what writes the ZIP central directory.
        using var fs = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write);
        using var zip = new ZipArchive(fs, ZipArchiveMode.Create, leaveOpen: false);

        // The equipment entry is written before the manifest; ReadJson looks entries up by name,
        // so their order does not matter when reading.
        WriteJson(zip, EquipmentEntryName, pkg);

        var manifest = new EquipmentShareManifest
        {
            FormatVersion = 1,
            AppVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0",
            ExportedAtUtc = DateTime.UtcNow,
            SiteCount = sites.Count,
            TelescopeCount = telescopes.Count,
            CameraCount = cameras.Count,
            FilterCount = filters.Count,
        };
        WriteJson(zip, ManifestEntryName, manifest);
    }

    // ---------------------------------------------------------------
    // IMPORT — preview (read-only inspection before user decides)
    // ---------------------------------------------------------------

    /// <summary>
    /// Reads a .astropmeq file and returns it as a structured package along
    /// with a quick scan of what already exists locally so the UI can
    /// show "already in database" badges.
    /// </summary>
    public static EquipmentSharePreview ReadPreview(string filePath)
    {
        // Nothing is written here: the archive is opened read-only and the database is only
        // queried for names.
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
        using var zip = new ZipArchive(fs, ZipArchiveMode.Read);

        // ReadJson yields null both when the entry is absent and when it holds JSON null; either
        // case becomes InvalidDataException, while malformed JSON surfaces as the serializer's own
        // exception.
        var pkg = ReadJson<EquipmentSharePackage>(zip, EquipmentEntryName)
                  ?? throw new InvalidDataException("equipment.json missing or invalid.");

        using var db = new LogbookDbContext();
        // Case-insensitive sets: "My Dob" and "my dob" both show as already present, and
        // CommitImport skips them alike.
        var existingSiteNames = db.ObservingSites.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var existingTelescopeNames = db.Telescopes.Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var existingCameraNames = db.Cameras.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Filters get no existing-name set here; their duplicate check happens only in
        // CommitImport, per owning telescope.
        return new EquipmentSharePreview
        {
            Package = pkg,
            ExistingSiteNames = existingSiteNames,
            ExistingTelescopeNames = existingTelescopeNames,
            ExistingCameraNames = existingCameraNames,
        };
    }

    // ---------------------------------------------------------------
    // IMPORT — commit (apply user's selection)
    // ---------------------------------------------------------------

    public static EquipmentImportResult CommitImport(string filePath, EquipmentImportChoices choices)
    {
        // The file is read again instead of taking the preview's package, so the choices must be
        // keyed by the names in this same file.
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
        using var zip = new ZipArchive(fs, ZipArchiveMode.Read);

        var pkg = ReadJson<EquipmentSharePackage>(zip, EquipmentEntryName)
                  ?? throw new InvalidDataException("equipment.json missing or invalid.");

        // Each step calls SaveChanges on its own, so if a later step throws, records saved by
        // earlier steps stay in the database.
        using var db = new LogbookDbContext();
        var result = new EquipmentImportResult();

        // Step 1 — Observing sites
        if (pkg.ObservingSites != null)
        {
            foreach (var d in pkg.ObservingSites)
            {
                // A site is imported only when its original name maps to true; a missing key or
                // false skips it without counting it as skipped. Example: a map holding only
                // "Home" set to true imports Home and ignores every other site.
                if (!choices.IncludeSiteByOriginalName.TryGetValue(d.Name, out var include) || !include)
                    continue;

                // A rename applies only when it is not blank and is trimmed; "  Backyard " becomes
                // "Backyard", while "   " keeps the original name.
                var name = choices.SiteRenames.TryGetValue(d.Name, out var newName) && !string.IsNullOrWhiteSpace(newName)
                    ? newName.Trim()
                    : d.Name;

                // Comparing lowercased names matches the case-insensitive sets shown in the
                // preview; an existing site is counted as skipped and is not updated.
                bool exists = db.ObservingSites.Any(s => s.Name.ToLower() == name.ToLower());
                if (exists)
                {
                    result.SkippedSites++;
                    continue;
                }

                db.ObservingSites.Add(new ObservingSite
                {
                    Name = name,
                    PierName = d.PierName ?? "",
                    LatitudeDeg = d.LatitudeDeg,
                    LongitudeDeg = d.LongitudeDeg,
                    ElevationM = d.ElevationM,
                    BortleClass = d.BortleClass,
                    TimeZoneId = d.TimeZoneId ?? "",
                    ObservatoryType = d.ObservatoryType ?? "",
                    Notes = d.Notes ?? "",
                    CreatedAt = DateTime.UtcNow,
                });
                result.AddedSites++;
            }
            // Sites are saved as one batch after the loop, since nothing later in this method
            // refers to their Ids.
            db.SaveChanges();
        }

        // Track telescope name -> id for filter linking
        var telescopeIdByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // Step 2 — Telescopes
        if (pkg.Telescopes != null)
        {
            // The telescope map is keyed by the original exported name, not the renamed one,
            // because each filter's OwnerTelescopeName holds the exported name; a telescope
            // exported as "Scope A" and renamed "Scope B" still receives the filters owned by
            // "Scope A".
            foreach (var d in pkg.Telescopes)
            {
                if (!choices.IncludeTelescopeByOriginalName.TryGetValue(d.Name, out var include) || !include)
                    continue;

                var name = choices.TelescopeRenames.TryGetValue(d.Name, out var newName) && !string.IsNullOrWhiteSpace(newName)
                    ? newName.Trim()
                    : d.Name;

                // Unlike sites and cameras, the matching row itself is fetched, because its Id is
                // needed for filter linking.
                var existing = db.Telescopes.FirstOrDefault(t => t.Name.ToLower() == name.ToLower());
                if (existing != null)
                {
                    // An existing local telescope still enters the map, so the package's filters
                    // for it are added to that local telescope in step 4.
                    telescopeIdByName[d.Name] = existing.Id;
                    result.SkippedTelescopes++;
                    continue;
                }

                var tel = new Telescope
                {
                    Name = name,
                    Brand = d.Brand ?? "",
                    Model = d.Model ?? "",
                    OpticalDesign = d.OpticalDesign ?? "",
                    ApertureMm = d.ApertureMm,
                    FocalLengthMm = d.FocalLengthMm,
                    ObstructionPercent = d.ObstructionPercent,
                    ReducerFactor = d.ReducerFactor,
                    WeightKg = d.WeightKg,
                    LengthMm = d.LengthMm,
                    ImageCircleMm = d.ImageCircleMm,
                    BackfocusMm = d.BackfocusMm,
                    SpotSizeAxisUm = d.SpotSizeAxisUm,
                    SpotSizeEdgeUm = d.SpotSizeEdgeUm,
                    FocuserTravelMm = d.FocuserTravelMm,
                    FocuserMmPerTurn = d.FocuserMmPerTurn,
                    Notes = d.Notes ?? "",
                    CreatedAt = DateTime.UtcNow,
                };
                db.Telescopes.Add(tel);
                db.SaveChanges(); // need Id before applying filters
                telescopeIdByName[d.Name] = tel.Id;
                result.AddedTelescopes++;
            }
        }

        // Step 3 — Cameras
        if (pkg.Cameras != null)
        {
            foreach (var d in pkg.Cameras)
            {
                // Same selection and rename rules as for sites; cameras take no part in filter
                // linking, so they are saved in one batch after the loop.
                if (!choices.IncludeCameraByOriginalName.TryGetValue(d.Name, out var include) || !include)
                    continue;

                var name = choices.CameraRenames.TryGetValue(d.Name, out var newName) && !string.IsNullOrWhiteSpace(newName)
                    ? newName.Trim()
                    : d.Name;

                bool exists = db.Cameras.Any(c => c.Name.ToLower() == name.ToLower());
                if (exists)
                {
                    result.SkippedCameras++;
                    continue;
                }

                // Empty values fall back to defaults: binning 1x1, readout modes ["Default"] with
                // Default selected, and a null gain-mode list becomes []. The binning flags are
                // set to true whatever the file holds.
                db.Cameras.Add(new Camera
                {
                    Name = name,
                    Brand = d.Brand ?? "",
                    Model = d.Model ?? "",
                    SensorName = d.SensorName ?? "",
                    SensorWidthPx = d.SensorWidthPx,
                    SensorHeightPx = d.SensorHeightPx,
                    PixelSizeUm = d.PixelSizeUm,
                    IsCooled = d.IsCooled,
                    IsColor = d.IsColor,
                    BitDepth = d.BitDepth,
                    ReadNoiseE = d.ReadNoiseE,
                    FullWellCapacityE = d.FullWellCapacityE,
                    QuantumEfficiency = d.QuantumEfficiency,
                    DarkCurrentEPerSecAt20C = d.DarkCurrentEPerSecAt20C,
                    GainEPerADU = d.GainEPerADU,
                    DefaultGain = d.DefaultGain,
                    DefaultOffset = d.DefaultOffset,
                    DefaultBinning = string.IsNullOrEmpty(d.DefaultBinning) ? "1x1" : d.DefaultBinning,
                    Binning1x1 = true, // always normalised, as on export
                    Binning2x2 = true,
                    Binning3x3 = true,
                    GainModesJson = d.GainModesJson ?? "[]",
                    ReadoutModesJson = string.IsNullOrEmpty(d.ReadoutModesJson) ? "[\"Default\"]" : d.ReadoutModesJson,
                    DefaultReadoutMode = string.IsNullOrEmpty(d.DefaultReadoutMode) ? "Default" : d.DefaultReadoutMode,
                    Notes = d.Notes ?? "",
                    CreatedAt = DateTime.UtcNow,
                });
                result.AddedCameras++;
            }
            db.SaveChanges();
        }

        // Step 4 — Filters (always tied to a telescope; that's the model)
        if (choices.IncludeFilters && pkg.Filters != null)
        {
            // Filters have no per-item selection; IncludeFilters takes all of them or none,
            // limited to owners imported or matched in step 2.
            foreach (var d in pkg.Filters)
            {
                if (string.IsNullOrWhiteSpace(d.OwnerTelescopeName)) continue;
                // Filters whose owner was not selected in step 2, or whose owner name is blank,
                // are dropped without being counted.
                if (!telescopeIdByName.TryGetValue(d.OwnerTelescopeName!, out var scopeId)) continue;

                // If the telescope was already present locally and not seen earlier this run,
                // we still consider its filters importable; duplicates by name within that scope are skipped.
                bool exists = db.Filters.Any(f => f.TelescopeId == scopeId && f.Name == d.Name);
                // The name check is limited to the owning telescope, so the same filter name can
                // exist under different telescopes; it uses plain equality rather than the
                // lowercased comparison of the earlier steps.
                if (exists)
                {
                    result.SkippedFilters++;
                    continue;
                }

                db.Filters.Add(new Filter
                {
                    Name = d.Name,
                    Brand = d.Brand ?? "",
                    Type = d.Type ?? "",
                    Size = d.Size ?? "",
                    Shape = d.Shape ?? "",
                    MountType = d.MountType ?? "",
                    BandwidthNm = d.BandwidthNm,
                    CenterWavelengthNm = d.CenterWavelengthNm,
                    ThicknessMm = d.ThicknessMm,
                    ColorHex = d.ColorHex ?? "",
                    DefaultExposureSec = d.DefaultExposureSec,
                    TelescopeId = scopeId,
                    CreatedAt = DateTime.UtcNow,
                });
                result.AddedFilters++;
            }
            // All filters are saved together at the end, after every owner telescope already has
            // its Id.
            db.SaveChanges();
        }

        return result;
    }

    // ---------------------------------------------------------------
    // Mapping helpers
    // ---------------------------------------------------------------

    private static ObservingSiteDto MapSite(ObservingSite s) => new()
    {
        Name = s.Name,
        PierName = s.PierName,
        LatitudeDeg = s.LatitudeDeg,
        LongitudeDeg = s.LongitudeDeg,
        ElevationM = s.ElevationM,
        BortleClass = s.BortleClass,
        TimeZoneId = s.TimeZoneId,
        ObservatoryType = s.ObservatoryType,
        Notes = s.Notes,
    };

    private static TelescopeDto MapTelescope(Telescope t) => new()
    {
        Name = t.Name,
        Brand = t.Brand,
        Model = t.Model,
        OpticalDesign = t.OpticalDesign,
        ApertureMm = t.ApertureMm,
        FocalLengthMm = t.FocalLengthMm,
        ObstructionPercent = t.ObstructionPercent,
        ReducerFactor = t.ReducerFactor,
        WeightKg = t.WeightKg,
        LengthMm = t.LengthMm,
        ImageCircleMm = t.ImageCircleMm,
        BackfocusMm = t.BackfocusMm,
        SpotSizeAxisUm = t.SpotSizeAxisUm,
        SpotSizeEdgeUm = t.SpotSizeEdgeUm,
        FocuserTravelMm = t.FocuserTravelMm,
        FocuserMmPerTurn = t.FocuserMmPerTurn,
        Notes = t.Notes,
    };

    private static CameraDto MapCamera(Camera c) => new()
    {
        Name = c.Name,
        Brand = c.Brand,
        Model = c.Model,
        SensorName = c.SensorName,
        SensorWidthPx = c.SensorWidthPx,
        SensorHeightPx = c.SensorHeightPx,
        PixelSizeUm = c.PixelSizeUm,
        IsCooled = c.IsCooled,
        IsColor = c.IsColor,
        BitDepth = c.BitDepth,
        ReadNoiseE = c.ReadNoiseE,
        FullWellCapacityE = c.FullWellCapacityE,
        QuantumEfficiency = c.QuantumEfficiency,
        DarkCurrentEPerSecAt20C = c.DarkCurrentEPerSecAt20C,
        GainEPerADU = c.GainEPerADU,
        DefaultGain = c.DefaultGain,
        DefaultOffset = c.DefaultOffset,
        DefaultBinning = c.DefaultBinning,
        // Always emit 1x1/2x2/3x3 as supported.
        Binning1x1 = true,
        Binning2x2 = true,
        Binning3x3 = true,
        GainModesJson = c.GainModesJson,
        ReadoutModesJson = c.ReadoutModesJson,
        DefaultReadoutMode = c.DefaultReadoutMode,
        Notes = c.Notes,
    };

    /// <summary>
    /// OwnerTelescopeName is null when the filter has no telescope or its telescope is not in the
    /// given list; CommitImport drops such filters.
    /// </summary>
    private static EquipmentFilterDto MapFilter(Filter f, List<Telescope> telescopes)
    {
        var scope = f.TelescopeId.HasValue ? telescopes.FirstOrDefault(t => t.Id == f.TelescopeId.Value) : null;
        return new EquipmentFilterDto
        {
            Name = f.Name,
            Brand = f.Brand,
            Type = f.Type,
            Size = f.Size,
            Shape = f.Shape,
            MountType = f.MountType,
            BandwidthNm = f.BandwidthNm,
            CenterWavelengthNm = f.CenterWavelengthNm,
            ThicknessMm = f.ThicknessMm,
            ColorHex = f.ColorHex,
            DefaultExposureSec = f.DefaultExposureSec,
            OwnerTelescopeName = scope?.Name,
        };
    }

    // ---------------------------------------------------------------
    // ZIP R/W helpers
    // ---------------------------------------------------------------

    private static void WriteJson<T>(ZipArchive zip, string entryName, T value)
    {
        // In Create mode only one entry stream may be open at a time; the using declaration closes
        // it at method end, before the next entry is created.
        var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
        using var stream = entry.Open();
        JsonSerializer.Serialize(stream, value, JsonOpts);
    }

    private static T? ReadJson<T>(ZipArchive zip, string entryName) where T : class
    {
        // A missing entry returns null rather than throwing, which leaves the caller to decide
        // what the error is.
        var entry = zip.GetEntry(entryName);
        if (entry == null) return null;
        using var stream = entry.Open();
        return JsonSerializer.Deserialize<T>(stream, JsonOpts);
    }
}

// =================================================================
// DTOs
// =================================================================

public class EquipmentSharePackage
{
    /// <summary>
    /// A list is null when its key is absent from the JSON; CommitImport then skips that whole
    /// step.
    /// </summary>
    public List<ObservingSiteDto>? ObservingSites { get; set; }
    public List<TelescopeDto>? Telescopes { get; set; }
    public List<CameraDto>? Cameras { get; set; }
    public List<EquipmentFilterDto>? Filters { get; set; }
}

/// <summary>
/// Written by Export alongside the package; its counts describe the package's list lengths.
/// </summary>
public class EquipmentShareManifest
{
    /// <summary>
    /// Export always writes 1 here.
    /// </summary>
    public int FormatVersion { get; set; }
    public string AppVersion { get; set; } = "";
    public DateTime ExportedAtUtc { get; set; }
    public int SiteCount { get; set; }
    public int TelescopeCount { get; set; }
    public int CameraCount { get; set; }
    public int FilterCount { get; set; }
}

public class EquipmentFilterDto
{
    public string Name { get; set; } = "";
    public string? Brand { get; set; }
    public string? Type { get; set; }
    public string? Size { get; set; }
    public string? Shape { get; set; }
    public string? MountType { get; set; }
    public double BandwidthNm { get; set; }
    public double CenterWavelengthNm { get; set; }
    public double ThicknessMm { get; set; }
    public string? ColorHex { get; set; }
    public double DefaultExposureSec { get; set; }
    /// <summary>
    /// Owner is by name because Ids are per-machine. On import we look up
    /// the matching telescope by name (after any renames).
    /// </summary>
    public string? OwnerTelescopeName { get; set; }
}

/// <summary>
/// Returned by ReadPreview; Package is the deserialized equipment entry, shown before anything is
/// imported.
/// </summary>
public class EquipmentSharePreview
{
    public EquipmentSharePackage Package { get; set; } = new();
    /// <summary>
    /// ReadPreview fills these with OrdinalIgnoreCase sets; the default sets made here compare
    /// case-sensitively.
    /// </summary>
    public HashSet<string> ExistingSiteNames { get; set; } = new();
    public HashSet<string> ExistingTelescopeNames { get; set; } = new();
    public HashSet<string> ExistingCameraNames { get; set; } = new();
}

public class EquipmentImportChoices
{
    /// <summary>
    /// On by default; when false, step 4 of CommitImport is skipped entirely.
    /// </summary>
    public bool IncludeFilters { get; set; } = true;

    /// <summary>Original (as exported) site names that should be imported.</summary>
    public Dictionary<string, bool> IncludeSiteByOriginalName { get; set; } = new();
    /// <summary>
    /// Same meaning as the site map: keyed by exported name, and only entries set to true are
    /// imported.
    /// </summary>
    public Dictionary<string, bool> IncludeTelescopeByOriginalName { get; set; } = new();
    public Dictionary<string, bool> IncludeCameraByOriginalName { get; set; } = new();

    /// <summary>Recipient-side rename mapping. Empty / missing means keep original.</summary>
    public Dictionary<string, string> SiteRenames { get; set; } = new();
    /// <summary>
    /// A renamed value is trimmed and then used for the duplicate check, so a rename can avoid a
    /// clash with a local record.
    /// </summary>
    public Dictionary<string, string> TelescopeRenames { get; set; } = new();
    public Dictionary<string, string> CameraRenames { get; set; } = new();
}

public class EquipmentImportResult
{
    /// <summary>
    /// Added counts only new rows; skipped counts only name clashes, not items left unselected.
    /// </summary>
    public int AddedSites { get; set; }
    public int AddedTelescopes { get; set; }
    public int AddedCameras { get; set; }
    public int AddedFilters { get; set; }
    public int SkippedSites { get; set; }
    public int SkippedTelescopes { get; set; }
    public int SkippedCameras { get; set; }
    public int SkippedFilters { get; set; }

    /// <summary>
    /// Builds one line of added counts and, when any were skipped, a second line with their total;
    /// 2 skipped sites and 1 skipped filter give "Skipped (already exist): 3.", joined to the first
    /// line by a newline.
    /// </summary>
    public string Summary()
    {
        var lines = new List<string>
        {
            $"Added: {AddedSites} site(s), {AddedTelescopes} telescope(s), {AddedCameras} camera(s), {AddedFilters} filter(s).",
        };
        var skipped = SkippedSites + SkippedTelescopes + SkippedCameras + SkippedFilters;
        if (skipped > 0) lines.Add($"Skipped (already exist): {skipped}.");
        return string.Join("\n", lines);
    }
}
