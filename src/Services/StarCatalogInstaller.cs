using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// Downloads a star catalog and encodes it into the .apmstar format.
///
/// Named tier: pulls Tycho-2 from the CDS FTP-over-HTTPS mirror and converts
/// it into a .apmstar containing every Tycho-2 star with a usable magnitude.
/// </summary>
public static class StarCatalogInstaller
{
    public enum Phase { Idle, Downloading, Parsing, Building, Done, Failed, Cancelled }
    public sealed record Progress(Phase Phase, double Percent, string Message);

    private static readonly HttpClient _http = BuildHttp();

    /// <summary>
    /// Preferred download for the Named tier: a prebuilt .apmstar, bypassing
    /// the CDS source download and the decompress + parse + build steps
    /// entirely. The CDS path below remains as a fallback for when the
    /// prebuilt file is unreachable.
    /// </summary>
    private const string PrebuiltNamedUrl =
        "https://catalogs.example/downloads/stars_named_v2.apmstar";

    private static HttpClient BuildHttp()
    {
        var h = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("AstroPM/1.0 (+https://catalogs.example)");
        return h;
    }

    // Tycho-2 is published as 20 gzip parts at this CDS URL
    private const string Tycho2Root = "https://cdsarc.cds.unistra.fr/ftp/I/259/";
    private const int Tycho2Parts = 20;

    public static Task InstallAsync(AstroPMStarCatalog.Tier tier,
                                    IProgress<Progress>? progress,
                                    CancellationToken ct)
        => tier switch
        {
            AstroPMStarCatalog.Tier.Named => InstallNamedAsync(progress, ct),
            AstroPMStarCatalog.Tier.Deep  => throw new NotImplementedException(
                                               "Deep tier (Gaia DR3 subset) is not yet available."),
            _ => throw new ArgumentOutOfRangeException(nameof(tier)),
        };

