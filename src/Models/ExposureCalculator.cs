using System;
using System.Linq;

namespace JALVOTRO.AstroPM.Models;

/// <summary>
/// SNR / exposure-planning math.
///
/// All values use real astrophysical units:
///   • Sky brightness: mag/arcsec² (SQM scale, e.g. 18.5–21.89)
///   • Sensor: e⁻ (electrons)
///
/// Model in one paragraph:
///   For a target with source brightness S (e⁻·s⁻¹·px⁻¹), sky S_sky, dark D,
///   and read noise R, in exposure t:
///     image signal   = S·t                            ≡ μ
///     image noise²   = (S + S_sky + D)·t + R²
///     SNR            = μ / √(image noise²)
///
///   “Total efficiency” η(t) = SNR(t) / SNR(t without read noise):
///     at t→0 η → 0   (dominated by read noise)
///     at t→∞ η → 1   (dominated purely by shot noise)
///
///   Optimal sub length: choose t_opt where η(t_opt) = TargetEfficiency.
///   Solving analytically for t:
///     Let a = TargetEfficiency²  and  C = (S_sky+D+S) ;  R = read noise ;
///     t_opt = (R² · a) / (C · (1 − a))
///   Derivation: η² = C·t / (C·t + R²), rearranged for t (valid while a < 1).
/// </summary>
public static class ExposureCalculator
{
    // ---------------------------------------------------------------------
    // Core sensor/sky physics
    // ---------------------------------------------------------------------

    /// <summary>
    /// Image scale (arcsec/px) = 206.265 · pixelSize(µm) / FL(mm).
    ///</summary>
    public static double ImageScaleArcsecPerPx(double pixelSizeUm, double focalLengthMm)
        => focalLengthMm > 0 ? 206.265 * pixelSizeUm / focalLengthMm : 0;

    /// <summary>
    /// Per-pixel sky flux [e⁻/pixel/sec] given SQM brightness, pixel size
    /// (µm), focal length (mm), aperture diameter (mm), and detector QE.
    /// </summary>
    public static double SkyFluxEPerPxPerSec(
        double sqm,
        double pixelSizeUm,
        double focalLengthMm,
        double apertureMm,
        double quantumEfficiency)
    {
        // Any non-positive optic or pixel dimension makes the model meaningless, so the sky
        // contributes no flux rather than a divide-by-zero or a negative area.
        if (focalLengthMm <= 0 || apertureMm <= 0 || pixelSizeUm <= 0) return 0;

        double scale   = ImageScaleArcsecPerPx(pixelSizeUm, focalLengthMm);
        // Sky brightness is per square arcsecond, so the pixel's solid angle is the scale squared;
        // at 1.5 arcsec/px that is 2.25 arcsec².
        double pixA    = scale * scale;                  // arcsec² per pixel
        // Dividing mm by 20 both converts to cm and halves diameter to radius: a 200 mm aperture
        // gives a 10 cm radius and about 314 cm² of area.
        double apCm    = apertureMm / 20.0;              // aperture radius in cm
        double apAreaCm2 = Math.PI * apCm * apCm;       // aperture area in cm²

        // F_sky = 10⁴ · 10^(-0.4·SQM) · A_ap · pixArea · QE   [e⁻·s⁻¹·px⁻¹]
        return 1e4 * Math.Pow(10, -0.4 * sqm) * apAreaCm2 * pixA * quantumEfficiency;
    }

    /// <summary>Per-pixel image SNR for a single sub.</summary>
    public static double SNR(double exposureSec, double signalEPerSec, double skyEPerSec, double darkEPerSec, double readNoiseE)
    {
        // Zero or negative exposure yields SNR 0, which also makes the efficiency ratio fall back
        // to 0.
        if (exposureSec <= 0) return 0;
        double imageSignal = signalEPerSec * exposureSec;
        double variance    = (signalEPerSec + skyEPerSec + darkEPerSec) * exposureSec + readNoiseE * readNoiseE;
        // The negated comparison also rejects NaN variance, not just zero or negative.
        if (!(variance > 0)) return 0;
        return imageSignal / Math.Sqrt(variance);
    }

