/*
 * Records one observing session for a project: the date, optional start and end times, measured
 * sky and weather conditions, and free notes.
 */
#nullable disable
using System;

namespace JALVOTRO.AstroPM.Models
{
    public class ObservationLog
    {
        public int Id { get; set; }

        public int ProjectId { get; set; }
        public Project Project { get; set; }

        public DateTime SessionDate { get; set; }
        public TimeSpan? StartTime { get; set; }
        public TimeSpan? EndTime { get; set; }

        /// <summary>
        /// Each reading is nullable, so a condition that was not recorded stays distinct from a
        /// measured zero.
        /// </summary>
        public double? SeeingArcSec { get; set; }
        public double? TransparencyPercent { get; set; }
        public double? SqmReading { get; set; }
        public double? TemperatureC { get; set; }
        public double? HumidityPercent { get; set; }

        public string WeatherNotes { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
