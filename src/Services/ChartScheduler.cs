using System;
using System.Collections.Generic;
using System.Linq;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Views;
using Microsoft.EntityFrameworkCore;

namespace JALVOTRO.AstroPM.Services
{
    /// <summary>
    /// Runs only the mechanical priority algorithm (matrix build, overlap, moon blocks,
    /// painting and WalkToLog), advancing a working copy of accepted-sub counts night by
    /// night: accept the night's emitted subs, then re-walk the next night. Used to project
    /// a completion date for a project. Has NO persistence.
    /// </summary>
    internal static class ChartScheduler
    {
        /// <summary>One night's allocation: total subs accepted hours, spread per filter.</summary>
        public class NightAllocation
        {
            public DateTime Date { get; set; }
            public double TotalHours { get; set; }
            public Dictionary<string, double> HoursByFilter { get; } = new();
        }

        /// <summary>Loads the project (fresh, AsNoTracking) and delegates to
        /// <see cref="Compute"/> using its site's timezone.</summary>
        public static Dictionary<DateTime, NightAllocation> ComputeForProject(int projectId, DateTime startDate, int maxDays)
        {
            Models.Project? project;
            using (var db = new LogbookDbContext())
            {
                project = db.Projects.AsNoTracking()
                    .Include(p => p.ObservingSite)
                    .Include(p => p.Panels).ThenInclude(panel => panel.ExposureSets).ThenInclude(es => es.Filter)
                    .Include(p => p.Panels).ThenInclude(panel => panel.ExposureSets).ThenInclude(es => es.MoonAvoidanceProfile)
                    .FirstOrDefault(p => p.Id == projectId);
            }
            // A missing project or one without a site yields an empty map rather than an
            // exception.
            if (project?.ObservingSite == null) return new Dictionary<DateTime, NightAllocation>();
            var site = project.ObservingSite;
            TimeZoneInfo tz;
            // An unknown or invalid zone id falls back to the machine's local zone, so the
            // projection still runs.
            try { tz = TimeZoneInfo.FindSystemTimeZoneById(site.TimeZoneId); }
            catch { tz = TimeZoneInfo.Local; }
            return Compute(project, site, tz, startDate, maxDays);
        }

        /// <summary>Walks the schedule night by night. The AcceptedCount of the passed-in
        /// exposure sets is advanced in memory by each night's emitted subs.</summary>
        public static Dictionary<DateTime, NightAllocation> Compute(
            Models.Project project,
            ObservingSite site,
            TimeZoneInfo tz,
            DateTime startDate,
            int maxDays)
        {
            var result = new Dictionary<DateTime, NightAllocation>();
            if (project == null || site == null) return result;

            // Working copy: the ExposureSet entities ARE mutated (AcceptedCount) in memory;
            // nothing is saved here. Sets are keyed by ExposureSet.Id (not Name), so two sets
            // that share the same Name never merge under the same dictionary key.
            var allSets = project.Panels.SelectMany(p => p.ExposureSets).ToList();
            int RemainingSubs()
            {
                // Sets already past their plan count as zero, so over-accepted sets never offset
                // shortfalls in others.
                return allSets.Sum(es => Math.Max(0, es.PlannedCount - es.AcceptedCount));
            }
            if (allSets.Count == 0) return result;
            if (RemainingSubs() <= 0) return result;

            // Grouping guards against the same set appearing twice across panels; the first
            // instance becomes the one that gets mutated.
            var setById = allSets.GroupBy(es => es.Id).ToDictionary(g => g.Key, g => g.First());

            var scratchProjects = new List<Models.Project> { project };
            // Dithering and moon avoidance are off so the walk emits whatever the painted matrix
            // allows; the profile argument is ignored.
            static (bool dither, int interval, bool moonAvoidOn, int moonAvoidSep, double ditherPx)
                NoDitherOrMoonAvoidance(SimulatorPanel.TargetProfile _) =>
                (false, 1, false, 1, 0);

            for (var dayOffset = 0; dayOffset < maxDays; dayOffset++)
            {
                // Stops as soon as all planned subs are covered, so the result ends on the
                // projected completion night.
                if (RemainingSubs() <= 0) break;
                // Nights are keyed by calendar date only; the time of day in startDate is dropped.
                var nightDate = startDate.Date.AddDays(dayOffset);

                var slots = SimulatorPanel.BuildTimeSlotsStatic(nightDate, site, tz);
                // A night with no usable slots produces no entry but still consumes one of the
                // maxDays.
                if (slots.Count == 0) continue;

                var profiles = SimulatorPanel.BuildTargetProfilesStatic(scratchProjects, slots, site, false);
                if (profiles.Count == 0) continue;
                var rowOrder = Enumerable.Range(0, profiles.Count).ToList();
                var matrix = ScheduleEngine.BuildMatrix(slots, profiles, rowOrder);
                ScheduleEngine.ComputeOverlap(matrix);
                ScheduleEngine.OrganizeMoonBlocks(matrix);
                // The order matters: moon blocks and painting read the overlap computed just
                // before them.
                ScheduleEngine.PaintSlots(matrix, ScheduleEngine.DefaultSortChain, ScheduleEngine.DefaultMoonDownSortChain, false);

                // A fresh session each night, so emitted counts never carry over; only
                // AcceptedCount carries state between nights.
                var session = new SimulatorPanel.ScheduleSessionState();
                ScheduleEngine.WalkToLog(matrix, session, tz, NoDitherOrMoonAvoidance, ScheduleEngine.DefaultSortChain, false);

                if (session.EmittedSubsByEsId.Count == 0) continue;

                var night = new NightAllocation { Date = nightDate };
                foreach (var (esId, subs) in session.EmittedSubsByEsId)
                {
                    if (subs <= 0) continue;                    // defensive: skip any zero/negative entries
                    // Ids not belonging to this project's sets are ignored and add no hours.
                    if (!setById.TryGetValue(esId, out var es)) continue;
                    // For example, 12 subs of 300 s give 12 × 300 / 3600 = 1.0 hour.
                    var hours = subs * es.ExposureLengthSec / 3600.0;
                    night.TotalHours += hours;
                    // Sets without a filter are pooled under "?" rather than dropped.
                    var filterName = es.Filter?.Name ?? "?";
                    night.HoursByFilter[filterName] =
                        night.HoursByFilter.GetValueOrDefault(filterName) + hours;

                    // Accumulate AcceptedCount on the WORKING COPY (local-only, no save) so
                    // the next night starts from the advanced counts.
                    es.AcceptedCount += subs;
                }

                // Nights whose subs all had zero exposure length are left out even though they
                // advanced counts.
                if (night.TotalHours > 0) result[nightDate] = night;
            }

            return result;
        }
    }
}
