/*
 * Fetches Gaia photometry for a sky position: QueryAsync builds an ADQL cone query, posts it to
 * the VizieR TAP sync endpoint through a single static HttpClient, and parses the first data row
 * of the CSV reply into a GaiaColorInfo. Errors, non-success statuses and empty results all come
 * back as null.
 */
namespace JALVOTRO.AstroPM.Services;

using System.Globalization;
using System.Net.Http;
using System.Text.Json;

public sealed record GaiaColorInfo(double Gmag, double? BpRp, double? Teff);

/// <summary>
/// Looks up Gaia DR3 G, BP-RP and Teff at a sky position via the VizieR TAP cone search
/// (catalog I/355/gaiadr3).
/// </summary>
public static class GaiaLookup
{
    private static readonly HttpClient _http;

    static GaiaLookup()
    {
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("AstroPM/1.0 (+https://planner-app.example)");
    }

    /// <summary>
    /// Returns the brightest Gaia match within <paramref name="radiusArcsec"/>, or null if none / on error.
    /// </summary>
    public static async Task<GaiaColorInfo?> QueryAsync(double raDeg, double decDeg,
                                                       double radiusArcsec = 6.0,
                                                       CancellationToken ct = default)
    {
        var inv = CultureInfo.InvariantCulture;
        // Converts the radius to degrees for CIRCLE; the 6 arcsec default gives 0.001667 after F6
        // formatting.
        double rDeg = radiusArcsec / 3600.0;
        // Invariant culture keeps '.' as the decimal separator. Sorting by ascending Gmag puts the
        // smallest magnitude, the brightest star, in the single TOP 1 row.
        string query =
            "SELECT TOP 1 Gmag, \"BP-RP\", Teff FROM \"I/355/gaiadr3\" " +
            $"WHERE 1=CONTAINS(POINT('ICRS', RA_ICRS, DE_ICRS), " +
            $"CIRCLE('ICRS', {raDeg.ToString("F6", inv)}, {decDeg.ToString("F6", inv)}, {rDeg.ToString("F6", inv)})) " +
            "ORDER BY Gmag ASC";

        var form = new FormUrlEncodedContent(new[]
        {
            new KeyValuePair<string, string>("REQUEST", "doQuery"),
            new KeyValuePair<string, string>("LANG", "ADQL"),
            new KeyValuePair<string, string>("FORMAT", "csv"),
            new KeyValuePair<string, string>("QUERY", query)
        });

        try
        {
            using var resp = await _http.PostAsync(
                "https://tapvizier.cds.unistra.fr/TAPVizieR/tap/sync", form, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;

            string csv = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var lines = csv.Split('\n');
            // A header-only reply with a trailing newline still has two lines; the empty second
            // line fails the column check below.
            if (lines.Length < 2) return null;          // header + at least one row expected
            var cols = lines[1].TrimEnd('\r').Split(',');
            if (cols.Length < 3) return null;

            double? g  = ParseD(cols[0]);
            double? bp = ParseD(cols[1]);
            double? tf = ParseD(cols[2]);
            // A missing or unparseable Gmag becomes 0, while BP-RP and Teff stay null.
            return new GaiaColorInfo(g.GetValueOrDefault(), bp, tf);
        }
        catch
        {
            // Any exception, including timeout or cancellation through ct, returns null instead of
            // propagating.
            return null;
        }
    }

    /// <summary>
    /// Strips surrounding quotes before parsing; empty or non-numeric fields give null.
    /// </summary>
    private static double? ParseD(string s)
        => double.TryParse(s?.Trim().Trim('"'), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : (double?)null;
}