    /// <summary>
    /// η(t) ∈ [0,1) — fraction of the read-noise-free SNR
    /// captured at the given sub length.
    /// </summary>
    public static double SNREfficiency(double exposureSec, double signalEPerSec, double skyEPerSec, double darkEPerSec, double readNoiseE)
    {
        double snrNow   = SNR(exposureSec, signalEPerSec, skyEPerSec, darkEPerSec, readNoiseE);
        // The read-noise-free reference shares the same t, so the ratio depends only on how read
        // noise compares with the accumulated shot noise.
        double snrLimit = SNR(exposureSec, signalEPerSec, skyEPerSec, darkEPerSec, 0);   // no read noise
        // With no signal the reference SNR is 0, and efficiency is reported as 0 instead of
        // dividing by zero.
        return snrLimit > 0 ? snrNow / snrLimit : 0;
    }

    /// <summary>
    /// Given a target efficiency (e.g. 0.5) and background flux, solve for the
    /// shortest sub-length that hits it. Returns ∞ if that target is unreachable
    /// (target ≥ 1.0) or sky + dark + signal is not positive.
    /// </summary>
    public static double OptimalSubExposure(double targetEfficiency, double skyEPerSec, double darkEPerSec, double readNoiseE, double signalEPerSec = 0)
    {
        // Squaring makes a negative target behave like its positive value.
        double a  = targetEfficiency * targetEfficiency;   // target η²
        double cs = skyEPerSec + darkEPerSec + signalEPerSec;
        // At a ≥ 1 the denominator reaches zero or goes negative, so no finite sub-length can
        // reach that efficiency.
        if (cs <= 0 || a >= 1) return double.PositiveInfinity;

        // Example: η = 0.9, R = 3 e⁻, C = 2 e⁻/s gives a = 0.81 and t = 9·0.81/(2·0.19) ≈ 19.2 s.
        return (readNoiseE * readNoiseE * a) / (cs * (1.0 - a));
    }

    // ---------------------------------------------------------------------
    // Well-fill / clipping guardrails
    // ---------------------------------------------------------------------

    /// <summary>
    /// Longest integration before a pixel with the given flux reaches full well.
    /// </summary>
    public static double MaxExposureBeforeClipping(
        double biasE,
        double darkEPerSec,
        double skyEPerSec,
        double signalEPerSec,          // optional star peak in e/s (0 for a generic field)
        double fullWellE)
    {
        double perSec = darkEPerSec + skyEPerSec + signalEPerSec;
        // With nothing accumulating, the well never fills, so there is no exposure limit.
        if (perSec <= 0) return double.PositiveInfinity;
        double headroom = fullWellE - biasE;
        // Bias alone already at or above full well leaves no usable time; this also catches NaN.
        if (!(headroom > 0)) return 0;
        return headroom / perSec;
    }

    /// <summary>
    /// Well fill at a given exposure: bias + dark + sky + signal electrons
    /// relative to full well.
    /// </summary>
    public static WellFillResult ComputeWellFill(
        double exposureSec,
        double biasADU,            // ADU offset — converted here to e⁻ via gain
        double gainEPerADU,        // gain [e⁻/ADU]
        double darkEPerSec,
        double skyEPerSec,
        double signalEPerSec,      // optional star/source in e/s at peak
        double fullWellE)
    {
        // Bias is the only term given in ADU; converting it through gain puts every component in
        // electrons before they are summed.
        double biasE  = biasADU * gainEPerADU;
        double darkE  = darkEPerSec * exposureSec;
        double skyE   = skyEPerSec * exposureSec;
        double signE  = signalEPerSec * exposureSec;
        double total  = biasE + darkE + skyE + signE;
        // A zero or negative full well reports 0 fill, but IsClipping still compares the raw total
        // with it.
        double fill   = fullWellE > 0 ? total / fullWellE : 0;
        return new WellFillResult(biasE, darkE, skyE, signE, total, fullWellE, fill, total > fullWellE);
    }

    // ---------------------------------------------------------------------
    // Convenience helpers
    // ---------------------------------------------------------------------

    /// <summary>Dark current at a given sensor temp, doubling every 6 °C.</summary>
    public static double DarkCurrentAtTemp(double darkAt20C, double tempC)
        => darkAt20C * Math.Pow(2, (tempC - 20.0) / 6.0);

