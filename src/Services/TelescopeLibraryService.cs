/*
 * Reads the bundled telescope catalogue from a JSON file under the app's base directory, keeps it
 * cached sorted by brand then model, and turns a chosen entry into a Telescope model.
 */
using System.IO;
using System.Text.Json;
using JALVOTRO.AstroPM.Models;

namespace JALVOTRO.AstroPM.Services;

public static class TelescopeLibraryService
{
    private static List<TelescopeLibraryEntry>? _cached;

    public static List<TelescopeLibraryEntry> GetAll()
    {
        // The first result is cached for the rest of the process, even an empty list from a
        // missing or unreadable file, so the file is read at most once until restart.
        if (_cached != null) return _cached;

        var asmDir = AppContext.BaseDirectory;
        var path = Path.Combine(asmDir, "Assets", "equipment", "telescopes.json");
        if (!File.Exists(path))
        {
            _cached = new List<TelescopeLibraryEntry>();
            return _cached;
        }

        try
        {
            var json = File.ReadAllText(path);
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var root = JsonSerializer.Deserialize<TelescopeLibraryRoot>(json, opts);
            // A null root or null Telescopes list gives an empty list.
            _cached = root?.Telescopes?.OrderBy(t => t.Brand).ThenBy(t => t.Model).ToList() ?? new();
        }
        catch
        {
            // Any read or parse failure leaves the catalogue empty rather than throwing.
            _cached = new List<TelescopeLibraryEntry>();
        }

        return _cached;
    }

    public static Telescope ToTelescope(TelescopeLibraryEntry entry)
    {
        // The name drops the "  (unverified)" suffix, with its two leading spaces. A missing
        // reducer factor becomes 1.0 and missing notes become empty.
        var tel = new Telescope
        {
            Name = entry.DisplayName.Replace("  (unverified)", ""),
            Brand = entry.Brand,
            Model = entry.Model,
            OpticalDesign = entry.OpticalDesign,
            ApertureMm = entry.ApertureMm,
            FocalLengthMm = entry.FocalLengthMm,
            ReducerFactor = entry.ReducerFactor ?? 1.0,
            Notes = entry.Notes ?? "",
        };
        // ObstructionPercent is nullable in the JSON (null = unknown), Telescope stores it non-null (0 = unknown).
        if (entry.ObstructionPercent is double obs) tel.ObstructionPercent = obs;
        // Each optional measurement is copied only when present. An absent one keeps whatever
        // default Telescope gives it.
        if (entry.WeightKg is double w) tel.WeightKg = w;
        if (entry.LengthMm is double l) tel.LengthMm = l;
        if (entry.ImageCircleMm is double ic) tel.ImageCircleMm = ic;
        if (entry.BackfocusMm is double bf) tel.BackfocusMm = bf;
        if (entry.SpotSizeAxisUm is double ax) tel.SpotSizeAxisUm = ax;
        if (entry.SpotSizeEdgeUm is double ed) tel.SpotSizeEdgeUm = ed;
        if (entry.FocuserTravelMm is double ft) tel.FocuserTravelMm = ft;
        if (entry.FocuserMmPerTurn is double mt) tel.FocuserMmPerTurn = mt;
        return tel;
    }
}
