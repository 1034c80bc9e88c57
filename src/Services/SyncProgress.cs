/*
 * Holds one project's sync counters; Status and Percent derive display values from them on each
 * read.
 */
namespace JALVOTRO.AstroPM.Services
{
    /// <summary>Per-project sync state exposed to the grid so it can show "Scanning..." etc.</summary>
    public class SyncProgress
    {
        public int ProjectId { get; set; }
        public int Total { get; set; }
        public int Done { get; set; }
        public int Copied { get; set; }
        public int Errors { get; set; }
        public int CloudOnlyErrors { get; set; }
        public bool IsComplete { get; set; }
        public bool IsUpToDate { get; set; }

        /// <summary>
        /// IsComplete is checked first; once complete, online-only errors take precedence over
        /// other failures, e.g. Copied 5 with CloudOnlyErrors 2 shows the online-only message.
        /// </summary>
        public string Status =>
            !IsComplete ? (Total > 0 ? $"Syncing {Done}/{Total}..." : "Scanning...") :
            !IsUpToDate ? (CloudOnlyErrors > 0 ? $"Synced {Copied} — {CloudOnlyErrors} online-only (not downloaded)" :
                          Errors > 0 ? $"Synced {Copied} ({Errors} failed)" : $"✔ Synced {Copied} files") :
            "✔ Up to date";

        /// <summary>
        /// Up to date always reads 100; otherwise Done 3 of Total 12 gives 25, and Total 0 gives 0
        /// rather than dividing by zero.
        /// </summary>
        public double Percent => !IsUpToDate && Total > 0 ? (double)Done / Total * 100.0 : IsUpToDate ? 100.0 : 0.0;
    }
}
