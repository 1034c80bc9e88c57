using System.IO;
using System.Linq;
using System.Text.Json;
using JALVOTRO.AstroPM.Models;

namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// Loads the bundled curated filter catalogue from Assets/equipment/filters.json.
/// Cached at first access — file isn't expected to change at runtime.
/// </summary>
public static class FilterLibraryService
{
    /// <summary>
    /// Not locked, so two threads on first access may both read the file. The last assignment wins,
    /// and both results hold the same data.
    /// </summary>
    private static List<FilterLibraryEntry>? _cached;

    public static List<FilterLibraryEntry> GetAll()
    {
        // Also caches the empty result from a missing or unreadable file, so later calls don't
        // retry the read until the process restarts.
        if (_cached is not null) return _cached;

        string path = Path.Combine(AppContext.BaseDirectory,
                                   "Assets", "equipment", "filters.json");
        if (!File.Exists(path))
        {
            _cached = [];
            return _cached;
        }

        try
        {
            string json = File.ReadAllText(path);
            var root = JsonSerializer.Deserialize<FilterLibraryRoot>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            // Sorted once by Brand then Name, so callers always get catalogue order. A JSON null
            // root or null Filters list ends up as an empty list.
            _cached = root?.Filters?
                .OrderBy(f => f.Brand)
                .ThenBy(f => f.Name)
                .ToList() ?? [];
        }
        catch
        {
            // A malformed catalogue must not stop the app. The library just shows as empty.
            _cached = [];
        }
        return _cached;
    }

    /// <summary>
    /// Map a library entry to a Filter (Vault model) instance, for adding to the user's vault.
    /// FullName is set from Brand + Name; Name (short label) is derived from the entry's Name
    /// using a simple heuristic — the curated filter names already begin with a short tag in
    /// most cases (Ha, OIII, L, R, etc.) so the first token plus any suffix is a good guess.
    /// </summary>
    public static JALVOTRO.AstroPM.Models.Filter ToFilter(FilterLibraryEntry entry)
    {
        string shortName = DeriveShortName(entry.Name);
        // When Brand is blank, FullName is just the name, with no leading space.
        string fullName  = string.IsNullOrWhiteSpace(entry.Brand) ? entry.Name : $"{entry.Brand} {entry.Name}";

        var f = new JALVOTRO.AstroPM.Models.Filter
        {
            Name     = shortName,
            FullName = fullName,
            Brand    = entry.Brand,
            Type     = entry.Type,
            ColorHex = entry.ColorHex ?? "",
            Notes    = entry.Notes    ?? "",
        };

        // Optional catalogue values are copied only when present. Otherwise the Filter keeps its
        // own default.
        if (entry.BandwidthNm.HasValue)       f.BandwidthNm       = entry.BandwidthNm.Value;
        if (entry.CenterWavelengthNm.HasValue) f.CenterWavelengthNm = entry.CenterWavelengthNm.Value;
        return f;
    }

    /// <summary>
    /// Pick a short display tag for a filter from its full catalogue name.
    /// "L (luminance)"           → "L"
    /// </summary>
    private static string DeriveShortName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        string trimmed = name.Trim();
        string lower = trimmed.ToLowerInvariant();

        // Numbered luminance names ("L-2 ...") must be checked before the single-letter rules.
        // "l-2" matches none of the "l", "l " or "l (" forms.
        if (lower.StartsWith("l-1") || lower.StartsWith("l-2") || lower.StartsWith("l-3")) return "L";
        // "ha " needs its trailing space so names like "hard..." don't map to Ha.
        if (lower.StartsWith("h-alpha")  || lower.StartsWith("ha ")   || lower == "ha")  return "Ha";
        if (lower.StartsWith("oiii"))    return "OIII";
        if (lower.StartsWith("sii"))     return "SII";
        if (lower == "l" || lower.StartsWith("l ") || lower.StartsWith("l (")) return "L";
        if (lower == "r" || lower.StartsWith("r ") || lower.StartsWith("r (")) return "R";
        if (lower == "g" || lower.StartsWith("g ") || lower.StartsWith("g (")) return "G";
        if (lower == "b" || lower.StartsWith("b ") || lower.StartsWith("b (")) return "B";

        // Suffix patterns: "Astronomik CLS CCD L"
        if (lower.EndsWith(" l")) return "L";
        // Suffix checks run only after every prefix rule has failed. For example, "OIII B" still
        // gives "OIII", not "B".
        if (lower.EndsWith(" r")) return "R";
        if (lower.EndsWith(" g")) return "G";
        if (lower.EndsWith(" b")) return "B";
        // Both UV/IR spellings map to "IR".
        if (lower.StartsWith("uv/ir") || lower.StartsWith("uv-ir")) return "IR";

        // Trimmed, so surrounding whitespace never reaches the vault.
        return trimmed; // fall back to the full name; user can edit in Vault form
    }
}
