/*
 * Central record of an imaging project: the target and its sky position, the mosaic grid layout,
 * optional scheduling and moon constraints, the equipment and site it uses, stored images and
 * status. Panels and observation logs are child collections, and each child points back by
 * ProjectId.
 */
#nullable disable
using System;
using System.Collections.Generic;

namespace JALVOTRO.AstroPM.Models
{
    public class Project
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string TargetName { get; set; } = string.Empty;
        public string TargetType { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string CatalogNames { get; set; } = string.Empty;

        public double RaHours { get; set; }
        public double DecDegrees { get; set; }
        public double FieldOfViewArcmin { get; set; }
        public double RotationDeg { get; set; }

        /// <summary>
        /// The grid defaults to one row by one column, which is a single-panel project. A setting
        /// of 2 by 3 describes a six-panel grid whose neighbouring panels overlap by
        /// PanelOverlapPercent, 20 by default.
        /// </summary>
        public int PanelRows { get; set; } = 1;
        public int PanelColumns { get; set; } = 1;
        public double PanelOverlapPercent { get; set; } = 20;

        /// <summary>
        /// These constraints are nullable, so a value left unset stays distinguishable from an
        /// explicit zero or false.
        /// </summary>
        public double? MinTargetAltitude { get; set; }
        public double? MinTimeOnTargetHrs { get; set; }
        public bool? MoonAvoidanceEnabled { get; set; }
        public double? MoonSeparationDeg { get; set; }
        public double? MoonAvoidanceWidthDays { get; set; }
        public double? MoonRelaxScale { get; set; }
        public double? MoonMinAltitude { get; set; }
        public double? MoonMaxAltitude { get; set; }
        public bool? NightModeEnabled { get; set; }
        public int? TwilightTypeIndex { get; set; }

        /// <summary>
        /// Each equipment and site link is optional, and a null id means nothing of that kind is
        /// assigned.
        /// </summary>
        public int? TelescopeId { get; set; }
        public Telescope Telescope { get; set; }

        public int? CameraId { get; set; }
        public Camera Camera { get; set; }

        public int? ObservingSiteId { get; set; }
        public ObservingSite ObservingSite { get; set; }

        public int? ImagingSystemId { get; set; }
        public ImagingSystem ImagingSystem { get; set; }

        /// <summary>
        /// Images can be held both as PNG bytes and as file paths. The paths get no empty-string
        /// default, so they start as null.
        /// </summary>
        public byte[] ThumbnailPng { get; set; }
        public byte[] FinalImagePng { get; set; }
        public byte[] ReferenceImagePng { get; set; }
        public string FinalImagePath { get; set; }
        public string ReferenceImagePath { get; set; }

        public ProjectStatus Status { get; set; }
        public int Priority { get; set; }
        public bool IsFavorite { get; set; }
        public bool IsImported { get; set; }
        public DateTime? CompletedAt { get; set; }
        public CompletedImage CompletedImage { get; set; }

        public string Notes { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public ICollection<MosaicPanel> Panels { get; set; } = new List<MosaicPanel>();
        public ICollection<ObservationLog> ObservationLogs { get; set; } = new List<ObservationLog>();
    }
}
