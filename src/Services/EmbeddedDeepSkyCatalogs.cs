using System.Globalization;
using System.IO;

namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// The deep-sky catalogues shipped with the program (Assets/catalogs/deepsky.csv): the Messier
/// and Caldwell objects with their J2000 position, size and common name, and "Popular", the
/// objects among them that have a common name.
/// </summary>
public static class EmbeddedDeepSkyCatalogs
{
    /// <summary>One catalogue object.</summary>
    public sealed record Entry(string CatalogId, string Name, string OtherName, double RaDeg, double DecDeg, double? SizeArcmin, string CommonName);

    private static List<Entry>? _entries;

    /// <summary>Every shipped object, read once from the data file (empty when it is missing).</summary>
    internal static List<Entry> Entries => _entries ??= Load();

    /// <summary>Whether the catalogue's objects are shipped with the program.</summary>
    public static bool IsSupported(string catId) => catId is "catMessier" or "catCaldwell" or "catPopular";

    /// <summary>The objects of a shipped catalogue.</summary>
    public static Entry[] GetAll(string catId) => catId == "catPopular"
        ? Entries.Where(e => e.CommonName.Length > 0).ToArray()
        : Entries.Where(e => e.CatalogId == catId).ToArray();

    private static List<Entry> Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "catalogs", "deepsky.csv");
        var list = new List<Entry>();
        if (!File.Exists(path)) return list;
        foreach (var line in File.ReadLines(path))
        {
            if (line.Length == 0 || line[0] == '#') continue;
            var f = line.Split(';');
            if (f.Length < 7) continue;
            list.Add(new Entry(f[0], f[1], f[2], Sexagesimal(f[3]) * 15.0, Sexagesimal(f[4]),
                double.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var size) ? size : null, f[6]));
        }
        return list;
    }

    /// <summary>"hh mm.m" or "±dd mm" to decimal hours or degrees.</summary>
    private static double Sexagesimal(string text)
    {
        var parts = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        double whole = double.Parse(parts[0], CultureInfo.InvariantCulture);
        double minutes = parts.Length > 1 ? double.Parse(parts[1], CultureInfo.InvariantCulture) : 0;
        double sign = parts[0].StartsWith('-') ? -1 : 1;
        return sign * (Math.Abs(whole) + minutes / 60.0);
    }
}

/// <summary>Name look-up over the shipped deep-sky catalogues, for the Sky View search box.</summary>
public static class DsoCatalog
{
    /// <summary>
    /// Up to <paramref name="max"/> names that match the query: designations (M, Caldwell, NGC/IC)
    /// that start with it, ignoring spaces and case, first; then common names that contain it.
    /// A designation match gives the designation, a common-name match the common name.
    /// </summary>
    public static List<string> Search(string query, int max)
    {
        var result = new List<string>();
        string q = Compact(query);
        if (q.Length == 0 || max <= 0) return result;
        var entries = EmbeddedDeepSkyCatalogs.Entries;
        void Add(string name) { if (result.Count < max && !result.Contains(name)) result.Add(name); }

        foreach (var e in entries.Where(e => Compact(e.Name) == q || Compact(e.OtherName) == q)) Add(e.Name);
        foreach (var e in entries.Where(e => Compact(e.Name).StartsWith(q)))
            Add(e.Name);
        foreach (var e in entries.Where(e => e.OtherName.Length > 0 && Compact(e.OtherName).StartsWith(q)))
            Add(e.OtherName);
        foreach (var e in entries.Where(e => e.CommonName.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase)))
            Add(e.CommonName);
        return result;
    }

    private static string Compact(string s) => s.Replace(" ", "").ToLowerInvariant();
}
