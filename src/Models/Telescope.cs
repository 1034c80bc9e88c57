/*
 * Models telescope hardware and a reference library of telescopes. Telescope stores one
 * instrument's optics, mechanics and focuser data, and derives focal ratios and resolution limits
 * that are 0 whenever the value they depend on is not positive. TelescopeLibraryEntry mirrors
 * those fields for JSON entries held in TelescopeLibraryRoot, and adds sources and verification
 * data.
 */
#nullable disable
using System;
using System.Collections.Generic;

namespace JALVOTRO.AstroPM.Models
{
    public class Telescope
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Brand { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public double ApertureMm { get; set; }
        public double FocalLengthMm { get; set; }
        public double ObstructionPercent { get; set; }

        public string OpticalDesign { get; set; } = string.Empty;
        public double ReducerFactor { get; set; }
        public double WeightKg { get; set; }
        public double LengthMm { get; set; }
        public double ImageCircleMm { get; set; }

        public double BackfocusMm { get; set; }
        public double SpotSizeAxisUm { get; set; }
        public double SpotSizeEdgeUm { get; set; }
        public double FocuserTravelMm { get; set; }
        public double FocuserMmPerTurn { get; set; }

        public string Notes { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Example: an 800 mm focal length on a 200 mm aperture gives f/4. With ReducerFactor 0.8,
        /// the reduced focal length is 640 mm and the reduced ratio is 3.2.
        /// </summary>
        public double FocalRatio => ApertureMm > 0 ? FocalLengthMm / ApertureMm : 0;
        public double ReducedFocalLengthMm => ReducerFactor > 0 ? FocalLengthMm * ReducerFactor : 0;
        public double ReducedFocalRatio =>
            (ReducerFactor > 0 && ApertureMm > 0) ? ReducedFocalLengthMm / ApertureMm : 0;

        /// <summary>
        /// Both limits scale inversely with aperture. A 100 mm aperture gives 1.16 arcsec by Dawes
        /// and 1.384 by Rayleigh.
        /// </summary>
        public double DawesLimitArcsec => ApertureMm > 0 ? 116 / ApertureMm : 0;
        public double RayleighLimitArcsec => ApertureMm > 0 ? 138.4 / ApertureMm : 0;
        /// <summary>
        /// A 70 mm aperture gives (70 / 7) squared = 100.
        /// </summary>
        public double LightGatheringPower => ApertureMm > 0 ? Math.Pow(ApertureMm / 7, 2) : 0;

        public ICollection<Project> Projects { get; set; } = new List<Project>();

        public override string ToString() => Name;
    }

    public class TelescopeLibraryEntry
    {
        public string Brand { get; set; } = "";
        public string Model { get; set; } = "";
        public string OpticalDesign { get; set; } = "";
        public double ApertureMm { get; set; }
        public double FocalLengthMm { get; set; }

        // Optional values; absent entries stay null.
        public double? ObstructionPercent { get; set; }
        /// <summary>
        /// Unlike the other optional values, ReducerFactor starts at 1.0, so an entry that omits it
        /// keeps 1.0 after deserialization.
        /// </summary>
        public double? ReducerFactor { get; set; } = 1.0;
        public double? WeightKg { get; set; }
        public double? LengthMm { get; set; }
        public double? ImageCircleMm { get; set; }
        public double? BackfocusMm { get; set; }
        public double? SpotSizeAxisUm { get; set; }
        public double? SpotSizeEdgeUm { get; set; }
        public double? FocuserTravelMm { get; set; }
        public double? FocuserMmPerTurn { get; set; }
        public string Notes { get; set; }
        public List<string> Sources { get; set; }

        /// <summary>
        /// These two properties map to the JSON keys _verified and _verifyNotes, with a leading
        /// underscore, rather than to their C# names.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("_verified")]
        public bool? Verified { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("_verifyNotes")]
        public string VerifyNotes { get; set; }

        // Brand+Model, marked when explicitly flagged as not verified.
        public string DisplayName
        {
            get
            {
                // A blank Brand yields Model alone. Only Verified equal to false adds the suffix,
                // so null and true both give the plain name.
                var baseName = string.IsNullOrWhiteSpace(Brand) ? Model : Brand + " " + Model;
                return Verified == false ? baseName + "  (unverified)" : baseName;
            }
        }

        public override string ToString() => DisplayName;
    }

    public class TelescopeLibraryRoot
    {
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<TelescopeLibraryEntry> Telescopes { get; set; } = new();
    }
}
