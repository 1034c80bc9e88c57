using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;

namespace JALVOTRO.AstroPM.Views
{
    /// <summary>What kind of work a slot was painted for.</summary>
    internal enum SlotWorkType { Any, LaPreferred, NonLaPreferred }

    /// <summary>
    /// The night model the scheduler (<see cref="ScheduleEngine"/>) and the completion forecast
    /// (<see cref="ChartScheduler"/>) plan on: five-minute time slots from dusk to dawn, one
    /// profile per target with its altitude, moon separation and remaining work per slot, the
    /// session state of a walk, and the moon-avoidance rule per exposure set. This piece uses no
    /// WPF type; the log entry, which carries a brush, is in SimulatorPanel.LogEntry.cs.
    /// </summary>
    internal static partial class SimulatorPanel
    {
        /// <summary>Length of one slot in minutes.</summary>
        public const int SlotMinutes = 5;

        /// <summary>Slots are kept while the Sun is below this altitude (civil twilight), so every twilight choice of a project fits in them.</summary>
        public const double SlotSunLimitDeg = -6.0;

        // ── Types ──

        /// <summary>One five-minute slot of the night.</summary>
        internal class TimeSlot
        {
            public DateTime UtcStart { get; set; }
            public double SunAltDeg { get; set; }
            public double MoonAltDeg { get; set; }
            public double MoonIllumPct { get; set; }
        }

        /// <summary>One target (a project, or one panel of a mosaic) over the night's slots.</summary>
        internal class TargetProfile
        {
            public Project Project { get; set; } = null!;
            public string DisplayName { get; set; } = "";
            /// <summary>The mosaic panel this profile images, or null for the whole project.</summary>
            public int? PanelIndex { get; set; }
            /// <summary>Seconds of exposure given to this target so far in the walk.</summary>
            public double AllocatedSec { get; set; }
            public double[] AltitudePerSlot { get; set; } = Array.Empty<double>();
            public double[] MoonSepPerSlot { get; set; } = Array.Empty<double>();
            public ObservingConstraints Constraints { get; set; } = new();
            public double MaxAltInWindow { get; set; }
            /// <summary>Remaining seconds of the sets that avoid the Moon (tiers 1..N).</summary>
            public double RemainingLunarFreeSec { get; set; }
            /// <summary>Remaining seconds of the sets without moon avoidance (tier 0).</summary>
            public double RemainingNonLunarSec { get; set; }
            public double RemainingTotalSec => RemainingLunarFreeSec + RemainingNonLunarSec;
            /// <summary>[slot]: dark enough and the target above its minimum altitude.</summary>
            public bool[] SlotUsable { get; set; } = Array.Empty<bool>();
            /// <summary>[slot]: the project's own moon constraints allow imaging.</summary>
            public bool[] SlotMoonOk { get; set; } = Array.Empty<bool>();
            /// <summary>[tier]: remaining seconds of the tier's sets.</summary>
            public double[] TierRemainingSec { get; set; } = Array.Empty<double>();
            /// <summary>[tier][slot]: the slot is usable and the tier's moon rule allows it.</summary>
            public bool[][] TierSlotSafe { get; set; } = Array.Empty<bool[]>();
            public TierInfo[] Tiers { get; set; } = Array.Empty<TierInfo>();
        }

        /// <summary>What a walk has emitted so far: subs per set, time per target and panel, and the filter cycle.</summary>
        internal class ScheduleSessionState
        {
            public Dictionary<TargetProfile, double> AllocatedSec { get; } = new();
            public Dictionary<int, int> EmittedSubsByEsId { get; } = new();
            /// <summary>Per target: the filter being cycled, its set id and the subs left in its block.</summary>
            public Dictionary<TargetProfile, (string Filter, int EsId, int SubsLeft)> FilterCycle { get; } = new();
            public Dictionary<(TargetProfile, string), double> PanelTimeOnTarget { get; } = new();
            private readonly Dictionary<TargetProfile, int> _subCounter = new();

            /// <summary>The next sub number (from 1) of a target.</summary>
            public int NextSub(TargetProfile prof)
            {
                int n = _subCounter.GetValueOrDefault(prof) + 1;
                _subCounter[prof] = n;
                return n;
            }

            /// <summary>Counts one exposure of a set for a target.</summary>
            public void RecordExposure(TargetProfile prof, ExposureSet es)
            {
                AllocatedSec[prof] = AllocatedSec.GetValueOrDefault(prof) + es.ExposureLengthSec;
                EmittedSubsByEsId[es.Id] = EmittedSubsByEsId.GetValueOrDefault(es.Id) + 1;
                if (FilterCycle.TryGetValue(prof, out var cycle) && cycle.EsId == es.Id)
                    FilterCycle[prof] = (cycle.Filter, cycle.EsId, cycle.SubsLeft - 1);
            }

