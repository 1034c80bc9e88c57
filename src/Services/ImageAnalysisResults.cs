namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// Tilt analysis: per-zone (3×3) median HFR and star counts, the tilt severity (the fitted
/// plane's corner peak-to-valley as a percentage of the median HFR) and the worst corner.
/// </summary>
public sealed record TiltResult(
    double[] ZoneHFR,
    int[] ZoneStarCount,
    double TiltSeverity,
    string TiltDirection,
    string[] ZoneNames,
    double[] ElongationVectorMagnitude,
    double[] PlaneCorner,
    double[] PlaneEdge,
    double PlaneSlopeX,
    double PlaneSlopeY,
    double PlaneOffset);

/// <summary>Vignetting: background median per concentric ring, the score, and profiles across the frame.</summary>
public sealed record VignetteResult(
    double[] RingBgMedians,
    int[] RingCounts,
    double VignetteScore,
    bool HasVignetting,
    double[] HorizontalProfile,
    double[] VerticalProfile)
{
    /// <summary>How much darker the edge ring is than the centre ring, in percent of the centre (0 when unknown).</summary>
    public double FalloffPercent =>
        RingBgMedians.Length > 1 && RingBgMedians[0] > 0
            ? Math.Max(0, (RingBgMedians[0] - RingBgMedians[^1]) / RingBgMedians[0] * 100.0)
            : 0;
}

/// <summary>
/// Collimation: per-zone eccentricity, the largest opposing-zone asymmetry, and the offset of the
/// star-quality centroid (optical centre) from the frame centre (geometric centre).
/// </summary>
public sealed record CollimationResult(
    double[] ZoneEccentricity,
    int[] ZoneStarCount,
    double AsymmetryScore,
    string WorstZone,
    string[] ZoneNames,
    double OpticalCenterX,
    double OpticalCenterY,
    double GeometricCenterX,
    double GeometricCenterY,
    double ShiftPixels,
    double ShiftPercent,
    string ShiftDirection);

/// <summary>The kinds of artifact the dust detector reports.</summary>
public enum ArtifactType { DustMote, ReflectionRing }

/// <summary>One detected (or hand-marked) dust mote or reflection ring, in image pixels.</summary>
public struct ArtifactMeasurement
{
    public double CenterX { get; set; }
    public double CenterY { get; set; }
    public double DiameterPx { get; set; }
    public double Confidence { get; set; }
    public double ContrastDepth { get; set; }
    public double Circularity { get; set; }
    public double RingWidth { get; set; }
    public ArtifactType Type { get; set; }
}

/// <summary>The dust detector's findings: counts, the artifacts, and the background it measured against.</summary>
public sealed record ArtifactDetectionResult(
    int DustCount,
    int RingCount,
    List<ArtifactMeasurement> Artifacts,
    double BackgroundMedian,
    double BackgroundSigma);