    /// <summary>
    /// Sweep sub-length (default 1 → 3600 s), return (times, eff*100).
    /// </summary>
    public static (double[] times, double[] eff) GenerateEfficiencyCurve(
        double skyEPerSec, double darkEPerSec, double readNoiseE, double signalEPerSec,
        int numPoints = 200, double minExpSec = 1, double maxExpSec = 3600)
    {
        var times = new double[numPoints];
        var effs  = new double[numPoints];

        // log-spaced so the curve reads naturally on a log x-axis
        double logMin = Math.Log10(Math.Max(minExpSec, 0.1));
        // The floors keep Log10 finite when a bound is zero or negative, and an inverted range
        // just sweeps downward.
        double logMax = Math.Log10(Math.Max(maxExpSec, 1));
        for (int i = 0; i < numPoints; i++)
        {
            // numPoints must be at least 2: with 1 this divides 0 by 0 and gives NaN, and with 0
            // or fewer the array allocation fails.
            double logT = logMin + (logMax - logMin) * i / (numPoints - 1);
            double t = Math.Pow(10, logT);
            times[i] = t;
            effs[i] = SNREfficiency(t, signalEPerSec, skyEPerSec, darkEPerSec, readNoiseE) * 100.0;
        }
        return (times, effs);
    }

    /// <summary>Bortle class 1–9 → SQM sky brightness.</summary>
    public static double BortleToSQM(int bortle) => bortle switch
    {
        1 => 21.99, 2 => 21.89, 3 => 21.69, 4 => 20.49, 5 => 20.02,
        6 => 19.50, 7 => 19.00, 8 => 18.50, 9 => 18.00, _ => 20.00
    };

    /// <summary>Format seconds as “45.2s”, “3.2m”, “1.4h” for readability.</summary>
    public static string FormatTime(double seconds)
    {
        if (double.IsInfinity(seconds) || double.IsNaN(seconds)) return "N/A";
        if (seconds < 60) return $"{seconds:F1}s";
        if (seconds < 3600) return $"{seconds / 60:F1}m";
        return $"{seconds / 3600:F1}h";
    }

    // ---------------------------------------------------------------------
    // Photometry precision: peak-pixel fraction, star flux,
    // peak-well-driven exposure, aperture SNR, mmag error
    // ---------------------------------------------------------------------

