#nullable disable
using System;

namespace JALVOTRO.AstroPM.Models
{
    /// <summary>
    /// Marks one sub-frame file as inspected, linked to its exposure set by id alone.
    /// </summary>
    public class SubFrameInspection
    {
        public int Id { get; set; }

        // The exposure set this sub-frame belongs to.
        public int ExposureSetId { get; set; }

        // Bare file name of the inspected sub-frame.
        public string FileName { get; set; } = string.Empty;

        public DateTime InspectedAt { get; set; } = DateTime.UtcNow;
    }
}
