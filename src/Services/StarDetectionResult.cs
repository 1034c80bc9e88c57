/*
 * Holds each detected star's measurements plus per-image medians; positions, HFR and FWHM are
 * multiplied by the subsample step, while eccentricity, angle and peak are not, and an empty
 * detection leaves counts and medians at zero.
 */
using System;
using System.Collections.Generic;

namespace JALVOTRO.AstroPM.Services
{
    /// <summary>
    /// Measurement of a single detected star.
    /// </summary>
    public readonly struct StarMeasurement
    {
        public double CentroidX { get; init; }
        public double CentroidY { get; init; }
        public double HFR { get; init; }
        public double FWHM { get; init; }
        public double Eccentricity { get; init; }
        /// <summary>
        /// Radians, half the atan2 of the second moments, so within (-π/2, π/2].
        /// </summary>
        public double ElongationAngle { get; init; }
        /// <summary>
        /// Background-subtracted peak on the 0–1 normalized scale.
        /// </summary>
        public double Peak { get; init; }
        public int PixelCount { get; init; }
        public double FitQuality { get; init; }
    }

    public partial class StarDetectionResult
    {
        public IReadOnlyList<StarMeasurement> Stars { get; init; } = Array.Empty<StarMeasurement>();
        public int StarCount { get; init; }
        public double MedianHFR { get; init; }
        public double MedianFWHM { get; init; }
        public double MedianEccentricity { get; init; }
        public double MedianFitQuality { get; init; }
    }
}
