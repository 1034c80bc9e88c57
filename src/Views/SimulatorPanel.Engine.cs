using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace JALVOTRO.AstroPM.Views
{
    /// <summary>
    /// Diagnostic trace logger for the simulator engine.
    /// Writes a plain-text file to %TEMP%/astropm_engine_trace.log
    /// when Enabled is true. Zero cost when false.
    /// </summary>
    internal static class EngineTrace
    {
        private static readonly object _lock = new();
        private static StringBuilder? _buf;

        /// <summary>Set to false to disable all trace output.</summary>
        public static bool Enabled { get; set; } = false;

        /// <summary>Path to the trace log file.</summary>
        public static string LogPath => Path.Combine(Path.GetTempPath(), "astropm_engine_trace.log");

        /// <summary>Starts a new trace session. Clears the buffer.</summary>
        public static void Begin(string header)
        {
            if (!Enabled) return;
            lock (_lock)
            {
                // Removing the previous file first means a session whose End write fails leaves no
                // log instead of a stale one; errors are swallowed so tracing never breaks a run.
                try { File.Delete(LogPath); } catch { }
                // Each Begin discards any unfinished buffer, so only the latest session reaches
                // disk.
                _buf = new StringBuilder(64 * 1024);
                _buf.AppendLine("═══════════════════════════════════════════════════════════════════");
                _buf.AppendLine($"ENGINE TRACE — {header}");
                _buf.AppendLine($"Generated {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                _buf.AppendLine("═══════════════════════════════════════════════════════════════════");
            }
        }

        /// <summary>Adds a section header.</summary>
        public static void Section(string title)
        {
            if (!Enabled) return;
            lock (_lock)
            {
                // Calls outside a Begin/End pair are silently dropped, and so are calls made after
                // Enabled was switched on mid-session.
                if (_buf == null) return;
                _buf.AppendLine();
                _buf.AppendLine($"─── {title} ───");
            }
        }

        /// <summary>Adds a log line.</summary>
        public static void Log(string category, string message)
        {
            if (!Enabled) return;
            lock (_lock)
            {
                if (_buf == null) return;
                _buf.AppendLine($"[{category}] {message}");
            }
        }

        /// <summary>Writes the buffered trace to disk and closes the session.</summary>
        public static void End()
        {
            if (!Enabled) return;
            lock (_lock)
            {
                if (_buf == null) return;
                // Nothing touches the disk until End, so a run that never reaches End produces no
                // file.
                try { File.WriteAllText(LogPath, _buf.ToString()); } catch { }
                _buf = null;
            }
        }
    }

    /// <summary>
    /// Tier metadata: restrictiveness score, lunar flag, and human-readable label.
    /// </summary>
    internal class TierInfo
    {
        /// <summary>Position in the tier array (0 = No LA, 1..N = LA tiers).</summary>
        public int TierIndex { get; set; }

        /// <summary>
        /// Restrictiveness score. Higher = more restrictive.
        /// No LA = 0, uses Moonless profile = double.MaxValue,
        /// otherwise: MoonSepDeg * (1 + 100/(MaxMoonIllum+1)).
        /// </summary>
        public double Restrictiveness { get; set; }

        /// <summary>True if this tier uses the "No Moon" profile (moon must be down).</summary>
        public bool RequiresMoonDown { get; set; }

        /// <summary>Profile ID for named profiles. Null for project-default or No LA.</summary>
        public int? ProfileId { get; set; }

        /// <summary>Display label: profile name, "Project Default", or "No LA".</summary>
        public string Label { get; set; } = "";
    }

    /// <summary>
    /// Per-slot overlap state: how many candidate rows can image the slot.
    /// </summary>
    internal class OverlapInfo
    {
        /// <summary>
        /// Number of candidate rows (not prefiltered, with work left) that can image the slot.
        /// 1 = exclusive (only one candidate), 2+ = contended.
        /// </summary>
        public int Contention { get; set; }

        /// <summary>
        /// Row indices of those candidates.
        /// </summary>
        public int[] CandidateRows { get; set; } = Array.Empty<int>();

        /// <summary>
        /// A Contention of 0 means no candidate and is not exclusive.
        /// </summary>
        public bool IsExclusive => Contention == 1;
    }

    /// <summary>
    /// Classifies ObservingConstraints + ExposureSets into tiers.
    /// Pure logic, no state, fully testable.
    /// </summary>
    internal static class TierClassifier
    {
        /// <summary>
        /// Computes restrictiveness for a profile-based constraint.
        /// </summary>
        public static double ComputeRestrictiveness(JALVOTRO.AstroPM.Models.MoonAvoidanceProfile profile)
        {
            // Same formula as the flat overload, e.g. 30° separation with 50% max illumination
            // gives 30 * (1 + 100/51) ≈ 88.8; the +1 keeps 0% illumination finite (30 * 101 =
            // 3030).
            return profile.MoonSeparationDeg
                 * (1.0 + 100.0 / (profile.MaxMoonIlluminationPct + 1.0));
        }

        /// <summary>
        /// Computes restrictiveness for flat MoonConstraints (engine format).
        /// </summary>
        public static double ComputeRestrictiveness(double moonSepDeg, double maxMoonIllumPct)
        {
            return moonSepDeg * (1.0 + 100.0 / (maxMoonIllumPct + 1.0));
        }

        /// <summary>
        /// Detects the "No Moon" sentinel profile.
        /// Checks both name and zero-valued constraints.
        /// </summary>
        public static bool IsNoMoonProfile(JALVOTRO.AstroPM.Models.MoonAvoidanceProfile profile)
        {
            // A profile counts as No Moon by name or by having both altitude and illumination
            // limits at or below zero, so a renamed zero-limit profile still sorts as most
            // restrictive.
            return profile.Name.Equals("No Moon", StringComparison.OrdinalIgnoreCase)
                || (profile.MoonMaxAltitude <= 0
                    && profile.MaxMoonIlluminationPct <= 0);
        }

        /// <summary>
        /// Derives tier array and per-ES tier assignments from exposure sets + project constraints.
        /// </summary>
        /// <param name="exposureSets">Exposure sets to classify.</param>
        /// <param name="projectConstraints">Project-level observing constraints.</param>
        /// <returns>
        /// - tiers: array of TierInfo with tier[0] = No LA always present.
        /// - esTierMap: Dictionary from ES.Id to tier index.
        ///   LA-disabled ES get tier 0 (No LA).
        /// </returns>
        public static (TierInfo[] tiers, Dictionary<int, int> esTierMap) ClassifyExposureSets(
            IEnumerable<JALVOTRO.AstroPM.Models.ExposureSet> exposureSets,
            JALVOTRO.AstroPM.Models.ObservingConstraints projectConstraints)
        {
            var tierList = new List<TierInfo>();
            var esTierMap = new Dictionary<int, int>();

            // Always create tier 0 = No LA
            tierList.Add(new TierInfo
            {
                TierIndex = 0,
                Restrictiveness = 0,
                RequiresMoonDown = false,
                Label = "No LA",
                ProfileId = null,
            });

            // Group ES by distinct profile identity
            // Key: "profile:{id}" or "project-default"
            var profileGroups = new Dictionary<string, (TierInfo tier, List<JALVOTRO.AstroPM.Models.ExposureSet> sets)>();

            foreach (var es in exposureSets)
            {
                // Only sets with lunar avoidance off and no profile id fall to tier 0; a profile
                // id alone puts the set in an LA tier even with AvoidLunar false.
                if (!es.AvoidLunar && !es.MoonAvoidanceProfileId.HasValue)
                {
                    // LA disabled → tier 0
                    esTierMap[es.Id] = 0;
                    continue;
                }

                // Determine the effective profile
                string key;
                double restrictiveness;
                bool requiresMoonDown;
                string label;
                int? profileId;

                // When a profile id is set but its navigation property is not loaded, the set
                // falls through to the project-default group.
                if (es.MoonAvoidanceProfile != null)
                {
                    // Named profile assigned to this ES
                    profileId = es.MoonAvoidanceProfileId;
                    // Grouping is by profile id, so two sets sharing a profile land in one tier
                    // and the first set seen supplies its score and label.
                    key = $"profile:{profileId}";
                    bool isNoMoon = IsNoMoonProfile(es.MoonAvoidanceProfile);
                    // double.MaxValue places moon-down tiers after every finite score when sorted.
                    restrictiveness = isNoMoon ? double.MaxValue : ComputeRestrictiveness(es.MoonAvoidanceProfile);
                    requiresMoonDown = isNoMoon;
                    label = es.MoonAvoidanceProfile.Name;
                }
                else
                {
                    // AvoidLunar = true but no profile assigned
                    profileId = null;
                    key = "project-default";
                    requiresMoonDown = false;
                    restrictiveness = ComputeRestrictiveness(
                        projectConstraints.MinMoonSeparationDeg,
                        projectConstraints.MaxMoonIlluminationPct);
                    label = "Project Default";
                }

                // Project-default restrictiveness is computed from the same constraints for every
                // set, so the first one seen stands for the group.
                if (!profileGroups.ContainsKey(key))
                {
                    var tier = new TierInfo
                    {
                        TierIndex = -1, // assigned after sorting
                        Restrictiveness = restrictiveness,
                        RequiresMoonDown = requiresMoonDown,
                        Label = label,
                        ProfileId = profileId,
                    };
                    profileGroups[key] = (tier, new List<JALVOTRO.AstroPM.Models.ExposureSet> { es });
                }
                else
                {
                    profileGroups[key].sets.Add(es);
                }
            }

            // Sort LA tiers ascending by restrictiveness, assign shifted indices (1..N)
            var sortedGroups = profileGroups.Values
                .OrderBy(g => g.tier.Restrictiveness)
                .ToList();

            int nextIndex = 1;
            foreach (var (tier, sets) in sortedGroups)
            {
                tier.TierIndex = nextIndex;
                tierList.Add(tier);
                foreach (var es in sets)
                {
                    // A set id seen twice keeps the assignment written last.
                    esTierMap[es.Id] = nextIndex;
                }
                nextIndex++;
            }

            // With no lunar-avoiding sets the result is the single No LA tier.
            return (tierList.ToArray(), esTierMap);
        }
    }
}