    /// <summary>Abramowitz & Stegun 7.1.26 erf approximation (|err| < 1.5e-7).</summary>
    public static double Erf(double x)
    {
        // erf is odd, so the polynomial is evaluated on |x| and the sign is put back afterwards.
        double sign = x < 0 ? -1 : 1;
        x = Math.Abs(x);
        double t = 1.0 / (1.0 + 0.3275911 * x);
        double y = 1.0 - (((((1.061405429 * t - 1.453152027) * t + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t) * Math.Exp(-x * x);
        return sign * y;
    }

    /// <summary>
    /// Fraction of a star's total light that lands in its central pixel for a
    /// Gaussian PSF of the given seeing FWHM. A 2-D Gaussian factors into two
    /// 1-D ones, so the center pixel captures erf(h/(σ√2))² where h is half a
    /// pixel width. Degenerate inputs return 1.0 (all light in one pixel).
    /// </summary>
    public static double GaussianPeakPixelFraction(double fwhmArcsec, double pixelScaleArcsecPerPx)
    {
        if (fwhmArcsec <= 0 || pixelScaleArcsecPerPx <= 0) return 1.0;
        // 2.35482 is 2√(2 ln 2), the FWHM-to-σ ratio of a Gaussian; dividing by the pixel scale
        // expresses σ in pixels.
        double sigma = (fwhmArcsec / 2.35482) / pixelScaleArcsecPerPx;
        if (sigma <= 0) return 1.0;
        // The central pixel spans ±0.5 px around the peak, so half a pixel is the integration
        // limit on each axis.
        double solo = Erf(0.5 / (sigma * Math.Sqrt(2.0)));
        return solo * solo;
    }

    /// <summary>
    /// Inverse of <see cref="GaussianPeakPixelFraction"/>: the seeing FWHM
    /// (arcsec) that produces a given peak-pixel fraction at a given pixel
    /// scale. Bisection over 0.2–25 arcsec with 60 iterations; the function
    /// is monotone decreasing in FWHM.
    /// </summary>
    public static double FwhmFromPeakFraction(double peakFraction, double pixelScaleArcsec)
    {
        // A fraction outside (0,1) cannot come from a Gaussian, and 0 is returned as "no
        // solution".
        if (peakFraction <= 0 || peakFraction >= 1 || pixelScaleArcsec <= 0) return 0;
        double lo = 0.2, hi = 25.0;
        for (int i = 0; i < 60; i++)
        {
            double mid = 0.5 * (lo + hi);
            double f = GaussianPeakPixelFraction(mid, pixelScaleArcsec);
            // The fraction falls as FWHM grows, so a value still above the target means the answer
            // lies at a larger FWHM.
            if (f > peakFraction) lo = mid; else hi = mid;
        }
        // Sixty halvings of a 24.8-arcsec interval leave an error far below double precision, so
        // the result is effectively exact within that range and clamps to 0.2 or 25 outside it.
        return 0.5 * (lo + hi);
    }

    /// <summary>
    /// Whole-star electrons/sec arriving at this telescope from a star of the
    /// given magnitude: bandZeroPointPhotons × 10^(−0.4·m) × π(D/2)² × QE ×
    /// throughput × 10^(−0.4·ext·max(X,1)), with airmass X supplied by the
    /// caller. Aperture scales as D², matching the sky-flux formula above.
    /// </summary>
    public static double StarElectronsPerSec(double magnitude, double apertureMm, double quantumEfficiency, double throughput,
        double bandZeroPointPhotons, double airmass, double extinctionMagPerAirmass)
    {
        if (apertureMm <= 0) return 0;
        double apRadiusCm = apertureMm / 20.0;          // mm→cm, semi-diameter
        double areaCm2 = Math.PI * apRadiusCm * apRadiusCm;
        double zeroPoint = bandZeroPointPhotons;
        double photonsPerSec = zeroPoint * Math.Pow(10, -0.4 * magnitude);
        // Airmass below 1 is raised to 1, so the star is never dimmed by less than one airmass of
        // extinction.
        double extinction = Math.Pow(10, -0.4 * extinctionMagPerAirmass * Math.Max(airmass, 1.0));
        return photonsPerSec * areaCm2 * quantumEfficiency * throughput * extinction; // e⁻/s from the star alone (no sky/dark)
    }

    /// <summary>
    /// SystemZeroPoint = m + 2.5 · log10(electrons/sec at magnitude m).
    /// Returns 0 if the reference produced no signal.
    /// </summary>
    public static double SystemZeroPoint(double electronsPerSecAtMag, double magnitude)
    {
        // The inverted test also treats NaN as no signal; Log10 would otherwise return -∞ or NaN.
        if (!(electronsPerSecAtMag > 0)) return 0;
        return magnitude + 2.5 * Math.Log10(electronsPerSecAtMag);
    }

    /// <summary>
    /// Exposure (seconds) that fills only a target fraction of the well at a
    /// bright star's peak pixel. Same sensor-budget algebra as
    /// <see cref="MaxExposureBeforeClipping"/>, measured against a fraction of
    /// full well instead of the whole well.
    /// </summary>
    public static double ExposureForPeakWellFraction(double targetFraction, double fullWellE, double biasE,
        double peakStarEPerSec, double skyEPerSec, double darkEPerSec)
    {
        double perSec = peakStarEPerSec + skyEPerSec + darkEPerSec;
        if (perSec <= 0) return double.PositiveInfinity;
        // The target fraction scales only the well and not the bias, so a small fraction can leave
        // zero headroom even when the full well would not.
        double headroom = targetFraction * fullWellE - biasE;
        if (!(headroom > 0)) return 0;
        return headroom / perSec;
    }

    /// <summary>
    /// Aperture-photometry SNR for a star: signal is the star flux times the
    /// fraction caught by the aperture (default 0.9); noise adds sky + dark
    /// and read noise in each of the N_pix aperture pixels. Same variance
    /// structure as <see cref="SNR"/>, just star-aperture specific.
    /// </summary>
    public static double StarApertureSNR(double exposureSec, double starEPerSec, double skyEPerSec,
        double darkEPerSec, double readNoiseE, double apertureNpix, double apertureFlux = 0.9)
    {
        if (exposureSec <= 0) return 0;
        double signal = starEPerSec * apertureFlux * exposureSec;
        // Star shot noise appears once, while sky, dark and read noise are counted in every
        // aperture pixel, so a larger aperture raises the noise even though the star signal stays
        // fixed.
        double variance = signal + apertureNpix * (skyEPerSec + darkEPerSec) * exposureSec
                          + apertureNpix * readNoiseE * readNoiseE;
        if (!(variance > 0)) return 0;
        return signal / Math.Sqrt(variance);
    }

    /// <summary>Photometric precision in mmag = 1085.7 / SNR.</summary>
    public static double PhotometricPrecisionMmag(double snr)
        => snr > 0 ? 1085.7 / snr : double.PositiveInfinity;

    /// <summary>
    /// Peak-well fraction as a function of sub-length:
    /// f(t) = (bias + (peakStar + sky + dark)·t) / full_well, in percent —
    /// the graphed form of <see cref="ExposureForPeakWellFraction"/>.
    /// </summary>
    public static (double[] times, double[] fractionPct) GeneratePeakWellCurve(
        double biasE, double peakStarEPerSec, double skyEPerSec, double darkEPerSec,
        double fullWellE, double maxExpSec, int numPoints = 200)
    {
        var times = new double[numPoints];
        var pcts = new double[numPoints];
        double perSec = peakStarEPerSec + skyEPerSec + darkEPerSec;
        for (int i = 0; i < numPoints; i++)
        {
            // Unlike the efficiency curve, this sweep is linear and starts at t = 0, where the
            // value is the bias fraction alone.
            double t = maxExpSec * i / (numPoints - 1);
            times[i] = t;
            pcts[i] = fullWellE > 0 ? (biasE + perSec * t) / fullWellE * 100.0 : 0;
        }
        return (times, pcts);
    }

    // ---------------------------------------------------------------------
    // Spectral color correction: how many magnitudes a star's brightness is
    // offset through a specific bandpass from its surface temperature,
    // relative to a reference temperature.
    // ---------------------------------------------------------------------

    /// <summary>
    /// Planck's law B_λ(λ,T) up to a constant factor — only ratios of this
    /// matter for <see cref="SpectralColorOffsetMag"/>. λ is supplied in nm
    /// and converted internally.
    /// </summary>
    public static double PlanckRelative(double wavelengthNm, double tempK)
    {
        if (wavelengthNm <= 0 || tempK <= 0) return 0;
        const double h = 6.62607015e-34;     // J·s
        const double c = 299792458.0;         // m/s
        const double kB = 1.380649e-23;       // J/K
        double lamM = wavelengthNm * 1e-9;
        double exponent = (h * c) / (lamM * kB * tempK);
        // At very small λ·T the exponent overflows to +∞, and 1/∞ returns 0, which callers treat
        // as no data.
        double denom = Math.Exp(exponent) - 1.0;
        if (denom <= 0) return 0;
        // The constant 2hc² is left out because it cancels in every ratio taken of this value.
        return (1.0 / (Math.Pow(lamM, 5) * denom));
    }

    /// <summary>
    /// Nominal effective temperature (K) for a stellar spectral class —
    /// deliberately coarse (one representative value per letter); unknown
    /// letters get 5500K.
    /// </summary>
    public static double SpectralClassTempK(char cls) => char.ToUpperInvariant(cls) switch
    {
        'O' => 35000, 'B' => 15000, 'A' => 9500, 'F' => 6500,
        'G' => 5500,  'K' => 4500,  'M' => 3300, _ => 5500
    };

    /// <summary>Inverse map: spectral class letter from an effective temperature (one threshold per letter).</summary>
    public static char ClassFromTempK(double tempK)
    {
        if (tempK >= 30000) return 'O';
        if (tempK >= 10000) return 'B';
        if (tempK >= 7300) return 'A';
        if (tempK >= 6000) return 'F';
        if (tempK >= 5300) return 'G';
        if (tempK >= 3900) return 'K';
        return 'M';
    }

    /// <summary>
    /// Teff (K) from Bp-Rp color, by piecewise-linear interpolation across
    /// main-sequence Bp-Rp↔Teff anchor points. Values outside the anchor
    /// range are clamped to the end points.
    /// </summary>
    public static double TeffFromBpRp(double bpRp)
    {
        double[] bpRpAnchors = { -0.20, 0.00, 0.30, 0.50, 0.70, 0.82, 1.00, 1.20, 1.50, 2.00, 2.50, 3.00, 4.00 };
        double[] teffAnchors = { 12000, 9500, 8000, 7000, 6100, 5770, 5300, 4800, 4300, 3800, 3550, 3300, 3000 };
        if (bpRp <= bpRpAnchors[0]) return teffAnchors[0];
        // The anchors must stay ascending in Bp-Rp for both the clamps and the segment search to
        // work.
        if (bpRp >= bpRpAnchors[^1]) return teffAnchors[^1];
        for (int i = 1; i < bpRpAnchors.Length; i++)
        {
            if (bpRp <= bpRpAnchors[i])
            {
                double t = (bpRp - bpRpAnchors[i - 1]) / (bpRpAnchors[i] - bpRpAnchors[i - 1]);
                return teffAnchors[i - 1] + t * (teffAnchors[i] - teffAnchors[i - 1]);
            }
        }
        // Reached only if the comparison never succeeds, for example when the input is NaN.
        return 5500;
    }

    /// <summary>
    /// Collapses a free-form filter name into one of the canonical keys:
    /// HA, OIII, SII, NB, IR, R, G, B, L ("L" = clear/unfiltered luminance;
    /// also the fallback for anything unrecognized).
    /// </summary>
    public static string CanonicalFilterKey(string? filterName)
    {
        // Normalize α/Α → "A" first so names like "Hα" resolve to HA.
        var upper = (filterName ?? "")
            .ToUpperInvariant()
            .Replace("α", "A")
            .Replace("Α", "A")
            .Replace("-", "").Replace("_", "").Replace(" ", "");
        // Order matters: "HA" is checked first, so any name containing it, such as "HALPHA", and
        // only incidentally any other text containing "HA", maps to HA before later rules are
        // tried.
        if (upper.Contains("HA") || upper.Contains("HALPHA")) return "HA";
        if (upper.Contains("OIII") || upper.Contains("O3")) return "OIII";
        if (upper.Contains("SII") || upper.Contains("S2")) return "SII";
        if (upper.Contains("DUAL") || upper.Contains("NB")) return "NB";
        if (upper.Contains("IR")) return "IR";
        // The single-letter prefixes are tested last, so names like "RGB" or "BLUE" hit the right
        // broadband key only after the narrowband and IR checks.
        if (upper.StartsWith("R") || upper.Contains("RED")) return "R";
        if (upper.StartsWith("G") || upper.Contains("GREEN")) return "G";
        if (upper.StartsWith("B") || upper.Contains("BLUE")) return "B";
        return "L";
    }

    /// <summary>
    /// Nominal passband center (nm) derived from a filter name.
    /// </summary>
    public static double FilterCenterNmByName(string? filterName)
    {
        // α/Α is normalized to "A" as in CanonicalFilterKey, so "Hα" matches like "Ha".
        var upper = (filterName ?? "").Trim().ToUpperInvariant().Replace("α", "A").Replace("Α", "A")
            .Replace("-", "").Replace("_", "").Replace(" ", "");
        if (upper.Contains("HA") || upper.Contains("HALPHA") || upper.Contains("HÀ")) return 656;
        if (upper.Contains("OIII") || upper.Contains("O3")) return 501;
        if (upper.Contains("SII") || upper.Contains("S2")) return 672;
        if (upper.Contains("IR")) return 810;
        if (upper.StartsWith("R") || upper.Contains("RED")) return 640;
        if (upper.StartsWith("G") || upper.Contains("GREEN")) return 530;
        if (upper.StartsWith("B") || upper.Contains("BLUE")) return 460;
        return 550; // unknown/luminance ≈ V band
    }

    /// <summary>
    /// Magnitude offset (positive = star appears dimmer relative to the
    /// reference) for a star through a filter, comparing the Planck ratio
    /// between the filter center and the V-band center for the star's
    /// temperature against the same ratio for the reference temperature.
    /// </summary>
    public static double SpectralColorOffsetMag(double filterCenterNm, double starTempK, double refTempK = 9500, double vBandCenterNm = 550)
    {
        // Dividing by the V-band value normalizes each temperature's spectrum, leaving only the
        // color difference relative to the reference star.
        double starRel = PlanckRelative(filterCenterNm, starTempK) / PlanckRelative(vBandCenterNm, starTempK);
        double refRel  = PlanckRelative(filterCenterNm, refTempK) / PlanckRelative(vBandCenterNm, refTempK);
        // Covers non-positive wavelengths or temperatures and overflowing Planck terms, where an
        // offset cannot be formed.
        if (starRel <= 0 || refRel <= 0) return 0;
        return -2.5 * Math.Log10(starRel / refRel);
    }

    // ---------------------------------------------------------------------
    // Result type
    // ---------------------------------------------------------------------

    /// <param name="IsClipping">True when the total exceeds full well.</param>
    public record WellFillResult(
        double BiasE,
        double DarkE,
        double SkyE,
        double SignalE,
        double TotalE,
        double FullWellE,
        double FillFraction,
        bool IsClipping);
}