            /// <summary>Seconds of a set still to take: planned less accepted less emitted in this walk, never below 0.</summary>
            public double RemainingForEs(ExposureSet es) =>
                Math.Max(0, es.PlannedCount - es.AcceptedCount - EmittedSubsByEsId.GetValueOrDefault(es.Id)) * es.ExposureLengthSec;
        }

        /// <summary>Keys the scheduler ranks competing targets by.</summary>
        internal enum SortCriteria
        {
            SettingSoonest,
            Constrained,
            MostRemainingWork,
            MostLaWork,
            LowestPeakAltitude,
            MosaicGroup,
            UserPriority,
        }

        // ── Slots ──

        /// <summary>
        /// The slots of the night that starts at local noon of <paramref name="nightDate"/> at the
        /// site: every five minutes while the Sun is below <see cref="SlotSunLimitDeg"/>.
        /// </summary>
        public static List<TimeSlot> BuildTimeSlotsStatic(DateTime nightDate, ObservingSite site, TimeZoneInfo tz)
        {
            var noon = DateTime.SpecifyKind(nightDate.Date.AddHours(12), DateTimeKind.Unspecified);
            var startUtc = TimeZoneInfo.ConvertTimeToUtc(noon, tz);
            var slots = new List<TimeSlot>();
            for (int i = 0; i < 24 * 60 / SlotMinutes; i++)
            {
                var t = startUtc.AddMinutes(i * SlotMinutes);
                double sun = AstroCalculator.SunAltitudeAtTime(t, site.LatitudeDeg, site.LongitudeDeg);
                if (sun >= SlotSunLimitDeg)
                {
                    if (slots.Count > 0) break;
                    continue;
                }
                slots.Add(new TimeSlot
                {
                    UtcStart = t,
                    SunAltDeg = sun,
                    MoonAltDeg = AstroCalculator.MoonAltitudeAtMidnight(t, site.LatitudeDeg, site.LongitudeDeg),
                    MoonIllumPct = AstroCalculator.MoonIllumination(t),
                });
            }
            return slots;
        }

        /// <summary>The slot that holds <paramref name="utc"/>: -1 before the first, Count or more after the last.</summary>
        public static int GetSlotIndexStatic(DateTime utc, List<TimeSlot> slots)
        {
            if (slots.Count == 0 || utc < slots[0].UtcStart) return -1;
            return (int)Math.Floor((utc - slots[0].UtcStart).TotalMinutes / SlotMinutes);
        }

        // ── Target profiles ──

        /// <summary>The observing constraints a project sets, with the defaults where it sets none.</summary>
        public static ObservingConstraints GetProjectConstraints(Project p)
        {
            var c = new ObservingConstraints
            {
                SunAltitudeThreshold = p.TwilightTypeIndex switch { 1 => -12.0, 2 => -6.0, _ => -18.0 },
                MoonAvoidanceEnabled = p.MoonAvoidanceEnabled ?? false,
            };
            if (p.MinTargetAltitude is > 0) c.MinTargetAltitude = p.MinTargetAltitude.Value;
            if (p.MinTimeOnTargetHrs is > 0) c.MinTimeOnTargetHrs = p.MinTimeOnTargetHrs.Value;
            if (p.MoonSeparationDeg.HasValue) c.MinMoonSeparationDeg = p.MoonSeparationDeg.Value;
            if (p.MoonAvoidanceWidthDays is > 0) c.MoonAvoidanceWidthDays = p.MoonAvoidanceWidthDays.Value;
            if (p.MoonRelaxScale.HasValue) c.MoonRelaxScale = p.MoonRelaxScale.Value;
            if (p.MoonMinAltitude.HasValue) c.MinMoonAltitude = p.MoonMinAltitude.Value;
            if (p.MoonMaxAltitude.HasValue) c.MaxMoonAltitude = p.MoonMaxAltitude.Value;
            return c;
        }

        /// <summary>
        /// One profile per project, or per mosaic panel when <paramref name="splitPanels"/> is set:
        /// altitude and moon separation per slot, usable and moon-safe slots, and the remaining
        /// work of its enabled exposure sets by moon-avoidance tier.
        /// </summary>
        public static List<TargetProfile> BuildTargetProfilesStatic(List<Project> projects, List<TimeSlot> slots, ObservingSite site, bool splitPanels)
        {
            var result = new List<TargetProfile>();
            foreach (var project in projects)
            {
                var panels = project.Panels.OrderBy(p => p.PanelIndex).ToList();
                if (splitPanels && panels.Count > 1)
                    foreach (var panel in panels)
                        result.Add(BuildProfile(project, panel, panel.ExposureSets, slots, site));
                else
                    result.Add(BuildProfile(project, null, panels.SelectMany(p => p.ExposureSets), slots, site));
            }
            return result;
        }

