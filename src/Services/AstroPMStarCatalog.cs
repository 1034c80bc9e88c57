using System.IO;
using System.Text;

namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// The program's own star catalog file (.apmstar): a header, an index of RA/Dec cells and the
/// stars sorted into those cells, so that a region of sky is read without scanning the file.
///
/// Layout (little-endian):
///   "APMSTAR1" (8 bytes), int32 tier, int32 raBins, int32 decBins, int64 starCount,
///   float64 magMin, float64 magMax,
///   uint32 × (raBins × decBins + 1) cell start indices,
///   starCount × { float32 raDeg, float32 decDeg, int16 mag × 1000, uint16 tyc1, uint16 tyc2, byte tyc3 }.
/// </summary>
public static class AstroPMStarCatalog
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("APMSTAR1");
    private const int HeaderBytes = 8 + 4 + 4 + 4 + 8 + 8 + 8;
    private const int StarBytes = 4 + 4 + 2 + 2 + 2 + 1;

    /// <summary>The catalog's depth: named (Tycho-2) stars, or the deeper Gaia subset.</summary>
    public enum Tier { Named, Deep }

    /// <summary>One star: J2000 position in degrees, magnitude and its Tycho identifier.</summary>
    public readonly record struct Star(double RaDeg, double DecDeg, double Mag, ushort Tyc1, ushort Tyc2, byte Tyc3);

    /// <summary>What a catalog file holds, read back from its header.</summary>
    public sealed record CatalogInfo(long StarCount, double MagMin, double MagMax, long FileSizeBytes);

    /// <summary>The catalog file of a tier, in the program's data folder.</summary>
    public static string GetCatalogPath(Tier tier)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JALVOTRO Astronomy", "AstroPM", "Catalogs");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, tier == Tier.Named ? "stars_named.apmstar" : "stars_deep.apmstar");
    }

    /// <summary>
    /// Writes <paramref name="stars"/> to <paramref name="path"/>, sorted into raBins × decBins
    /// cells, reporting progress from 0 to 1. The file is written beside the target and then
    /// moved in place.
    /// </summary>
    public static void Build(string path, Tier tier, List<Star> stars, int raBins = 360, int decBins = 180,
                             IProgress<double>? progress = null)
    {
        int cells = raBins * decBins;
        var cellOf = new int[stars.Count];
        var counts = new uint[cells + 1];
        double magMin = double.MaxValue, magMax = double.MinValue;
        for (int i = 0; i < stars.Count; i++)
        {
            var s = stars[i];
            int ra = Math.Clamp((int)(s.RaDeg / 360.0 * raBins), 0, raBins - 1);
            int dec = Math.Clamp((int)((s.DecDeg + 90.0) / 180.0 * decBins), 0, decBins - 1);
            cellOf[i] = dec * raBins + ra;
            counts[cellOf[i] + 1]++;
            magMin = Math.Min(magMin, s.Mag);
            magMax = Math.Max(magMax, s.Mag);
        }
        if (stars.Count == 0) magMin = magMax = 0;
        for (int c = 1; c <= cells; c++) counts[c] += counts[c - 1];

        var order = new int[stars.Count];
        var next = (uint[])counts.Clone();
        for (int i = 0; i < stars.Count; i++) order[next[cellOf[i]]++] = i;
        progress?.Report(0.1);

        var tmp = path + ".tmp";
        using (var w = new BinaryWriter(File.Create(tmp)))
        {
            w.Write(Magic);
            w.Write((int)tier);
            w.Write(raBins);
            w.Write(decBins);
            w.Write((long)stars.Count);
            w.Write(magMin);
            w.Write(magMax);
            foreach (var start in counts) w.Write(start);
            int step = Math.Max(1, stars.Count / 20);
            for (int k = 0; k < order.Length; k++)
            {
                var s = stars[order[k]];
                w.Write((float)s.RaDeg);
                w.Write((float)s.DecDeg);
                w.Write((short)Math.Round(s.Mag * 1000.0));
                w.Write(s.Tyc1);
                w.Write(s.Tyc2);
                w.Write(s.Tyc3);
                if (k % step == 0) progress?.Report(0.1 + 0.9 * k / order.Length);
            }
        }
        File.Move(tmp, path, overwrite: true);
        progress?.Report(1.0);
    }

    /// <summary>
    /// The header of a tier's installed catalog, or null when there is none or the file is not
    /// a whole catalog (wrong magic, or a length that does not match its header).
    /// </summary>
    public static CatalogInfo? GetInfo(Tier tier)
    {
        try
        {
            var path = GetCatalogPath(tier);
            if (!File.Exists(path)) return null;
            long length = new FileInfo(path).Length;
            if (length < HeaderBytes) return null;
            using var r = new BinaryReader(File.OpenRead(path));
            if (!r.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic)) return null;
            r.ReadInt32();
            int raBins = r.ReadInt32(), decBins = r.ReadInt32();
            long count = r.ReadInt64();
            double magMin = r.ReadDouble(), magMax = r.ReadDouble();
            if (raBins <= 0 || decBins <= 0 || count < 0) return null;
            long expected = HeaderBytes + 4L * ((long)raBins * decBins + 1) + count * StarBytes;
            return length == expected ? new CatalogInfo(count, magMin, magMax, length) : null;
        }
        catch { return null; }
    }
}
