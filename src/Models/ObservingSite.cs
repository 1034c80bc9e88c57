/*
 * Holds an observing location: its position, elevation, time zone, sky brightness class and an
 * optional custom horizon, together with the projects planned there and the remote connections
 * that reach it. ToString returns Name for display.
 */
#nullable disable
using System;
using System.Collections.Generic;

namespace JALVOTRO.AstroPM.Models
{
    public class ObservingSite
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;

        public double LatitudeDeg { get; set; }
        public double LongitudeDeg { get; set; }
        public double ElevationM { get; set; }

        public string PierName { get; set; } = string.Empty;
        public string TimeZoneId { get; set; } = string.Empty;

        public double BortleClass { get; set; }

        public string ObservatoryType { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        /// <summary>
        /// CustomHorizonHrz keeps the horizon content itself as text, while CustomHorizonFileName
        /// keeps only the file's name.
        /// </summary>
        public string CustomHorizonHrz { get; set; } = string.Empty;
        public string CustomHorizonFileName { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public ICollection<Project> Projects { get; set; } = new List<Project>();
        public ICollection<RemoteConnection> RemoteConnections { get; set; } = new List<RemoteConnection>();

        public override string ToString() => Name;
    }
}