        private static TargetProfile BuildProfile(Project project, MosaicPanel? panel, IEnumerable<ExposureSet> allSets,
                                                  List<TimeSlot> slots, ObservingSite site)
        {
            int n = slots.Count;
            var c = GetProjectConstraints(project);
            double ra = panel?.RaHours ?? project.RaHours, dec = panel?.DecDegrees ?? project.DecDegrees;
            string name = string.IsNullOrWhiteSpace(project.Name) ? project.TargetName : project.Name;
            var prof = new TargetProfile
            {
                Project = project,
                PanelIndex = panel?.PanelIndex,
                DisplayName = panel != null ? $"{name} P{panel.PanelIndex + 1}" : name,
                Constraints = c,
                AltitudePerSlot = new double[n],
                MoonSepPerSlot = new double[n],
                SlotUsable = new bool[n],
                SlotMoonOk = new bool[n],
                MaxAltInWindow = n > 0 ? double.MinValue : 0,
            };
            for (int s = 0; s < n; s++)
            {
                var slot = slots[s];
                double alt = AstroCalculator.TargetAltitudeAtTime(slot.UtcStart, ra, dec, site.LatitudeDeg, site.LongitudeDeg);
                double sep = AstroCalculator.MoonTargetSeparation(slot.UtcStart, ra, dec, site.LongitudeDeg);
                prof.AltitudePerSlot[s] = alt;
                prof.MoonSepPerSlot[s] = sep;
                prof.MaxAltInWindow = Math.Max(prof.MaxAltInWindow, alt);
                prof.SlotUsable[s] = slot.SunAltDeg < c.SunAltitudeThreshold && alt >= c.MinTargetAltitude;
                prof.SlotMoonOk[s] = !c.MoonAvoidanceEnabled || MoonAllows(slot, sep, c);
            }

            var sets = allSets.Where(es => es.Enabled).ToList();
            var (tiers, tierOf) = TierClassifier.ClassifyExposureSets(sets, c);
            prof.Tiers = tiers;
            prof.TierRemainingSec = new double[tiers.Length];
            foreach (var es in sets)
                prof.TierRemainingSec[tierOf[es.Id]] += Math.Max(0, es.PlannedCount - es.AcceptedCount) * es.ExposureLengthSec;
            prof.RemainingNonLunarSec = prof.TierRemainingSec[0];
            prof.RemainingLunarFreeSec = prof.TierRemainingSec.Skip(1).Sum();

            prof.TierSlotSafe = new bool[tiers.Length][];
            for (int ti = 0; ti < tiers.Length; ti++)
            {
                var sample = sets.FirstOrDefault(es => tierOf[es.Id] == ti);
                var safe = new bool[n];
                for (int s = 0; s < n; s++)
                    safe[s] = prof.SlotUsable[s] && (ti == 0 || sample == null || IsExposureSetMoonSafe(sample, slots[s], prof.MoonSepPerSlot[s], c));
                prof.TierSlotSafe[ti] = safe;
            }
            return prof;
        }

        // ── Moon avoidance per exposure set ──

        /// <summary>Whether a set avoids the Moon: lunar avoidance on, or a moon profile of its own.</summary>
        public static bool HasMoonAvoidance(ExposureSet es) => es.AvoidLunar || es.MoonAvoidanceProfileId.HasValue;

        /// <summary>The moon rule of a set: its own profile's, else the project's constraints.</summary>
        private static ObservingConstraints GetMoonConstraints(ExposureSet es, ObservingConstraints project) =>
            es.MoonAvoidanceProfile is { } p ? ConstraintsOf(p) : project;

        /// <summary>The moon rule a stored profile describes.</summary>
        internal static ObservingConstraints ConstraintsOf(MoonAvoidanceProfile p) =>
            new ObservingConstraints
            {
                MoonAvoidanceEnabled = true,
                MinMoonSeparationDeg = p.MoonSeparationDeg,
                MoonAvoidanceWidthDays = p.MoonAvoidanceWidthDays,
                MoonRelaxScale = p.MoonRelaxScale,
                MinMoonAltitude = p.MoonMinAltitude,
                MaxMoonAltitude = p.MoonMaxAltitude,
                MaxMoonIlluminationPct = p.MaxMoonIlluminationPct,
            };

        /// <summary>The moon-avoidance rule: the Moon at or below its altitude limit, or far enough from the target.</summary>
        private static bool MoonAllows(TimeSlot slot, double moonSep, ObservingConstraints c) =>
            slot.MoonAltDeg <= 0 || slot.MoonAltDeg <= c.MaxMoonAltitude
            || moonSep >= AstroCalculator.RequiredMoonSeparation(slot.UtcStart, slot.MoonAltDeg, c);