    // ----- Named (Tycho-2) -----
    private static async Task InstallNamedAsync(IProgress<Progress>? progress, CancellationToken ct)
    {
        // Try the prebuilt .apmstar first. If it's unreachable we fall back
        // to the build-from-CDS-source path below, so a failure at the
        // prebuilt host never strands a user without a catalog at all.
        if (await TryInstallNamedFromPrebuiltAsync(progress, ct).ConfigureAwait(false))
            return;

        // A unique folder per run keeps concurrent or earlier installs from sharing part files;
        // the finally block removes it whatever the outcome.
        var tempDir = Path.Combine(Path.GetTempPath(), "AstroPM_tycho2_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        try
        {
            progress?.Report(new Progress(Phase.Downloading, 0,
                "catalogs.example mirror unavailable, falling back to CDS source build…"));

            // Each task writes only its own slot, so part order follows the part index and not the
            // order in which downloads finish.
            var partPaths = new string[Tycho2Parts];
            var partBytes = new long[Tycho2Parts];

            // Download 20 parts with limited parallelism
            using (var gate = new SemaphoreSlim(4, 4))
            {
                var tasks = new List<Task>();
                for (int i = 0; i < Tycho2Parts; i++)
                {
                    // Copies the loop variable so each task keeps its own index rather than the
                    // final value of i.
                    int partIdx = i;
                    tasks.Add(Task.Run(async () =>
                    {
                        // At most four downloads run at once; the others wait here and stop
                        // waiting if cancelled.
                        await gate.WaitAsync(ct).ConfigureAwait(false);
                        try
                        {
                            var url = $"{Tycho2Root}tyc2.dat.{partIdx:D2}.gz";
                            var dest = Path.Combine(tempDir, $"tyc2.dat.{partIdx:D2}.gz");
                            await DownloadFileAsync(url, dest, ct).ConfigureAwait(false);
                            partPaths[partIdx] = dest;
                            partBytes[partIdx] = new FileInfo(dest).Length;
                            // Counts the parts finished so far, so the reported fraction grows as
                            // parts complete, e.g. 5 of 20 gives 0.25.
                            int done = 0;
                            for (int j = 0; j < partPaths.Length; j++) if (partPaths[j] != null) done++;
                            progress?.Report(new Progress(Phase.Downloading, done / (double)Tycho2Parts,
                                $"Downloaded {done}/{Tycho2Parts} parts ({SumMb(partBytes):F1} MB)…"));
                        }
                        finally { gate.Release(); }
                    }, ct));
                }
                // Any failed part fails the whole install, so parsing never runs on an incomplete
                // set of files.
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }

            progress?.Report(new Progress(Phase.Parsing, 0, "Parsing Tycho-2 records…"));

            // Parse each gzip part, emitting stars. Tycho-2 J2000 positions
            // are stored as RA/Dec at epoch J2000.0 (no proper-motion aging
            // performed here).
            var stars = new List<AstroPMStarCatalog.Star>(3_000_000);
            int parsedParts = 0;
            // Parts are parsed one after another into a single list, so stars end up in part
            // order.
            foreach (var path in partPaths)
            {
                ct.ThrowIfCancellationRequested();
                await ParseTycho2PartAsync(path, stars, ct).ConfigureAwait(false);
                parsedParts++;
                progress?.Report(new Progress(Phase.Parsing, parsedParts / (double)Tycho2Parts,
                    $"Parsed {parsedParts}/{Tycho2Parts} parts — {stars.Count:N0} stars so far…"));
            }

            // Fewer than a million stars means the source was truncated or mis-parsed, so nothing
            // is built from it.
            if (stars.Count < 1_000_000)
                throw new InvalidDataException($"Tycho-2 parse produced only {stars.Count:N0} stars — source data may be incomplete.");

            // Build .apmstar
            progress?.Report(new Progress(Phase.Building, 0, $"Indexing {stars.Count:N0} stars…"));
            var outPath = AstroPMStarCatalog.GetCatalogPath(AstroPMStarCatalog.Tier.Named);
            // Build reports a fraction from 0 to 1; this wraps it in a Building phase with a
            // percentage message.
            var buildProgress = new Progress<double>(p =>
                progress?.Report(new Progress(Phase.Building, p, $"Writing catalog — {p * 100:F0}%")));
            // Runs the build off the calling thread and hands it 360 and 180, which match the
            // number of degrees in RA and Dec.
            await Task.Run(() =>
                AstroPMStarCatalog.Build(outPath, AstroPMStarCatalog.Tier.Named, stars,
                                         360, 180, buildProgress), ct).ConfigureAwait(false);

            // GetInfo may return null, and the final message then drops the star and size details.
            var info = AstroPMStarCatalog.GetInfo(AstroPMStarCatalog.Tier.Named);
            progress?.Report(new Progress(Phase.Done, 1.0,
                info == null ? "Done." :
                $"Installed: {info.StarCount:N0} stars, V {info.MagMin:F1}–{info.MagMax:F1} ({info.FileSizeBytes / 1024.0 / 1024:F1} MB)"));
        }
        catch (OperationCanceledException)
        {
            // Reports the outcome and rethrows, so the caller sees the cancellation or error as
            // well.
            progress?.Report(new Progress(Phase.Cancelled, 0, "Cancelled."));
            throw;
        }
        catch (Exception ex)
        {
            progress?.Report(new Progress(Phase.Failed, 0, "Failed: " + ex.Message));
            throw;
        }
        finally
        {
            // Cleanup errors are ignored so they cannot hide the real result of the install.
            try { Directory.Delete(tempDir, recursive: true); } catch { }
        }
    }

    private static double SumMb(long[] bytes)
    {
        long total = 0;
        foreach (var b in bytes) total += b;
        return total / 1024.0 / 1024.0;
    }

    private static async Task DownloadFileAsync(string url, string destPath, CancellationToken ct)
    {
        // ResponseHeadersRead streams the body to disk instead of buffering a whole part in
        // memory.
        using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
                                    .ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536);
        await src.CopyToAsync(dst, 65536, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Parses a gzipped Tycho-2 data part. Tycho-2 record format (from CDS
    /// "The_Tycho_2_Catalogue" readme.txt):
    ///   bytes   1–  4  : TYC1 (short)
    ///   bytes   6– 10  : TYC2 (unsigned short)
    ///   bytes  12      : TYC3 (byte)
    ///   bytes  16– 27  : mean RA (deg, J2000)
    ///   bytes  29– 40  : mean Dec (deg, J2000)
    ///   bytes  42– 48  : pmRA (mas/yr)
    ///   bytes  50– 56  : pmDE (mas/yr)
    ///   bytes 111– 116 : "BTmag"   (Tycho B magnitude)
    ///   bytes 124– 129 : "VTmag"   (Tycho V magnitude)
    /// We prefer VTmag where present (some faint stars only have BTmag).
    /// </summary>
    private static async Task ParseTycho2PartAsync(
        string gzPath, List<AstroPMStarCatalog.Star> output, CancellationToken ct)
    {
        using var fs = File.OpenRead(gzPath);
        using var gz = new GZipStream(fs, CompressionMode.Decompress);
        using var sr = new StreamReader(gz, Encoding.ASCII);

        string? line;
        while ((line = await sr.ReadLineAsync(ct).ConfigureAwait(false)) != null)
        {
            // Lines shorter than 129 characters cannot hold the last magnitude field and are
            // skipped.
            if (line.Length < 129) continue;
            // Parse the TYC1-TYC2-TYC3 identifiers stored with each star.
            if (!TryParseFixedInt(line, 0, 4, out int tyc1)) continue;
            if (!TryParseFixedInt(line, 5, 5, out int tyc2)) continue;
            // A blank or unreadable third identifier is taken as 1 rather than dropping the star.
            if (!TryParseFixedInt(line, 11, 1, out int tyc3)) tyc3 = 1;
            // These limits keep each identifier inside the ushort or byte it is cast to below.
            if (tyc1 < 1 || tyc1 > 65535)      continue;
            if (tyc2 < 1 || tyc2 > 65535)      continue;
            if (tyc3 < 1 || tyc3 > 255)        continue;
            // Offsets are zero-based, one less than the one-based byte columns listed above.
            if (!TryParseFixed(line, 15,  12, out double ra))  continue;
            if (!TryParseFixed(line, 28,  12, out double dec)) continue;
            double? vt = TryParseFixed(line, 123, 6, out double vV) ? vV : (double?)null;
            double? bt = TryParseFixed(line, 110, 6, out double bV) ? bV : (double?)null;
            double  mag;
            // BT 11.0 and VT 10.0 give 10.0 - 0.09 × 1.0 = 9.91. With only BT, 0.85 is
            // subtracted from it.
            if (vt.HasValue && bt.HasValue) mag = vt.Value - 0.09 * (bt.Value - vt.Value);
            else if (vt.HasValue)            mag = vt.Value;
            else if (bt.HasValue)            mag = bt.Value - 0.85;
            else                              continue;
            // Rejects out-of-range positions, keeping RA in [0, 360) and Dec in [-90, 90].
            if (ra < 0 || ra >= 360 || dec < -90 || dec > 90) continue;
            // Keeps only magnitudes from -2 to 20.
            if (double.IsNaN(mag) || mag < -2 || mag > 20)     continue;
            output.Add(new AstroPMStarCatalog.Star(ra, dec, mag, (ushort)tyc1, (ushort)tyc2, (byte)tyc3));
        }
    }

    /// <summary>Parse a fixed-width integer field. No allocations.</summary>
    private static bool TryParseFixedInt(string line, int start, int length, out int value)
    {
        value = 0;
        if (start + length > line.Length) return false;
        var span = line.AsSpan(start, length).Trim();
        if (span.IsEmpty) return false;
        return int.TryParse(span, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Download the already-built Named catalog and install it straight into
    /// the per-user catalog directory, in place of the CDS source build above.
    /// Returns false on any failure (network down, server missing the file,
    /// bad payload) so the caller can fall back to the source build.
    /// </summary>
    private static async Task<bool> TryInstallNamedFromPrebuiltAsync(
        IProgress<Progress>? progress, CancellationToken ct)
    {
        var outPath = AstroPMStarCatalog.GetCatalogPath(AstroPMStarCatalog.Tier.Named);
        // Downloads to a side file, so a failed transfer never overwrites an installed catalog.
        var tmpPath = outPath + ".download";
        try
        {
            progress?.Report(new Progress(Phase.Downloading, 0,
                "Downloading prebuilt catalog from catalogs.example…"));

            using (var resp = await _http.GetAsync(PrebuiltNamedUrl,
                HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                // A non-success status is a fallback to the source build, not an error.
                if (!resp.IsSuccessStatusCode) return false;
                var total = resp.Content.Headers.ContentLength;
                using (var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                using (var dst = new FileStream(tmpPath, FileMode.Create, FileAccess.Write,
                                                FileShare.None, 1 << 20))
                {
                    var buf = new byte[1 << 20];
                    long downloaded = 0;
                    int n;
                    while ((n = await src.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                    {
                        await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                        downloaded += n;
                        // Progress is reported only when the server gives a positive length, since
                        // otherwise no fraction can be formed.
                        if (total.HasValue && total.Value > 0)
                            progress?.Report(new Progress(Phase.Downloading,
                                (double)downloaded / total.Value,
                                $"Downloading prebuilt catalog — {downloaded / 1024.0 / 1024:F1} / {total.Value / 1024.0 / 1024:F1} MB"));
                    }
                }
            }

            // Sanity check: any real Named catalog is tens of MB, an error page
            // is a few KB. Reject anything implausibly small before swapping.
            var fi = new FileInfo(tmpPath);
            // Anything under 10,000 bytes is treated as a bad payload.
            if (fi.Length < 10_000) return false;

            // Round-trip through the loader as a real integrity check before
            // trusting it: a truncated or corrupt download would otherwise
            // install cleanly and then fail every GetInfo()/star lookup later.
            if (File.Exists(outPath)) File.Delete(outPath);
            // Any earlier catalog is already gone at this point, so if the check below fails the
            // user has no catalog until the fallback build writes one.
            File.Move(tmpPath, outPath);
            var info = AstroPMStarCatalog.GetInfo(AstroPMStarCatalog.Tier.Named);
            if (info == null)
            {
                try { File.Delete(outPath); } catch { }
                return false;
            }

            progress?.Report(new Progress(Phase.Done, 1.0,
                $"Installed: {info.StarCount:N0} stars, V {info.MagMin:F1}–{info.MagMax:F1} ({info.FileSizeBytes / 1024.0 / 1024:F1} MB)"));
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation still propagates; only the partial file is removed.
            try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
            throw;
        }
        catch
        {
            // Every other failure, whether network, I/O or the file move, turns into a false
            // result so the caller falls back.
            try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
            return false;
        }
    }

    private static bool TryParseFixed(string line, int start, int length, out double value)
    {
        value = 0;
        if (start + length > line.Length) return false;
        var span = line.AsSpan(start, length).Trim();
        if (span.IsEmpty) return false;
        return double.TryParse(span, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
