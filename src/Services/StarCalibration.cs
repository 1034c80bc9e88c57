using System.Text.Json;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;

namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// One detected star's photometric data for exposure calibration: its
/// catalogue magnitude & (optional) spectral class for the colour correction,
/// and its measured net flux. All quantities derive from the plate-solved
/// field + the as-stacked (or single-frame) pixels, so the result is
/// independent of the current filter/telescope/camera — which is what lets a
/// calibration be matched against other images of the same target later.
/// </summary>
public sealed class CalStar
{
    public string Name = "";
    public double RaDeg, DecDeg;
    public double VMag;
    public char SpectralClass = 'G';
    public double TempK = 5500.0;
    public bool Included = true;   // false when the user toggled it off in the results list
    public double NetFluxAdu;      // background-subtracted aperture count
    public double PeakAdu;         // brightest pixel of the star (raw, 16-bit)
    public double BackgroundAdu;   // local background level (same scale)
    public double PixelScaleArcsec;
    public double EPerSec;         // measured electrons/s of the star
    public double? BpRp;           // BP−RP colour (mag), if known
    public double InBandMag;       // predicted mag in the calibrating filter bandpass
    public bool ColorResolved;     // BpRp came from a catalogue row (not a default)
    public double ZeroPoint;       // this star's inverted zero point
    public bool Variable;          // catalogued as variable
    public bool Saturated;         // peak saturated the ADC — excluded from the fit
    public bool IsOutlier;         // rejected by robust outlier screening
}

public sealed record CalibrationResult(string Filter, double ZeroPoint,
    double ScatterMag, int StarCount, string CameraName, string ScopeName,
    double Exptime, double EGain, string DateUtc, double Fwhm = 0.0);

/// <summary>
/// Star-based exposure calibration:
///   1. Fit a zero-point per filter from measured star flux + catalogue
///      magnitude (mean after median + MAD clipping).
///   2. Persist it per filter so it can be reused later.
/// </summary>
public static class StarCalibration
{
    const string KeyPrefix = "ExpCalibZP_";

    /// <summary>
    /// Fill a star's photometric fields from its measured net flux and
    /// (already-resolved) catalogue magnitude & spectral class. The
    /// filter-bandpass colour offset is applied to the in-band magnitude
    /// from which the zero point is derived. Pure arithmetic over the measured data,
    /// so the result is independent of the current telescope/camera/filter.
    /// </summary>
    public static void Compute(CalStar s, double filterCenterNm, double egain, double exptimeSec)
    {
        // A non-positive exposure yields zero electrons/s, which Fit then excludes through its
        // EPerSec > 0 test.
        s.EPerSec = exptimeSec > 0 ? s.NetFluxAdu * egain / exptimeSec : 0;
        double offset = ExposureCalculator.SpectralColorOffsetMag(filterCenterNm, s.TempK, 9500.0, 550.0);
        s.InBandMag = s.VMag + offset;
        s.ZeroPoint = ExposureCalculator.SystemZeroPoint(s.EPerSec, s.InBandMag);
    }

    /// <summary>
    /// Robust zero point from a set of detected stars: mean of the per-star
    /// zero points after MAD-based 2.5σ outlier rejection around their median.
    /// Returns (zpMag, scatterMag, count).
    /// </summary>
    public static (double zp, double scatter, int count) Fit(IEnumerable<CalStar> stars)
    {
        var usable = stars.Where(s => s.Included && !s.Saturated && s.EPerSec > 0)
                          .ToList();
        // Flags are reset first so outlier marks from an earlier fit never survive into this one,
        // including stars now excluded.
        foreach (var s in stars) s.IsOutlier = false;
        // Returns zeros with count 0 when nothing is usable; callers must treat count 0 as no
        // calibration.
        if (usable.Count == 0) return (0, 0, 0);

        // With fewer than four stars the median and MAD are too unstable to screen, so all usable
        // stars are averaged unclipped.
        if (usable.Count >= 4)
        {
            double med  = Median(usable.Select(s => s.ZeroPoint));
            // 1.4826 scales the median absolute deviation to a standard deviation for normally
            // distributed data, so band is a 2.5σ clip; e.g. zero points 21.0, 21.1, 21.2, 23.0
            // give median 21.15, MAD 0.1×1.4826 ≈ 0.15.
            double mad  = Median(usable.Select(s => Math.Abs(s.ZeroPoint - med))) * 1.4826;
            // The 0.60 mag floor keeps a tight cluster (MAD near zero) from rejecting stars that
            // differ only by ordinary noise; in the example band is 0.60, so only 23.0 is flagged.
            double band = Math.Max(2.5 * mad, 0.60);
            foreach (var s in usable)
                if (Math.Abs(s.ZeroPoint - med) > band) s.IsOutlier = true;
            // If every star fell outside the band, keep them all rather than leave an empty set
            // for Average, which would throw.
            if (usable.All(s => s.IsOutlier))
                foreach (var s in usable) s.IsOutlier = false;
        }

        var kept = usable.Where(s => !s.IsOutlier).Select(s => s.ZeroPoint).ToList();
        double mean = kept.Average();
        // Sample standard deviation (n−1); a single kept star reports zero scatter.
        double sd   = kept.Count > 1
            ? Math.Sqrt(kept.Sum(z => (z - mean) * (z - mean)) / (kept.Count - 1)) : 0;
        return (mean, sd, kept.Count);
    }

