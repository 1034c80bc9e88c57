/*
 * Stores the settings and login details for reaching an observing site remotely, tied to one
 * ObservingSite by ObservingSiteId.
 */
#nullable disable
using System;

namespace JALVOTRO.AstroPM.Models
{
    public class RemoteConnection
    {
        public int Id { get; set; }
        public int ObservingSiteId { get; set; }
        public string ServiceType { get; set; } = string.Empty;
        public string ConnectionName { get; set; } = string.Empty;
        public string RemoteId { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public bool IsDefault { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public ObservingSite ObservingSite { get; set; }

        /// <summary>
        /// Shows ConnectionName when it is set, and otherwise falls back to ServiceType, or to an
        /// empty string if that is null. A connection with an empty name and type "X" displays as
        /// X.
        /// </summary>
        public override string ToString() =>
            string.IsNullOrEmpty(ConnectionName) ? (ServiceType ?? "") : ConnectionName;
    }
}
