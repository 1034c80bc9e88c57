/*
 * Holds one scheduler warning as plain data: an optional UTC time, a severity defaulting to
 * "warn", and a message text.
 */
using System;
using JALVOTRO.AstroPM.Models;

namespace JALVOTRO.AstroPM.Views
{
    /// <summary>
    /// A scheduler warning.
    /// </summary>
    internal class ScheduleWarning
    {
        public DateTime? UtcTime { get; set; }
        public string Severity { get; set; } = "warn";
        public string Message { get; set; } = "";
    }
}
