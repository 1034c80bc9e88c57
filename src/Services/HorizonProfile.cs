namespace JALVOTRO.AstroPM.Services;

using System.Globalization;
using System.Text;

/// <summary>
/// Local horizon / obstruction profile: a sorted set of (azimuthDeg, altitudeDeg) vertices.
/// Accepted text formats (one value-pair per non-empty, non-comment line):
///   "az alt"  or  "az,alt"   — azimuth in degrees [0,360), altitude in degrees [-90,90].
/// Lines beginning with '#' or ';' are ignored.
/// </summary>
public class HorizonProfile
{
    /// <summary>Vertices sorted ascending by azimuth; linearly interpolated between.</summary>
    public IReadOnlyList<(double Az, double Alt)> Points { get; }

    private HorizonProfile(List<(double, double)> points) { Points = points; }

    /// <summary>
    /// Parses plain text; returns null if no usable vertices could be read.
    /// </summary>
    public static HorizonProfile? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // A repeated azimuth keeps only its last altitude, so vertices stay unique and the sort is
        // strict.
        var dict = new Dictionary<double, double>(); // az → alt (last one wins)

        foreach (var rawLine in text.Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;

            // Allow space, tab or comma separators
            var parts = line.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) continue;
            if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double az)) continue;
            if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double alt)) continue;

            // Normalise azimuth to [0, 360)
            az = az % 360.0;
            // The remainder keeps the sign of the input, so -30 % 360 is -30 and is shifted to
            // 330.
            if (az < 0) az += 360.0;

            // Clamp altitude to sensible range
            alt = Math.Clamp(alt, -90.0, 90.0);
            dict[az] = alt;
        }

        // Interpolation needs at least two distinct azimuths to form any span.
        if (dict.Count < 2) return null;

        var pts = dict
            .Select(kv => (Az: kv.Key, Alt: kv.Value))
            .OrderBy(p => p.Az)
            .ToList();

        return new HorizonProfile(pts);
    }

    /// <summary>
    /// Returns the horizon altitude (degrees) at the given azimuth by linear interpolation
    /// between the nearest profile vertices. Wraps around 360/0 boundary.
    /// </summary>
    public double AltitudeAt(double azDeg)
    {
        // Normalise
        double az = azDeg % 360.0;
        if (az < 0) az += 360.0;

        var pts = Points;
        int n = pts.Count;

        // Find the two neighbouring vertices
        int hi = 0;
        while (hi < n && pts[hi].Az <= az) hi++;  // first vertex with Az > az, or n

        // Below the first vertex or past the last, the bracket wraps: lo is the last vertex and
        // hiP the first.
        var lo = hi == 0 ? pts[n - 1] : pts[hi - 1];
        var hiP = hi == n ? pts[0] : pts[hi];

        // Handle wrap-around span
        double span = hiP.Az - lo.Az;
        // A wrapped span is negative, e.g. lo 350 and hi 10 gives -340, corrected to 20.
        if (span <= 0) span += 360.0;

        double t = az - lo.Az;
        // With az 5 and lo 350, t = -345 + 360 = 15, so frac = 15 / 20 = 0.75.
        if (t < 0) t += 360.0;

        // After the 360 correction span is never zero; this only guards the division.
        if (span == 0) return lo.Alt;
        double frac = t / span;
        return lo.Alt + (hiP.Alt - lo.Alt) * frac;
    }

    /// <summary>
    /// Returns a compact JavaScript array literal: [[0,30],[90,25],…].
    /// </summary>
    public string ToJsArray()
    {
        var sb = new StringBuilder("[");
        for (int i = 0; i < Points.Count; i++)
        {
            // Values are rounded to two decimals with invariant formatting, so 12.345 is written
            // as 12.35 with a '.' separator.
            if (i > 0) sb.Append(',');
            sb.Append('[')
              .Append(Points[i].Az.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
              .Append(Points[i].Alt.ToString("0.##", CultureInfo.InvariantCulture)).Append(']');
        }
        sb.Append(']');
        return sb.ToString();
    }
}