    /// <summary>
    /// Median on-sky FWHM (arcsec) across the usable detected stars — each
    /// star's FWHM derived from its own measured flux profile via the PSF peak
    /// fraction (<see cref="ExposureCalculator.FwhmFromPeakFraction"/>), so it
    /// reflects actual seeing rather than the Airy disk alone. Uses the same
    /// filtered set as <see cref="StarCalibration.Fit"/> (included, unsaturated,
    /// non-outlier) so it's only derived from stars that genuinely fed the zero point.
    /// Returns 0 when nothing usable is available.
    /// </summary>
    public static double MeasuredFwhm(IEnumerable<CalStar> stars)
    {
        var list = new List<double>();
        foreach (var s in stars)
        {
            // Relies on IsOutlier set by a preceding Fit; called before Fit, stale or default
            // flags decide which stars count.
            if (!s.Included || s.Saturated || s.IsOutlier) continue;
            if (s.PixelScaleArcsec <= 0 || s.NetFluxAdu <= 0) continue;
            // The peak-over-background excess divided by total net flux gives the fraction of
            // light in the brightest pixel; a sharper star has a larger fraction and so a smaller
            // FWHM.
            double excess = s.PeakAdu - s.BackgroundAdu;
            if (excess <= 0) continue;
            double f = ExposureCalculator.FwhmFromPeakFraction(excess / s.NetFluxAdu,
                                                               s.PixelScaleArcsec);
            if (f > 0) list.Add(f);
        }
        return list.Count == 0 ? 0 : Median(list);
    }

    static double Median(IEnumerable<double> values)
    {
        var s = values.OrderBy(x => x).ToList();
        int n = s.Count;
        if (n == 0) return 0;
        // Even counts average the two middle values; an empty input gives 0.
        return n % 2 != 0 ? s[n / 2] : 0.5 * (s[n / 2 - 1] + s[n / 2]);
    }

    /// <summary>
    /// Filter names are canonicalised so different spellings of the same filter share one stored
    /// calibration.
    /// </summary>
    static string FilterKey(string filter) =>
        KeyPrefix + ExposureCalculator.CanonicalFilterKey(filter);

    /// <summary>
    /// Persist a calibration result as JSON under its filter's settings key,
    /// so <see cref="Load"/> can restore it for the filter.
    /// </summary>
    public static void Save(CalibrationResult r)
    {
        var json = JsonSerializer.Serialize(r);
        string key = FilterKey(r.Filter);
        using var db = new LogbookDbContext();
        var existing = db.AppSettings.FirstOrDefault(x => x.Key == key);
        // Updates the existing row in place so each filter key holds only the latest calibration.
        if (existing != null) existing.Value = json;
        else db.AppSettings.Add(new AppSetting { Key = key, Value = json });
        db.SaveChanges();
    }

    public static CalibrationResult? Load(string filter)
    {
        string key = FilterKey(filter);
        using var db = new LogbookDbContext();
        var s = db.AppSettings.FirstOrDefault(x => x.Key == key);
        if (s == null || string.IsNullOrEmpty(s.Value)) return null;
        try
        {
            return JsonSerializer.Deserialize<CalibrationResult>(s.Value);
        }
        catch { return null; }
    }
}
