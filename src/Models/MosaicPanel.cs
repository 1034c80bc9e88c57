/*
 * Describes one panel of a multi-panel mosaic. It belongs to a Project through ProjectId, has its
 * own center coordinates and rotation, and owns the exposure sets shot for it.
 */
#nullable disable
using System.Collections.Generic;

namespace JALVOTRO.AstroPM.Models
{
    public class MosaicPanel
    {
        public int Id { get; set; }

        public int ProjectId { get; set; }
        public Project Project { get; set; }

        public int PanelIndex { get; set; }
        public string Label { get; set; } = string.Empty;

        // Sky coordinates of this panel's FOV center.
        public double RaHours { get; set; }
        public double DecDegrees { get; set; }
        public double RotationDeg { get; set; }

        public string Notes { get; set; } = string.Empty;

        public ICollection<ExposureSet> ExposureSets { get; set; } = new List<ExposureSet>();
    }
}
