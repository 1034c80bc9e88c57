/*
 * Builds a Deep-tier star catalog file from 500 random stars, then reads its summary back through
 * GetInfo. The test checks the count, the magnitude range, the file size and the progress reports.
 * A file shortened by a few bytes, or a deleted file, makes GetInfo return null.
 */
using JALVOTRO.AstroPM.Services;
using Xunit;

namespace JALVOTRO.AstroPM.Tests;

public class StarCatalogTests
{
    [Fact]
    public void Build_ThenGetInfo_ReadsBackCountMagnitudesAndSize_AndTruncatedFileGivesNull()
    {
        // The fixed seed gives the same stars, and so the same magnitude range, on every run.
        var rng = new Random(7);
        var stars = new List<AstroPMStarCatalog.Star>();
        for (int i = 0; i < 500; i++)
            stars.Add(new AstroPMStarCatalog.Star(rng.NextDouble() * 360, rng.NextDouble() * 180 - 90,
                -1.5 + rng.NextDouble() * 13, (ushort)(i + 1), (ushort)(i % 300 + 1), 1));
        double magMin = stars.Min(s => s.Mag), magMax = stars.Max(s => s.Mag);
        var path = AstroPMStarCatalog.GetCatalogPath(AstroPMStarCatalog.Tier.Deep);
        var reports = new List<double>();

        // Progress goes through SyncProgress, so every report is already in the list when Build
        // returns.
        AstroPMStarCatalog.Build(path, AstroPMStarCatalog.Tier.Deep, stars, 360, 180, new SyncProgress(reports));

        var info = AstroPMStarCatalog.GetInfo(AstroPMStarCatalog.Tier.Deep);
        Assert.NotNull(info);
        Assert.Equal(500, info!.StarCount);
        Assert.Equal(magMin, info.MagMin, 9);
        Assert.Equal(magMax, info.MagMax, 9);
        Assert.Equal(new FileInfo(path).Length, info.FileSizeBytes);
        Assert.All(reports, p => Assert.InRange(p, 0, 1));
        Assert.Equal(1.0, reports[^1]);

        // Cutting 7 bytes leaves the file shorter than its header implies, and GetInfo must reject
        // it.
        using (var fs = new FileStream(path, FileMode.Open)) fs.SetLength(fs.Length - 7);
        Assert.Null(AstroPMStarCatalog.GetInfo(AstroPMStarCatalog.Tier.Deep));
        File.Delete(path);
        Assert.Null(AstroPMStarCatalog.GetInfo(AstroPMStarCatalog.Tier.Deep));
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts each callback to a synchronization context or the
    /// thread pool, this adds each report at once on the calling thread.
    /// </summary>
    private sealed class SyncProgress(List<double> into) : IProgress<double>
    {
        public void Report(double value) => into.Add(value);
    }
}