        /// <summary>
        /// Whether a set may be imaged in a slot: always without moon avoidance; with the "No
        /// Moon" profile only while the Moon is down; else by the moon-avoidance rule of its profile
        /// (or of the project).
        /// </summary>
        public static bool IsExposureSetMoonSafe(ExposureSet es, TimeSlot slot, double moonSep, ObservingConstraints constraints)
        {
            if (!HasMoonAvoidance(es)) return true;
            if (es.MoonAvoidanceProfile != null && TierClassifier.IsNoMoonProfile(es.MoonAvoidanceProfile))
                return slot.MoonAltDeg <= 0;
            return MoonAllows(slot, moonSep, GetMoonConstraints(es, constraints));
        }

        /// <summary>The name of a set's moon rule: its profile, "Project Default" or "No LA".</summary>
        public static string GetFilterProfileName(ExposureSet es) =>
            es.MoonAvoidanceProfile?.Name ?? (HasMoonAvoidance(es) ? "Project Default" : "No LA");

        /// <summary>The moon rules of the project's sets that allow imaging in this slot, comma-separated.</summary>
        public static string GetAcceptedProfiles(ExposureSet es, TimeSlot slot, double moonSep, Project project)
        {
            var c = GetProjectConstraints(project);
            return string.Join(", ", project.Panels.SelectMany(p => p.ExposureSets).Append(es)
                .GroupBy(GetFilterProfileName)
                .Where(g => IsExposureSetMoonSafe(g.First(), slot, moonSep, c))
                .Select(g => g.Key)
                .OrderBy(n => n));
        }

        // ── Picking the next exposure ──

        /// <summary>
        /// The exposure set a target takes next in a slot, with its panel label ("P1"…) and
        /// PanelIndex. Candidates are the enabled sets of the allowed panels that are moon-safe in
        /// the slot, have time left (any, in bonus mode) and fit the time budget. The set of the
        /// running filter block is kept until its block of subs is used up; otherwise the panel
        /// with the least time so far and, in it, the set with the most time left are chosen.
        /// </summary>
        public static (ExposureSet? es, string? panelLabel, int cyclePanel) PickExposureSetShared(
            TargetProfile prof, int slot, List<TimeSlot> slots, ScheduleSessionState state,
            (bool dither, int interval, bool moonAvoidOn, int moonAvoidSep, double ditherPx) settings,
            HashSet<int>? panels, bool bonus, double? budgetSec)
        {
            if (slot < 0 || slot >= slots.Count) return (null, null, -1);
            var slotInfo = slots[slot];
            double sep = slot < prof.MoonSepPerSlot.Length ? prof.MoonSepPerSlot[slot] : 180;

            bool Eligible(ExposureSet es) =>
                es.Enabled && es.ExposureLengthSec > 0
                && (bonus || state.RemainingForEs(es) > 0)
                && (budgetSec == null || es.ExposureLengthSec <= budgetSec.Value)
                && IsExposureSetMoonSafe(es, slotInfo, sep, prof.Constraints);

            var candidates = prof.Project.Panels
                .Where(p => panels == null ? (prof.PanelIndex == null || p.PanelIndex == prof.PanelIndex) : panels.Contains(p.PanelIndex))
                .OrderBy(p => p.PanelIndex)
                .Select(p => (Panel: p, Sets: p.ExposureSets.Where(Eligible).ToList()))
                .Where(x => x.Sets.Count > 0)
                .ToList();
            if (candidates.Count == 0) return (null, null, -1);

            if (state.FilterCycle.TryGetValue(prof, out var cycle) && cycle.SubsLeft > 0)
            {
                foreach (var (panel, sets) in candidates)
                {
                    var running = sets.FirstOrDefault(es => es.Id == cycle.EsId);
                    if (running != null) return (running, $"P{panel.PanelIndex + 1}", panel.PanelIndex);
                }
            }

            var chosenPanel = candidates
                .OrderBy(x => state.PanelTimeOnTarget.GetValueOrDefault((prof, $"P{x.Panel.PanelIndex + 1}")))
                .First();
            var next = chosenPanel.Sets
                .Where(es => es.Id != cycle.EsId || chosenPanel.Sets.Count == 1)
                .OrderByDescending(state.RemainingForEs)
                .ThenBy(es => es.Id)
                .First();
            state.FilterCycle[prof] = (next.Filter?.Name ?? "—", next.Id, Math.Max(1, settings.interval));
            return (next, $"P{chosenPanel.Panel.PanelIndex + 1}", chosenPanel.Panel.PanelIndex);
        }
    }
}
