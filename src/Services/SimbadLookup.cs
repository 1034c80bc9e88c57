using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// Metadata for a target that was resolved through SIMBAD's TAP service.
/// </summary>
public sealed record SimbadInfo(
    string  MainId,
    string  SpType,
    string  OType,
    bool    IsVariable,
    char?   SpectralClass);

/// <summary>
/// Every failure path returns null, so callers cannot tell "no object found" from a network or
/// parse error.
/// </summary>
public static class SimbadLookup
{
    /// <summary>
    /// One client is shared by all queries. A request that takes longer than 20 seconds times out,
    /// and that ends up as null.
    /// </summary>
    private static readonly HttpClient _http = new()
        { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// SIMBAD object types (otype vocabulary) that represent variable stars.
    /// Not an exhaustive list.
    /// </summary>
    private static readonly HashSet<string> VariableOtypes = new(StringComparer.OrdinalIgnoreCase)
    {
        // Pulsating
        "V*", "Pu*", "RR*", "Ce*", "cC*", "dS*", "RV*", "Mi*", "sr*", "SR*", "LP*",
        // Irregular / eruptive / rotational
        "Ir*", "Or*", "RI*", "Er*", "Fl*", "Ro*", "BY*", "RS*",
        // Eclipsing binaries
        "El*", "a2*", "Ec*", "EB*", "EA*", "EW*",
        "Al*", "bL*", "WU*", "SX*", "gD*",
        // Misc variable
        "Sy*", "Ae*", "Em*", "be*", "WV*", "cT*", "LPV*", "Mas",
    };

    static SimbadLookup()
    {
        // Set once in the static constructor, before any request, so every query sends the same
        // User-Agent.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("AstroPM/1.0 (+https://planner.example)");
    }

    /// <summary>
    /// Query SIMBAD for objects near the given RA/Dec.
    /// Returns the best match or null if nothing is found within the radius.
    /// </summary>
    public static async Task<SimbadInfo?> QueryAsync(
        double raDeg, double decDeg,
        double radiusArcsec = 5.0,
        CancellationToken ct = default)
    {
        // Invariant culture keeps '.' as the decimal separator. A comma from some locales would
        // break the ADQL numbers.
        var ic = CultureInfo.InvariantCulture;
        // Converts the radius to degrees for the query: 5 arcsec / 3600 = 0.001389°.
        var radiusDeg     = radiusArcsec / 3600.0;
        var raFormatted   = raDeg.ToString("F6", ic);
        var decFormatted  = decDeg.ToString("F6", ic);
        var radiusFormatted = radiusDeg.ToString("F6", ic);

        // TOP 1 with ORDER BY distance makes the service return the nearest row inside the circle.
        var adql =
            "SELECT TOP 1 main_id, sp_type, otype " +
            "FROM basic " +
            $"WHERE CONTAINS(POINT('ICRS', ra, dec), CIRCLE('ICRS', {raFormatted}, {decFormatted}, {radiusFormatted}))=1 " +
            $"ORDER BY DISTANCE(POINT('ICRS', ra, dec), POINT('ICRS', {raFormatted}, {decFormatted})) ASC";

        var form = new FormUrlEncodedContent(new[]
        {
            new KeyValuePair<string, string>("REQUEST", "doQuery"),
            new KeyValuePair<string, string>("LANG",    "ADQL"),
            new KeyValuePair<string, string>("FORMAT",  "csv"),
            new KeyValuePair<string, string>("QUERY",   adql),
        });

        try
        {
            using var resp = await _http.PostAsync(
                "https://simbad.cds.unistra.fr/simbad/sim-tap/sync", form, ct)
                .ConfigureAwait(false);

            // The body is read before the status check.
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;

            // TAP CSV: first line header, second line data
            var lines = body.Split('\n');
            // A header with no data row means nothing lay within the radius.
            if (lines.Length < 2) return null;

            var dataLine = lines[1].TrimEnd('\r');
            var cols     = SplitCsv(dataLine);
            if (cols.Count < 3) return null;

            // Fields arrive with surrounding spaces and quotes, which are removed before use.
            var mainId  = cols[0].Trim().Trim('"').Trim();
            var spType  = cols[1].Trim().Trim('"').Trim();
            var otype   = cols[2].Trim().Trim('"').Trim();
            // The lookup ignores case, so "ec*" and "Ec*" are treated alike.
            var isVar   = VariableOtypes.Contains(otype);
            var specCls = MapSpectralClass(spType);

            return new SimbadInfo(mainId, spType, otype, isVar, specCls);
        }
        catch
        {
            // Any exception, including a timeout or cancellation through ct, becomes null.
            return null;
        }
    }

    /// <summary>
    /// Extract the first spectral-class letter (O/B/A/F/G/K/M) from a SIMBAD spec-type
    /// string, returning null when no such letter is present.
    /// </summary>
    public static char? MapSpectralClass(string spType)
    {
        // Blank or null input gives null without scanning.
        if (string.IsNullOrWhiteSpace(spType)) return null;
        // SIMBAD spectral types follow forms like "B8IV", "G2V", "M3Iab-Ib", "B5Ve".
        // We take the first letter (case-insensitive) that matches O/B/A/F/G/K/M.
        for (int i = 0; i < spType.Length; i++)
        {
            // Case is folded first, so "kA2hA5mA7V" yields 'K'. The first matching letter wins,
            // even if it is not the first character: "DA2" yields 'A'.
            char c = char.ToUpperInvariant(spType[i]);
            if (c is 'O' or 'B' or 'A' or 'F' or 'G' or 'K' or 'M')
            {
                return c;
            }
        }
        return null;
    }

    /// <summary>Minimal CSV line splitter that respects double-quoted fields.</summary>
    private static List<string> SplitCsv(string line)
    {
        var result = new List<string>();
        bool inQuotes = false;
        var sb   = new System.Text.StringBuilder();

        foreach (var ch in line)
        {
            // Quote characters only switch the quoted state and are never copied into the field,
            // so commas inside quotes stay part of the field.
            if (ch == '"')
            {
                inQuotes = !inQuotes;
            }
            else if (ch == ',' && !inQuotes)
            {
                result.Add(sb.ToString());
                sb.Clear();
            }
            else
            {
                sb.Append(ch);
            }
        }
        // The last field is added after the loop: "a,b" gives two fields and an empty line gives
        // one empty field.
        result.Add(sb.ToString());

        return result;
    }
}
