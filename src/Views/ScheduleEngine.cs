/*
 * Plans one night of imaging on a grid of 5-minute slots, with every step counting 300 s per slot,
 * and turns the plan into a timed command log. BuildMatrix derives visibility, moon and tier data
 * for each target and slot into a ScheduleMatrix. ComputeOverlap then stores per-slot candidate
 * lists, which OrganizeMoonBlocks reads, so ComputeOverlap must run first. One of two painters,
 * PaintSlotsGreedy or the fair-share PaintSlots, writes row indices into SlotAssignment, subtracts
 * work from the TargetRow objects and tidies runs with shared helpers. WalkToLog replays the
 * assignments through SimulatorPanel's exposure picker and a shared ScheduleSessionState, and
 * Validate and the dump methods inspect the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using static JALVOTRO.AstroPM.Views.SimulatorPanel;

namespace JALVOTRO.AstroPM.Views
{
    /// <summary>
    /// Keeps no state of its own: every method reads and writes the ScheduleMatrix, its TargetRow
    /// objects or the ScheduleSessionState passed in. Whatever one method changes, such as assigned
    /// slots or decremented work, is what the next method starts from.
    /// </summary>
    internal static class ScheduleEngine
    {
        /// <summary>
        /// WalkToLog falls back to this chain when its sortChain argument is null. ApplySortChain
        /// makes the first entry the primary key and each later entry a ThenBy tie-break. Here
        /// lower peak altitude decides first, then earlier LastUsableSlot, then more remaining
        /// work, and constrained rows come first only among rows still tied.
        /// </summary>
        public static readonly List<SortCriteria> DefaultSortChain = new()
        {
            SortCriteria.LowestPeakAltitude,
            SortCriteria.SettingSoonest,
            SortCriteria.MostRemainingWork,
            SortCriteria.Constrained,
        };

        /// <summary>
        /// A moon-down ordering: constrained rows first, then most LA work, then earliest setting.
        /// PaintSlots orders its Pass 1 candidates by whatever list arrives as moonDownSortChain.
        /// </summary>
        public static readonly List<SortCriteria> DefaultMoonDownSortChain = new()
        {
            SortCriteria.Constrained,
            SortCriteria.MostLaWork,
            SortCriteria.SettingSoonest,
        };

        // ═══════════════════════════════════════════════════════════
        // PHASE 1: BUILD MATRIX
        // ═══════════════════════════════════════════════════════════

        public static ScheduleMatrix BuildMatrix(
            List<TimeSlot> slots,
            List<TargetProfile> profiles,
            List<int> priorityOrder)
        {
            // Builds the grid that every later phase reads. Row t corresponds to profiles[t].
            // prof.SlotUsable, SlotMoonOk and any TierSlotSafe arrays are indexed at every slot,
            // so each must have at least S entries. Per-slot arrays get length S and per-target
            // jagged arrays length T.
            int S = slots.Count;
            int T = profiles.Count;

            var matrix = new ScheduleMatrix
            {
                Slots = slots,
                Rows = new List<TargetRow>(T),
                CanImage = new bool[T][],
                MoonSafe = new bool[T][],
                MoonDown = new bool[S],
                TierSafe = new bool[T][][],
                SlotAllocTier = new int[S],
                SlotOverlap = new OverlapInfo[S],
                SlotAssignment = new int[S],
                SlotWorkHint = new SlotWorkType[S],
                PrunedSlot = new bool[S],
            };

            // -1 means no owner and no tier hint. Every painter treats SlotAssignment[s] < 0 as a
            // free slot, so this fill is what makes a new matrix fully open. OrganizeMoonBlocks
            // leaves -1 in moon-down slots where no candidate has tier 1+ work.
            Array.Fill(matrix.SlotAssignment, -1);
            Array.Fill(matrix.SlotAllocTier, -1);

            // The moon counts as down at an altitude of 0° or below. Such a slot is moon-safe for
            // every target in the loop below, and the fair-share painter hints moon-down slots
            // LaPreferred.
            for (int s = 0; s < S; s++)
                matrix.MoonDown[s] = slots[s].MoonAltDeg <= 0;

            for (int t = 0; t < T; t++)
            {
                var prof = profiles[t];
                var canImage = new bool[S];
                var moonSafe = new bool[S];
                int first = -1, last = -1;
                int totalUsable = 0, moonSafeSlots = 0, moonDownSlots = 0;

                for (int s = 0; s < S; s++)
                {
                    canImage[s] = prof.SlotUsable[s];
                    // Usability and moon safety are kept apart, so a slot can be usable but
                    // moon-unsafe. A moon-safe slot where the target is not usable adds nothing to
                    // the counts below, which run only inside the canImage branch.
                    moonSafe[s] = matrix.MoonDown[s] || prof.SlotMoonOk[s];

                    if (canImage[s])
                    {
                        if (first < 0) first = s;
                        last = s;
                        totalUsable++;
                        if (moonSafe[s]) moonSafeSlots++;
                        if (matrix.MoonDown[s]) moonDownSlots++;
                    }
                }

                matrix.CanImage[t] = canImage;
                matrix.MoonSafe[t] = moonSafe;
                // A profile without tier data gets one all-true tier, so TierSafe[t][0] exists for
                // every row. Lookups of higher tiers still test ti < TierSafe[t].Length, because
                // nothing here ties that length to the tier or work arrays.
                matrix.TierSafe[t] = prof.TierSlotSafe.Length > 0
                    ? prof.TierSlotSafe
                    : [Enumerable.Repeat(true, S).ToArray()]; // no tier data = all safe

                // Counts, for each tier, the usable moon-up slots where that tier is marked safe.
                // Moon-down slots are left out because any tier may run then. A row without tiers
                // still gets one counter, and DumpDiagnostic prints these counts as muSafe.
                int tierCount = prof.Tiers.Length > 0 ? prof.Tiers.Length : 1;
                var tierMoonUpSafe = new int[tierCount];
                for (int ti = 0; ti < tierCount; ti++)
                    for (int s = 0; s < S; s++)
                        if (canImage[s] && !matrix.MoonDown[s] && ti < matrix.TierSafe[t].Length && matrix.TierSafe[t][ti][s])
                            tierMoonUpSafe[ti]++;

                // Clone lets painters subtract from TierWorkSec without changing the profile's
                // TierRemainingSec. Without tier data, all work sits in one tier made of non-lunar
                // plus lunar-free seconds.
                double[] tierWork = prof.TierRemainingSec.Length > 0
                    ? (double[])prof.TierRemainingSec.Clone()
                    : [prof.RemainingNonLunarSec + prof.RemainingLunarFreeSec];

                // The minimum visit defaults to 1 hour when the project gives none. It drops to
                // the total work when that is positive but smaller: a 3600 s minimum with 1500 s
                // left becomes 1500 s, which gives MinChunkSlots = ceil(1500 / 300) = 5. With zero
                // work the full minimum stays, and the pre-filters then drop the row whenever that
                // minimum is positive.
                double minChunkSec = (prof.Project.MinTimeOnTargetHrs ?? 1.0) * 3600.0;
                double remainTotal = tierWork.Sum();
                if (remainTotal > 0 && remainTotal < minChunkSec)
                    minChunkSec = remainTotal;

                // The row's place in priorityOrder becomes its UserPriority sort key; a target
                // missing from the list uses its own row index instead.
                int userPriorityIdx = priorityOrder.IndexOf(t);
                if (userPriorityIdx < 0) userPriorityIdx = t;

                // UsableSlot is stricter than CanImage, because the slot must also allow some tier
                // that still has work. Tier 0 is allowed wherever the target is usable, every tier
                // is allowed when the moon is down, and tier 1+ otherwise needs its TierSafe flag.
                // If all tier work is zero the row has no usable slot at all, and the moon-up
                // passes and the defragment swaps both check this mask.
                var canImageAnyTier = new bool[S];
                for (int s = 0; s < S; s++)
                {
                    if (!canImage[s]) continue;
                    for (int ti = 0; ti < tierWork.Length; ti++)
                    {
                        if (tierWork[ti] <= 0) continue;
                        if (ti == 0 || matrix.MoonDown[s] || (ti < matrix.TierSafe[t].Length && matrix.TierSafe[t][ti][s]))
                        {
                            canImageAnyTier[s] = true;
                            break;
                        }
                    }
                }

                // RowIndex equals the row's position in Rows, and the painters rely on that when
                // they compare SlotAssignment values with list indices. IsConstrained marks rows
                // whose whole usable time is under two minimum visits: a 3600 s minimum with 20
                // usable slots gives 6000 s < 7200 s, so the row is constrained. The Constrained
                // criterion sorts such rows first.
                var row = new TargetRow
                {
                    Profile = prof,
                    RowIndex = t,
                    TierWorkSec = tierWork,
                    TierMoonUpSafeSlots = tierMoonUpSafe,
                    UsableSlot = canImageAnyTier,
                    FirstUsableSlot = first,
                    LastUsableSlot = last,
                    TotalUsableSlots = totalUsable,
                    MoonSafeSlots = moonSafeSlots,
                    MoonDownSlots = moonDownSlots,
                    MinChunkSec = minChunkSec,
                    MinChunkSlots = (int)Math.Ceiling(minChunkSec / 300.0),
                    IsConstrained = (totalUsable * 300.0 < minChunkSec * 2.0),
                    PeakAltitude = prof.MaxAltInWindow,
                    UserPriorityIndex = userPriorityIdx,
                };

                matrix.Rows.Add(row);
            }

            // Night bounds over all targets. FirstUsableSlot is set at the first slot any target
            // can image, while it is still negative. LastUsableSlot moves to each later such slot,
            // so slots no target can image may lie inside the span. WalkToLog walks exactly this
            // span.
            for (int s = 0; s < S; s++)
            {
                for (int t = 0; t < T; t++)
                {
                    if (matrix.CanImage[t][s])
                    {
                        if (matrix.FirstUsableSlot < 0) matrix.FirstUsableSlot = s;
                        matrix.LastUsableSlot = s;
                        break;
                    }
                }

                // A sun at or below -18°, the astronomical twilight limit, marks a dark slot.
                // FirstDarkSlot and LastDarkSlot bound those slots and feed the darkness Info
                // entries in WalkToLog.
                if (slots[s].SunAltDeg <= -18.0)
                {
                    if (matrix.FirstDarkSlot < 0) matrix.FirstDarkSlot = s;
                    matrix.LastDarkSlot = s;
                }
            }

            return matrix;
        }

        // ═══════════════════════════════════════════════════════════
        // OVERLAP ANALYSIS
        // ═══════════════════════════════════════════════════════════

        public static void ComputeOverlap(ScheduleMatrix matrix)
        {
            // Lists, for each slot, the rows competing for it: not pre-filtered, imageable there
            // and with work left. Contention is that count, so 1 means a single possible owner.
            // The lists reflect row state at call time, and the painters later change both
            // PreFiltered and work.
            int S = matrix.Slots.Count;
            for (int s = 0; s < S; s++)
            {
                var cands = new List<int>();
                for (int t = 0; t < matrix.Rows.Count; t++)
                    if (!matrix.Rows[t].PreFiltered && matrix.CanImage[t][s] && matrix.Rows[t].TotalWorkSec > 0)
                        cands.Add(t);

                matrix.SlotOverlap[s] = new OverlapInfo { CandidateRows = cands.ToArray(), Contention = cands.Count };
            }
        }

        // ═══════════════════════════════════════════════════════════
        // MOON-BLOCK ORGANIZATION
        // ═══════════════════════════════════════════════════════════

        public static void OrganizeMoonBlocks(ScheduleMatrix matrix)
        {
            // Writes a tier hint for each free slot into SlotAllocTier without giving the slot to
            // any row. It reads SlotOverlap[s].CandidateRows for every slot, so ComputeOverlap has
            // to run first.
            int S = matrix.Slots.Count;
            var rows = matrix.Rows;

            for (int s = 0; s < S; s++)
            {
                // Slots that already have an owner keep their tier hint.
                if (matrix.SlotAssignment[s] >= 0) continue;

                if (matrix.MoonDown[s])
                {
                    // In moon-down slots the most restrictive tier 1+ with work wins across all
                    // candidate rows, and a tier that requires moon-down outranks any
                    // restrictiveness. Tiers are scanned from the highest index down with a strict
                    // comparison, so on ties the earlier candidate and the higher tier index keep
                    // the hint. Tier 0 is never picked here. With no winner the slot keeps its
                    // earlier value, which is -1 in a fresh matrix.
                    int bestRow = -1, bestTier = -1;
                    double bestScore = -1;

                    foreach (int t in matrix.SlotOverlap[s].CandidateRows)
                    {
                        var row = rows[t];
                        if (!matrix.CanImage[t][s]) continue;
                        var tiers = row.Profile.Tiers;

                        for (int ti = tiers.Length - 1; ti >= 1; ti--)
                        {
                            if (row.TierWorkSec[ti] <= 0) continue;
                            double score = tiers[ti].Restrictiveness;
                            if (tiers[ti].RequiresMoonDown) score = double.MaxValue;
                            if (score > bestScore) { bestScore = score; bestRow = t; bestTier = ti; }
                        }
                    }

                    if (bestRow >= 0) matrix.SlotAllocTier[s] = bestTier;
                }
                else
                {
                    // The moon counts as rising when its altitude went up since the previous slot.
                    // At slot 0 this branch is reached only with an altitude above 0°, so the
                    // fallback test always yields rising there.
                    bool rising;
                    if (s > 0)
                    {
                        rising = matrix.Slots[s].MoonAltDeg > matrix.Slots[s - 1].MoonAltDeg;
                    }
                    else
                    {
                        rising = matrix.Slots[s].MoonAltDeg > 0;
                    }
                    int bestRow = -1, bestTier = -1;
                    // A rising moon picks the least restrictive tier 1+, starting at MaxValue and
                    // keeping smaller values. A setting moon picks the most restrictive, starting
                    // at -1 and keeping larger values. Only tiers with work that TierSafe marks
                    // safe at this slot take part. Example: safe tiers rated 20 and 60 give 20
                    // while the moon rises and 60 while it sets.
                    double bestRestrict = rising ? double.MaxValue : -1;

                    foreach (int t in matrix.SlotOverlap[s].CandidateRows)
                    {
                        var row = rows[t];
                        if (!matrix.CanImage[t][s]) continue;
                        var tiers = row.Profile.Tiers;

                        for (int ti = 1; ti < tiers.Length; ti++)
                        {
                            if (row.TierWorkSec[ti] <= 0) continue;
                            if (ti >= matrix.TierSafe[t].Length || !matrix.TierSafe[t][ti][s]) continue;
                            double r = tiers[ti].Restrictiveness;

                            if (rising && r < bestRestrict)
                            {
                                bestRestrict = r; bestRow = t; bestTier = ti;
                            }
                            else if (!rising && r > bestRestrict)
                            {
                                bestRestrict = r; bestRow = t; bestTier = ti;
                            }
                        }
                    }

                    // When no candidate has a safe tier 1+ here, the slot is hinted tier 0. The
                    // moon-down branch instead leaves the slot untouched.
                    if (bestRow >= 0)
                        matrix.SlotAllocTier[s] = bestTier;
                    else
                        matrix.SlotAllocTier[s] = 0; // no safe tier-1+ — default tier 0 for all
                }
            }
        }

        // ═══════════════════════════════════════════════════════════
        // PHASE 2: PRE-FILTER + PAINT (GREEDY / MANUAL PRIORITY)
        // ═══════════════════════════════════════════════════════════

        public static void PaintSlotsGreedy(ScheduleMatrix matrix, List<int> priorityOrder, bool bonusEnabled)
        {
            // Greedy painter: each row in priorityOrder takes every free slot it can use before
            // the next row is looked at, so rows late in the list may get nothing. Work is counted
            // per tier in TierWorkSec, and the same clean-up sequence as in the fair-share painter
            // follows.
            EngineTrace.Section("PAINT (Greedy / ManualPriority)");

            // Prefilter. For each tier, work is capped by the time where the tier may run. If the
            // sum stays below the minimum visit, the target is dropped. For example, tier 0 with
            // 1800 s of work and 4 safe slots gives 1200 s accessible; against its 1800 s minimum,
            // the target is filtered out.
            foreach (var row in matrix.Rows)
            {
                double accessible = 0;
                int t = row.RowIndex;
                var tierDbg = new System.Text.StringBuilder();
                for (int ti = 0; ti < row.TierWorkSec.Length; ti++)
                {
                    int canImg = 0, safe = 0;
                    for (int s = 0; s < matrix.Slots.Count; s++)
                    {
                        if (!matrix.CanImage[t][s]) continue;
                        canImg++;
                        if (ti == 0 || matrix.MoonDown[s] || (ti < matrix.TierSafe[t].Length && matrix.TierSafe[t][ti][s]))
                            safe++;
                    }
                    // Reachable time for a tier is its work capped by the slots where it may run.
                    // Tier 0 counts every usable slot; higher tiers count moon-down slots plus
                    // their own safe ones.
                    double tierAccess = Math.Min(row.TierWorkSec[ti], safe * 300.0);
                    accessible += tierAccess;
                    tierDbg.Append($" t{ti}:canImg={canImg} safe={safe} work={row.TierWorkSec[ti]/60:F0}m access={tierAccess/60:F0}m");
                }
                EngineTrace.Log("PREFILTER", $"[{row.Profile.DisplayName}] accessible={accessible/60:F0}m minChunk={row.MinChunkSec/60:F0}m filtered={accessible < row.MinChunkSec}{tierDbg}");
                // Filtered rows lose all tier work and are flagged PreFiltered. The painting loop,
                // ComputeOverlap and WalkToLog's ranking use that flag to skip them.
                if (accessible < row.MinChunkSec)
                {
                    for (int ti = 0; ti < row.TierWorkSec.Length; ti++)
                        row.TierWorkSec[ti] = 0;
                    row.PreFiltered = true;
                }
            }

            // Indices outside the row list are skipped. An index listed twice is painted again
            // with whatever work it has left.
            foreach (var t in priorityOrder)
            {
                if (t < 0 || t >= matrix.Rows.Count) continue;
                var row = matrix.Rows[t];
                if (row.PreFiltered || row.TotalWorkSec <= 0) continue;
                int rowIdx = row.RowIndex;

                // Highest tier first — paint moon-down slots
                for (int tier = row.TierWorkSec.Length - 1; tier >= 0; tier--)
                {
                    if (row.TierWorkSec[tier] <= 0) continue;
                    // Moon-down slots are taken in time order, 300 s each, until this tier's work
                    // is covered. The last slot may overshoot, so 1000 s of work takes 4 slots and
                    // the tier clamps at 0. Because the highest tier goes first, it gets the
                    // earliest moon-down slots. Tier 1+ slots are hinted LaPreferred and tier 0
                    // slots Any.
                    double needed = row.TierWorkSec[tier];
                    int painted = 0;
                    for (int s = 0; s < matrix.Slots.Count && needed > 0; s++)
                    {
                        if (!matrix.MoonDown[s] || matrix.SlotAssignment[s] >= 0) continue;
                        if (!matrix.CanImage[rowIdx][s]) continue;
                        matrix.SlotAssignment[s] = rowIdx;
                        matrix.SlotAllocTier[s] = tier;
                        matrix.SlotWorkHint[s] = tier > 0 ? SlotWorkType.LaPreferred : SlotWorkType.Any;
                        row.TierWorkSec[tier] = Math.Max(0, row.TierWorkSec[tier] - 300);
                        needed -= 300;
                        painted++;
                    }
                    if (painted > 0)
                        EngineTrace.Log("GREEDY-A", $"[{row.Profile.DisplayName}] tier {tier}: {painted} moon-down slots ({painted*5}min)");
                }

                // Moon-up pass: each free moon-up slot the row can image goes to the lowest tier
                // 1+ that still has work and is safe there, otherwise to tier 0 if tier 0 has
                // work; if neither applies the slot stays free. Hints are NonLaPreferred for tier
                // 1+ and Any for tier 0. The scan stops once TotalWorkSec reaches zero.
                int muPainted = 0;
                for (int s = 0; s < matrix.Slots.Count; s++)
                {
                    if (matrix.MoonDown[s] || matrix.SlotAssignment[s] >= 0) continue;
                    if (!matrix.CanImage[rowIdx][s]) continue;
                    if (row.TotalWorkSec <= 0) break;

                    int usableTier = -1;
                    for (int tier = 1; tier < row.TierWorkSec.Length; tier++)
                    {
                        if (row.TierWorkSec[tier] <= 0) continue;
                        if (tier < matrix.TierSafe[rowIdx].Length && matrix.TierSafe[rowIdx][tier][s])
                        { usableTier = tier; break; }
                    }
                    if (usableTier < 0 && row.TierWorkSec.Length > 0 && row.TierWorkSec[0] > 0)
                        usableTier = 0;

                    if (usableTier >= 0)
                    {
                        matrix.SlotAssignment[s] = rowIdx;
                        matrix.SlotAllocTier[s] = usableTier;
                        var hint = usableTier > 0 ? SlotWorkType.NonLaPreferred : SlotWorkType.Any;
                        matrix.SlotWorkHint[s] = hint;
                        row.TierWorkSec[usableTier] = Math.Max(0, row.TierWorkSec[usableTier] - 300);
                        muPainted++;
                    }
                }
                if (muPainted > 0)
                    EngineTrace.Log("GREEDY-B", $"[{row.Profile.DisplayName}] {muPainted} moon-up slots ({muPainted*5}min)");
            }

            // Log after both greedy passes
            TraceAssignments(matrix, "after greedy allocation");

            // Enforce minimum allocation after all painting is complete
            EnforceMinimumAllocations(matrix);

            // Minimums are enforced before slivers are pruned, so a short run is first grown or
            // cleared. Only short runs left beside a full-length run of the same row are then
            // candidates for release.
            PruneSlivers(matrix);

            // Gap fill: a free slot right after an owned slot goes to that owner if the owner can
            // image it. Because the newly filled slot is the next one's predecessor, one owner can
            // spread across a whole gap. The backward pass then fills what remains from the owner
            // on the right. Filled slots copy the neighbour's hint, take no work off any row and
            // get no tier.
            if (bonusEnabled)
            {
                for (int s = 1; s < matrix.Slots.Count; s++)
                {
                    if (matrix.SlotAssignment[s] < 0 && matrix.SlotAssignment[s - 1] >= 0)
                    {
                        int prev = matrix.SlotAssignment[s - 1];
                        if (matrix.CanImage[prev][s])
                        {
                            matrix.SlotAssignment[s] = prev;
                            matrix.SlotWorkHint[s] = matrix.SlotWorkHint[s - 1];
                        }
                    }
                }
                for (int s = matrix.Slots.Count - 2; s >= 0; s--)
                {
                    if (matrix.SlotAssignment[s] < 0 && matrix.SlotAssignment[s + 1] >= 0)
                    {
                        int next = matrix.SlotAssignment[s + 1];
                        if (matrix.CanImage[next][s])
                        {
                            matrix.SlotAssignment[s] = next;
                            matrix.SlotWorkHint[s] = matrix.SlotWorkHint[s + 1];
                        }
                    }
                }
            }

            // Defragmenting only moves owners within contiguous spans, and pruning can free slots.
            // The two absorb passes below therefore run whether or not bonusEnabled is set, and
            // each gives any free slot next to an owner that can image it to that owner.
            DefragmentSlots(matrix);

            PruneSlivers(matrix);
            for (int s = 1; s < matrix.Slots.Count; s++)
            {
                if (matrix.SlotAssignment[s] < 0 && matrix.SlotAssignment[s - 1] >= 0)
                {
                    int prev = matrix.SlotAssignment[s - 1];
                    if (matrix.CanImage[prev][s])
                    {
                        matrix.SlotAssignment[s] = prev;
                        matrix.SlotWorkHint[s] = matrix.SlotWorkHint[s - 1];
                    }
                }
            }
            for (int s = matrix.Slots.Count - 2; s >= 0; s--)
            {
                if (matrix.SlotAssignment[s] < 0 && matrix.SlotAssignment[s + 1] >= 0)
                {
                    int next = matrix.SlotAssignment[s + 1];
                    if (matrix.CanImage[next][s])
                    {
                        matrix.SlotAssignment[s] = next;
                        matrix.SlotWorkHint[s] = matrix.SlotWorkHint[s + 1];
                    }
                }
            }
        }

        // ═══════════════════════════════════════════════════════════
        // PHASE 2: PRE-FILTER + PAINT (PROPORTIONAL TIME / FAIR-SHARE)
        // ═══════════════════════════════════════════════════════════

        public static void PaintSlots(ScheduleMatrix matrix,
            List<SortCriteria> sortChain,
            List<SortCriteria> moonDownSortChain,
            bool bonusEnabled)
        {
            // Fair-share painter: counts work as LA and non-LA seconds instead of per tier, and
            // hands out contested slots in passes whose budgets come from PaintPassFairShare. The
            // passes run as pre-filter, single-candidate slots, minimum-run growth, moon-down LA,
            // other moon-down work, moon-up pre-claim and moon-up fair share, followed by the same
            // clean-up as in the greedy painter.
            EngineTrace.Section("PAINT (Proportional Time / Fair-Share)");

            foreach (var row in matrix.Rows)
            {
                int t = row.RowIndex;
                int safeAccessible = 0, unsafeAccessible = 0, canImg = 0;
                for (int s = 0; s < matrix.Slots.Count; s++)
                {
                    if (!matrix.CanImage[t][s]) continue;
                    canImg++;
                    if (matrix.MoonDown[s] || matrix.MoonSafe[t][s]) safeAccessible++;
                    else unsafeAccessible++;
                }
                // LA work must fit in safe slots (moon down or moon-safe) and goes first; non-LA
                // work takes the safe time left and spills into unsafe slots. Example: 10 safe
                // slots (3000 s), 6 unsafe slots (1800 s), 2400 s LA and 1800 s non-LA give 2400 +
                // 600 + min(1200, 1800) = 4200 s accessible, which passes a 3600 s minimum.
                double accLa = Math.Min(row.RemainingLaSec, safeAccessible * 300.0);
                double remSafe = Math.Max(0, safeAccessible * 300.0 - accLa);
                double accNonLa = Math.Min(row.RemainingNonLaSec, remSafe);
                double accOpp = row.RemainingNonLaSec - accNonLa;
                double accTotal = accLa + accNonLa + Math.Min(accOpp, unsafeAccessible * 300.0);
                string tz = "PREFILTER";
                EngineTrace.Log(tz, $"[{row.Profile.DisplayName}] canImg={canImg} safe={safeAccessible} unsafe={unsafeAccessible} LA={row.RemainingLaSec/60:F0}m nonLA={row.RemainingNonLaSec/60:F0}m accessible={accTotal/60:F0}m minChunk={row.MinChunkSec/60:F0}m filtered={accTotal < row.MinChunkSec}");

                // Unlike the greedy pre-filter, this one clears the LA and non-LA totals, not
                // TierWorkSec.
                if (accTotal < row.MinChunkSec)
                {
                    row.RemainingLaSec = 0;
                    row.RemainingNonLaSec = 0;
                    row.PreFiltered = true;
                }
            }

            // Pass 0 checks this fixed list at every slot, so a row whose work runs out during the
            // pass still claims its later single-candidate slots.
            var candidates = matrix.Rows.Where(r => !r.PreFiltered && r.TotalWorkSec > 0).ToList();

            for (int s = 0; s < matrix.Slots.Count; s++)
            {
                int loneCandidate = -1;
                bool contended = false;
                foreach (var row in candidates)
                {
                    if (!matrix.CanImage[row.RowIndex][s]) continue;
                    if (loneCandidate < 0) loneCandidate = row.RowIndex;
                    else { contended = true; break; }
                }
                // A slot that exactly one candidate can image goes to that candidate. The hint
                // follows the moon: moon down gives LaPreferred, moon up but safe for this row
                // gives Any, and anything else gives NonLaPreferred. DecrementWork uses the hint
                // to decide which kind of work the 300 s is taken from.
                if (loneCandidate >= 0 && !contended)
                {
                    matrix.SlotAssignment[s] = loneCandidate;
                    var hint = matrix.MoonDown[s] ? SlotWorkType.LaPreferred
                             : matrix.MoonSafe[loneCandidate][s] ? SlotWorkType.Any : SlotWorkType.NonLaPreferred;
                    matrix.SlotWorkHint[s] = hint;
                    DecrementWork(matrix.Rows[loneCandidate], 300, hint);
                }
            }

            TraceAssignments(matrix, "after Pass 0 (exclusive windows)");

            // Grows each run shorter than MinChunkSlots into neighbouring free slots the row can
            // image, first after the run and then before it, with one counter for both sides. Each
            // direction stops at the first taken or unusable slot. Example: MinChunkSlots 6 and a
            // 4-slot run need 2 more; if only 1 free slot follows, the other comes from before.
            // Runs are found once per row before any growth, and the loop index serves as the row
            // index because RowIndex equals list position.
            for (int ri = 0; ri < matrix.Rows.Count; ri++)
            {
                var row = matrix.Rows[ri];
                if (row.PreFiltered || row.MinChunkSlots <= 0) continue;

                var runs = new List<(int start, int len)>();
                int runStart = -1;
                for (int s = 0; s <= matrix.Slots.Count; s++)
                {
                    bool painted = (s < matrix.Slots.Count && matrix.SlotAssignment[s] == ri);
                    if (painted && runStart < 0) runStart = s;
                    else if (!painted && runStart >= 0) { runs.Add((runStart, s - runStart)); runStart = -1; }
                }

                foreach (var (start, len) in runs)
                {
                    if (len >= row.MinChunkSlots) continue;
                    int needed = row.MinChunkSlots - len;
                    int i = 0;
                    for (int s = start + len; s < matrix.Slots.Count && i < needed; s++, i++)
                    {
                        if (matrix.SlotAssignment[s] >= 0) break;
                        if (!matrix.CanImage[ri][s]) break;
                        var hint = matrix.MoonDown[s] ? SlotWorkType.LaPreferred
                                 : matrix.MoonSafe[ri][s] ? SlotWorkType.Any : SlotWorkType.NonLaPreferred;
                        matrix.SlotAssignment[s] = ri;
                        matrix.SlotWorkHint[s] = hint;
                        DecrementWork(row, 300, hint);
                    }
                    for (int s = start - 1; s >= 0 && i < needed; s--, i++)
                    {
                        if (matrix.SlotAssignment[s] >= 0) break;
                        if (!matrix.CanImage[ri][s]) break;
                        var hint = matrix.MoonDown[s] ? SlotWorkType.LaPreferred
                                 : matrix.MoonSafe[ri][s] ? SlotWorkType.Any : SlotWorkType.NonLaPreferred;
                        matrix.SlotAssignment[s] = ri;
                        matrix.SlotWorkHint[s] = hint;
                        DecrementWork(row, 300, hint);
                    }
                }
            }

            // Pass 1 candidates: rows with LA work and at least one imageable moon-down slot,
            // ordered by the moon-down chain.
            var moonDownLa = ApplySortChain(
                matrix.Rows.Where(r => !r.PreFiltered && r.HasLaWork && r.MoonDownSlots > 0).ToList(),
                moonDownSortChain);

            // Eligible slots for both Pass 1 rounds are moon-down, imageable by the row and still
            // free.
            bool SlotEligibleMoonDown(int ri, int s) => matrix.MoonDown[s] && matrix.CanImage[ri][s]
                                                      && matrix.SlotAssignment[s] < 0;

            {
                // Rows with no usable moon-up slot share moon-down time first, then rows that also
                // have moon-up options share what is left. Each round uses LA plus non-LA as
                // demand and hints LaPreferred, so DecrementWork takes LA first.
                var exclusiveMD = moonDownLa.Where(r => !HasMoonSafeMoonUpSlots(matrix, r)).ToList();
                var flexibleMD = moonDownLa.Where(r => HasMoonSafeMoonUpSlots(matrix, r)).ToList();
                EngineTrace.Log("PASS1", $"Moon-down LA: exclusive=[{string.Join(", ", exclusiveMD.Select(r => r.Profile.DisplayName))}] flexible=[{string.Join(", ", flexibleMD.Select(r => r.Profile.DisplayName))}]");
                PaintPassFairShare(matrix, exclusiveMD, SlotEligibleMoonDown, SlotWorkType.LaPreferred,
                    row => row.RemainingLaSec + row.RemainingNonLaSec, "PASS1-EXCL");
                PaintPassFairShare(matrix, flexibleMD, SlotEligibleMoonDown, SlotWorkType.LaPreferred,
                    row => row.RemainingLaSec + row.RemainingNonLaSec, "PASS1-FLEX");
            }

            TraceAssignments(matrix, "after Pass 1 (moon-down LA)");

            // Pass 2: rows with non-LA work that still have a free imageable moon-down slot,
            // ordered by the main chain. They share the remaining moon-down slots with
            // TotalWorkSec as demand and an Any hint, so work is taken in proportion to the LA and
            // non-LA amounts.
            var moonDownRemaining = ApplySortChain(
                matrix.Rows.Where(r => !r.PreFiltered && r.HasNonLaWork
                                     && HasUnpaintedSlots(matrix, r, moonDownOnly: true)).ToList(),
                sortChain);
            EngineTrace.Log("PASS2", $"Moon-down remaining: candidates=[{string.Join(", ", moonDownRemaining.Select(r => r.Profile.DisplayName))}]");
            PaintPassFairShare(matrix, moonDownRemaining,
                (ri, s) => matrix.MoonDown[s] && matrix.CanImage[ri][s] && matrix.SlotAssignment[s] < 0,
                SlotWorkType.Any,
                row => row.TotalWorkSec, "PASS2");

            TraceAssignments(matrix, "after Pass 2 (moon-down remaining)");

            // Moon-up candidates need non-LA work, or LA work plus a usable moon-up slot, and also
            // at least one free imageable slot anywhere in the night.
            var moonUpCandidates = ApplySortChain(
                matrix.Rows.Where(r => !r.PreFiltered
                    && (r.HasNonLaWork || (r.HasLaWork && HasMoonSafeMoonUpSlots(matrix, r)))
                    && HasUnpaintedSlots(matrix, r, moonDownOnly: false)).ToList(),
                sortChain);

            // accessibleWork is each candidate's moon-up demand: all of its non-LA work plus LA
            // work capped by its free usable moon-up slots. Example: 1800 s non-LA, 1200 s LA and
            // 3 such slots give 1800 + min(1200, 900) = 2700 s.
            var accessibleWork = new Dictionary<int, double>();
            foreach (var row in moonUpCandidates)
            {
                int rowIdx = row.RowIndex;
                int unpaintedUsableSlots = 0;
                for (int s = 0; s < matrix.Slots.Count; s++)
                    if (!matrix.MoonDown[s] && row.UsableSlot[s] && matrix.SlotAssignment[s] < 0)
                        unpaintedUsableSlots++;
                accessibleWork[rowIdx] = row.RemainingNonLaSec
                                       + Math.Min(row.RemainingLaSec, unpaintedUsableSlots * 300.0);
            }

            // Pre-claim slots for targets whose usable window ends well before the last open
            // moon-up slot, in proportion to their share of the demand inside that window, so the
            // fair-share pass below cannot chunk off slots those targets need.
            int nightLastMU = -1;
            // nightLastMU is the latest free moon-up slot that any candidate can use, or -1 when
            // there is none.
            for (int s = 0; s < matrix.Slots.Count; s++)
            {
                if (!matrix.MoonDown[s] && matrix.SlotAssignment[s] < 0 &&
                    moonUpCandidates.Any(rr => rr.UsableSlot[s]))
                {
                    if (s > nightLastMU) nightLastMU = s;
                }
            }
            // Pre-claim applies to rows whose usable window ends more than 6 slots (30 min) before
            // nightLastMU. The earliest-ending row goes first, and larger accessible work breaks
            // ties.
            var exclusive = moonUpCandidates
                .Where(r => r.LastUsableSlot >= 0 && r.LastUsableSlot < nightLastMU - 6)
                .OrderBy(r => r.LastUsableSlot)
                .ThenByDescending(r => accessibleWork.GetValueOrDefault(r.RowIndex))
                .ToList();
            foreach (var r in exclusive)
            {
                int rowIdx = r.RowIndex;
                double accSec = accessibleWork.GetValueOrDefault(rowIdx);
                if (accSec <= 0) continue;

                int winUnpainted = 0;
                for (int s = r.FirstUsableSlot; s >= 0 && s <= r.LastUsableSlot && s < matrix.Slots.Count; s++)
                    if (!matrix.MoonDown[s] && r.UsableSlot[s] && matrix.SlotAssignment[s] < 0) winUnpainted++;
                if (winUnpainted == 0) continue;

                // winDemand sums, over candidates whose window overlaps this row's, their
                // accessible work capped by the free usable moon-up slots they have inside this
                // row's window. The row itself is included in the sum.
                double winDemand = 0;
                foreach (var s2 in moonUpCandidates)
                {
                    if (s2.LastUsableSlot < r.FirstUsableSlot || s2.FirstUsableSlot > r.LastUsableSlot) continue;
                    int w2Unpainted = 0;
                    for (int s3 = r.FirstUsableSlot; s3 >= 0 && s3 <= r.LastUsableSlot && s3 < matrix.Slots.Count; s3++)
                        if (!matrix.MoonDown[s3] && s2.UsableSlot[s3] && matrix.SlotAssignment[s3] < 0) w2Unpainted++;
                    winDemand += Math.Min(Math.Max(0, accessibleWork.GetValueOrDefault(s2.RowIndex)), w2Unpainted * 300.0);
                }
                if (winDemand <= 0) continue;

                // The reserve is min(ceil(acc / 300), floor(W × acc / winDemand), W). Example: W =
                // 12 free slots, acc = 1800 s and winDemand = 5400 s give min(6, 4, 12) = 4 slots,
                // so the row claims 1200 s inside its window.
                int maxTakeAcc = (int)Math.Ceiling(accSec / 300.0);
                int proportional = (int)Math.Floor(winUnpainted * accSec / winDemand);
                int reserve = Math.Min(Math.Min(maxTakeAcc, proportional), winUnpainted);
                if (reserve > 0)
                {
                    if (EngineTrace.Enabled) EngineTrace.Log("PASS3A", $"[{r.Profile.DisplayName}] win={r.FirstUsableSlot}-{r.LastUsableSlot} W={winUnpainted} acc={accSec/60:F0}m demandWin={winDemand/60:F0}m reserve={reserve}slots");
                    // Painting here decrements the row's work, and accessibleWork is lowered by
                    // the same amount.
                    double workBefore = r.TotalWorkSec;
                    // The filter keeps painting inside the row's own window, and the
                    // NonLaPreferred hint makes DecrementWork take non-LA seconds first.
                    PaintChunks(matrix, r,
                        s => !matrix.MoonDown[s] && r.UsableSlot[s] && matrix.SlotAssignment[s] < 0 &&
                             s >= r.FirstUsableSlot && s <= r.LastUsableSlot,
                        SlotWorkType.NonLaPreferred,
                        reserve * 300.0);
                    accessibleWork[rowIdx] = Math.Max(0, accSec - (workBefore - r.TotalWorkSec));
                }
            }

            TraceAssignments(matrix, "after Pass 3a (window-exclusive pre-claim)");
            EngineTrace.Log("PASS3", $"Moon-up: candidates=[{string.Join(", ", moonUpCandidates.Select(r => $"{r.Profile.DisplayName}(access={accessibleWork.GetValueOrDefault(r.RowIndex)/60:F0}m)"))}]");

            // The Pass 3 demand is the precomputed accessibleWork, not live remaining work, less
            // the work pre-claimed in Pass 3a.
            PaintPassFairShare(matrix, moonUpCandidates,
                (ri, s) => !matrix.MoonDown[s] && matrix.Rows[ri].UsableSlot[s] && matrix.SlotAssignment[s] < 0,
                SlotWorkType.NonLaPreferred,
                row => accessibleWork.GetValueOrDefault(row.RowIndex), "PASS3");

            TraceAssignments(matrix, "after Pass 3 (moon-up)");

            // Same clean-up as in the greedy painter, with a slot trace after each step when
            // tracing is on.
            EnforceMinimumAllocations(matrix);
            TraceAssignments(matrix, "after EnforceMinimumAllocations");
            PruneSlivers(matrix);
            TraceAssignments(matrix, "after PruneSlivers");

            if (bonusEnabled)
            {
                for (int s = 1; s < matrix.Slots.Count; s++)
                {
                    if (matrix.SlotAssignment[s] < 0 && matrix.SlotAssignment[s - 1] >= 0)
                    {
                        int prev = matrix.SlotAssignment[s - 1];
                        if (matrix.CanImage[prev][s])
                        {
                            matrix.SlotAssignment[s] = prev;
                            matrix.SlotWorkHint[s] = matrix.SlotWorkHint[s - 1];
                        }
                    }
                }
                for (int s = matrix.Slots.Count - 2; s >= 0; s--)
                {
                    if (matrix.SlotAssignment[s] < 0 && matrix.SlotAssignment[s + 1] >= 0)
                    {
                        int next = matrix.SlotAssignment[s + 1];
                        if (matrix.CanImage[next][s])
                        {
                            matrix.SlotAssignment[s] = next;
                            matrix.SlotWorkHint[s] = matrix.SlotWorkHint[s + 1];
                        }
                    }
                }

                TraceAssignments(matrix, "after bonus/gap fill");
            }

            DefragmentSlots(matrix);
            PruneSlivers(matrix);
            for (int s = 1; s < matrix.Slots.Count; s++)
            {
                if (matrix.SlotAssignment[s] < 0 && matrix.SlotAssignment[s - 1] >= 0)
                {
                    int prev = matrix.SlotAssignment[s - 1];
                    if (matrix.CanImage[prev][s])
                    {
                        matrix.SlotAssignment[s] = prev;
                        matrix.SlotWorkHint[s] = matrix.SlotWorkHint[s - 1];
                    }
                }
            }
            for (int s = matrix.Slots.Count - 2; s >= 0; s--)
            {
                if (matrix.SlotAssignment[s] < 0 && matrix.SlotAssignment[s + 1] >= 0)
                {
                    int next = matrix.SlotAssignment[s + 1];
                    if (matrix.CanImage[next][s])
                    {
                        matrix.SlotAssignment[s] = next;
                        matrix.SlotWorkHint[s] = matrix.SlotWorkHint[s + 1];
                    }
                }
            }
            TraceAssignments(matrix, "FINAL (after defrag + prune + absorb)");
        }

        /// <summary>
        /// Shares the free slots that slotEligible allows among the rows in sorted, whose order
        /// acts as priority, then paints each budget with PaintChunks. Supply is the union of
        /// eligible slots across all rows, in seconds. The method returns early when there are no
        /// rows, no supply or no demand.
        /// </summary>
        private static void PaintPassFairShare(
            ScheduleMatrix matrix, List<TargetRow> sorted,
            Func<int, int, bool> slotEligible, SlotWorkType workHint,
            Func<TargetRow, double> demandFunc,
            string traceLabel = "FAIRSHARE")
        {
            if (sorted.Count == 0) return;

            var eligibleSlots = new HashSet<int>();
            foreach (var row in sorted)
                for (int s = 0; s < matrix.Slots.Count; s++)
                    if (slotEligible(row.RowIndex, s)) eligibleSlots.Add(s);
            double supply = eligibleSlots.Count * 300.0;
            if (supply <= 0) return;

            double totalDemand = 0;
            var demands = new double[sorted.Count];
            for (int i = 0; i < sorted.Count; i++)
            {
                demands[i] = Math.Max(0, demandFunc(sorted[i]));
                totalDemand += demands[i];
            }
            if (totalDemand <= 0) return;

            // A row that already holds MinChunkSlots slots anywhere has no minimum to protect
            // here; for any other row the minimum is MinChunkSec capped at its demand.
            var effectiveMins = new double[sorted.Count];
            for (int i = 0; i < sorted.Count; i++)
            {
                int placed = 0;
                for (int s = 0; s < matrix.SlotAssignment.Length; s++)
                    if (matrix.SlotAssignment[s] == sorted[i].RowIndex) placed++;
                effectiveMins[i] = placed >= sorted[i].MinChunkSlots ? 0 : Math.Min(sorted[i].MinChunkSec, demands[i]);
            }

            var budgets = new double[sorted.Count];

            // Demand that fits within the supply is granted in full.
            if (totalDemand <= supply)
            {
                for (int i = 0; i < sorted.Count; i++)
                    budgets[i] = demands[i];
            }
            else
            {
                double sumEffMins = effectiveMins.Sum();

                // Scarce supply where all minimums fit: each row gets its minimum plus a share of
                // the leftover supply in proportion to its demand above that minimum, capped at
                // its demand. Example: supply 9000 s, demands 8000 and 4000 s, minimums 3600 s
                // each. That leaves 1800 s, the above-minimum demands are 4400 and 400 s, so the
                // budgets are 3600 + 1650 = 5250 s and 3600 + 150 = 3750 s.
                if (sumEffMins <= supply)
                {
                    // Minimums fit — distribute proportionally from (supply - minimums)
                    double distributable = supply - sumEffMins;
                    double aboveMins = sorted.Select((_, i) => Math.Max(0, demands[i] - effectiveMins[i])).Sum();
                    for (int i = 0; i < sorted.Count; i++)
                    {
                        double aboveMin = aboveMins > 0
                            ? distributable * Math.Max(0, demands[i] - effectiveMins[i]) / aboveMins : 0;
                        budgets[i] = Math.Min(demands[i], effectiveMins[i] + aboveMin);
                    }
                }
                else
                {
                    // When the minimums do not all fit, rows are admitted in sorted order while
                    // their minimum fits the supply left, so a later, smaller minimum can still
                    // get in after a larger one is skipped. Example: supply 6000 s, demands 6000
                    // and 3000 s, minimums 3600 s each. The first row leaves 2400 s, the second is
                    // dropped, and the first gets 3600 + 2400 = 6000 s.
                    double remaining = supply;
                    var included = new List<int>();
                    for (int i = 0; i < sorted.Count; i++)
                    {
                        if (remaining >= effectiveMins[i])
                        {
                            included.Add(i);
                            remaining -= effectiveMins[i];
                        }
                    }
                    // If not even the first minimum fits, the first row is admitted alone. Its
                    // budget is its minimum, capped by demand, which is more than the supply, and
                    // PaintChunks then paints only what the eligible runs hold.
                    if (included.Count == 0 && sorted.Count > 0)
                    {
                        included.Add(0);
                        remaining = Math.Max(0, supply - effectiveMins[0]);
                    }
                    double aboveMinTotal = included.Sum(i => Math.Max(0, demands[i] - effectiveMins[i]));
                    foreach (int i in included)
                    {
                        double aboveMin = aboveMinTotal > 0 && remaining > 0
                            ? remaining * Math.Max(0, demands[i] - effectiveMins[i]) / aboveMinTotal : 0;
                        budgets[i] = Math.Min(demands[i], effectiveMins[i] + Math.Max(0, aboveMin));
                    }
                }
            }

            if (EngineTrace.Enabled)
            {
                EngineTrace.Log(traceLabel, $"supply={supply/60:F0}m demand={totalDemand/60:F0}m scarce={totalDemand>supply}");
                for (int i = 0; i < sorted.Count; i++)
                    EngineTrace.Log(traceLabel, $"  [{sorted[i].Profile.DisplayName}] demand={demands[i]/60:F0}m effMin={effectiveMins[i]/60:F0}m budget={budgets[i]/60:F0}m");
            }

            // Budgets are ceilings, not reservations. Rows paint in sorted order, and every
            // caller's eligibility test requires SlotAssignment < 0, so a later row can find slots
            // already taken by an earlier one.
            for (int i = 0; i < sorted.Count; i++)
            {
                if (budgets[i] <= 0) continue;
                var row = sorted[i];
                PaintChunks(matrix, row, s => slotEligible(row.RowIndex, s), workHint, budgets[i]);
            }
        }

        /// <summary>
        /// Logs each row's owned slots as inclusive start–end ranges, or none. It returns at once
        /// unless tracing is enabled, so callers can invoke it after every step.
        /// </summary>
        private static void TraceAssignments(ScheduleMatrix matrix, string stage)
        {
            if (!EngineTrace.Enabled) return;
            var lines = new List<string>();
            for (int t = 0; t < matrix.Rows.Count; t++)
            {
                var runs = new List<string>();
                int runStart = -1;
                for (int s = 0; s <= matrix.SlotAssignment.Length; s++)
                {
                    bool painted = (s < matrix.SlotAssignment.Length && matrix.SlotAssignment[s] == matrix.Rows[t].RowIndex);
                    if (painted && runStart < 0) runStart = s;
                    else if (!painted && runStart >= 0) { runs.Add($"{runStart}–{s - 1}"); runStart = -1; }
                }
                lines.Add($"[{matrix.Rows[t].Profile.DisplayName}]=" + (runs.Count == 0 ? "none" : string.Join(",", runs)));
            }
            EngineTrace.Log("SLOTS", stage + ": " + string.Join("  ", lines));
        }

        /// <summary>
        /// Gives every row that owns some slots at least MinChunkSlots of them, or takes them all
        /// away. This happens in three stages: free neighbours past the row's overall first and
        /// last slot, then slots borrowed from rows that can spare one, then clearing. Rows owning
        /// nothing are left as they are, and the loop index ti serves as the row index. Added slots
        /// are hinted Any, and no work is taken off any row.
        /// </summary>
        private static void EnforceMinimumAllocations(ScheduleMatrix matrix)
        {
            for (int ti = 0; ti < matrix.Rows.Count; ti++)
            {
                int painted = 0;
                int firstPainted = -1, lastPainted = -1;
                for (int s = 0; s < matrix.SlotAssignment.Length; s++)
                {
                    if (matrix.SlotAssignment[s] == ti)
                    {
                        painted++;
                        if (firstPainted < 0) firstPainted = s;
                        lastPainted = s;
                    }
                }
                if (painted == 0 || painted >= matrix.Rows[ti].MinChunkSlots) continue;

                int needed = matrix.Rows[ti].MinChunkSlots - painted;
                int extended = 0;

                // Growth looks only past the row's last slot, then before its first, and stops at
                // the first taken or unimageable slot in each direction; free slots beside inner
                // runs are not reached here. Example: MinChunkSlots 12 with 8 slots owned needs 4
                // more.
                for (int s = lastPainted + 1; s < matrix.SlotAssignment.Length && extended < needed; s++)
                {
                    if (matrix.SlotAssignment[s] >= 0 || !matrix.CanImage[ti][s]) break;
                    matrix.SlotAssignment[s] = ti;
                    matrix.SlotWorkHint[s] = SlotWorkType.Any;
                    extended++;
                }
                for (int s = firstPainted - 1; s >= 0 && extended < needed; s--)
                {
                    if (matrix.SlotAssignment[s] >= 0 || !matrix.CanImage[ti][s]) break;
                    matrix.SlotAssignment[s] = ti;
                    matrix.SlotWorkHint[s] = SlotWorkType.Any;
                    extended++;
                }

                if (extended > 0)
                    EngineTrace.Log("MINENF", $"[{matrix.Rows[ti].Profile.DisplayName}] had {painted} slots < min {matrix.Rows[ti].MinChunkSlots}, extended by {extended}");

                // Still short: borrow adjacent slots from targets that stay at or above their own minimum.
                if (painted + extended < matrix.Rows[ti].MinChunkSlots)
                {
                    int needed2 = matrix.Rows[ti].MinChunkSlots - painted - extended;
                    var slotCounts = new int[matrix.Rows.Count];
                    for (int s = 0; s < matrix.SlotAssignment.Length; s++)
                        if (matrix.SlotAssignment[s] >= 0) slotCounts[matrix.SlotAssignment[s]]++;

                    // A row can lend a slot only if it still holds at least its own MinChunkSlots
                    // afterwards. The counts are updated as slots move, so repeated borrowing from
                    // one row stops at that row's minimum.
                    bool CanBorrowFrom(int victim)
                    {
                        if (victim < 0 || victim == ti) return false;
                        if (slotCounts[victim] - 1 < matrix.Rows[victim].MinChunkSlots) return false;
                        return true;
                    }
                    // TryTake claims a slot the row can image when the slot is free or its owner
                    // can lend it. A refusal ends the walk in that direction.
                    bool TryTake(int s)
                    {
                        if (!matrix.CanImage[ti][s]) return false;
                        int victim = matrix.SlotAssignment[s];
                        if (victim == ti) return false;
                        if (victim >= 0)
                        {
                            if (!CanBorrowFrom(victim)) return false;
                            EngineTrace.Log("MINENF", $"[{matrix.Rows[ti].Profile.DisplayName}] borrowed slot {s} from [{matrix.Rows[victim].Profile.DisplayName}] ({slotCounts[victim]} → {slotCounts[victim]-1})");
                            slotCounts[victim]--;
                        }
                        matrix.SlotAssignment[s] = ti;
                        matrix.SlotWorkHint[s] = SlotWorkType.Any;
                        slotCounts[ti]++;
                        needed2--;
                        extended++;
                        return true;
                    }

                    var ourRuns = new List<(int startIdx, int endIdx)>();
                    { int rs = -1;
                      for (int s = 0; s <= matrix.SlotAssignment.Length; s++)
                      {
                          bool ours = (s < matrix.SlotAssignment.Length && matrix.SlotAssignment[s] == ti);
                          if (ours && rs < 0) rs = s;
                          else if (!ours && rs >= 0) { ourRuns.Add((rs, s - 1)); rs = -1; }
                      } }
                    // Borrowing walks outward from the row's longest run first, rightwards and
                    // then leftwards, so new slots join existing runs. Taking a lender's slot next
                    // to our run shortens the lender's run at that edge.
                    foreach (var (rs, re) in ourRuns.OrderByDescending(x => x.endIdx - x.startIdx))
                    {
                        for (int s = re + 1; s < matrix.SlotAssignment.Length && needed2 > 0; s++)
                            if (!TryTake(s)) break;
                        for (int s = rs - 1; s >= 0 && needed2 > 0; s--)
                            if (!TryTake(s)) break;
                        if (needed2 <= 0) break;
                    }
                }

                // A row that is still short loses every slot. The hints stay as they were, and no
                // work is given back to the row.
                if (painted + extended < matrix.Rows[ti].MinChunkSlots)
                {
                    EngineTrace.Log("MINENF", $"[{matrix.Rows[ti].Profile.DisplayName}] {painted + extended} slots still < min {matrix.Rows[ti].MinChunkSlots} — CLEARED all assignments");
                    for (int s = 0; s < matrix.SlotAssignment.Length; s++)
                    {
                        if (matrix.SlotAssignment[s] == ti)
                            matrix.SlotAssignment[s] = -1;
                    }
                }
            }
        }

        /// <summary>
        /// Releases short runs (slivers) of a row that also owns a full-length run, when a
        /// neighbouring owner could take the slots. It only clears them; the absorb passes that
        /// both painters run afterwards are what hand the slots to the neighbour.
        /// </summary>
        private static void PruneSlivers(ScheduleMatrix matrix)
        {
            for (int ti = 0; ti < matrix.Rows.Count; ti++)
            {
                var runs = new List<(int start, int len)>();
                int runStart = -1;
                for (int s = 0; s <= matrix.SlotAssignment.Length; s++)
                {
                    bool painted = (s < matrix.SlotAssignment.Length && matrix.SlotAssignment[s] == ti);
                    if (painted && runStart < 0) runStart = s;
                    else if (!painted && runStart >= 0) { runs.Add((runStart, s - runStart)); runStart = -1; }
                }
                // Rows with a single run, or without any run of MinChunkSlots length, are never
                // pruned, and full-length runs are never touched, so a pruned row always keeps
                // those runs.
                if (runs.Count < 2) continue;

                int minChunk = matrix.Rows[ti].MinChunkSlots;
                if (!runs.Any(run => run.len >= minChunk)) continue;

                // A sliver that cannot reach one of our min-size runs is kept, unless it is small
                // (<= max(2, minChunk/4) slots) and an adjacent target can image the whole run;
                // then it is released so that neighbor can adopt it.
                bool NeighborCoversRun(int start, int len, int self)
                {
                    int prev = (start - 1) >= 0 ? matrix.SlotAssignment[start - 1] : -1;
                    int next = (start + len) < matrix.SlotAssignment.Length ? matrix.SlotAssignment[start + len] : -1;
                    foreach (int cand in new[] { prev, next })
                    {
                        if (cand < 0 || cand == self) continue;
                        bool coversAll = true;
                        for (int s = start; s < start + len; s++)
                            if (!matrix.CanImage[cand][s]) { coversAll = false; break; }
                        if (coversAll) return true;
                    }
                    return false;
                }

                foreach (var run in runs)
                {
                    if (run.len >= minChunk) continue;

                    // bigCapable means some full-length run of this row has only free or own slots
                    // between it and this sliver. Such slivers skip the size test below and go
                    // straight to the neighbour test.
                    bool bigCapable = false;
                    foreach (var (bigStart, bigLen) in runs)
                    {
                        if (bigLen >= minChunk)
                        {
                            int lo2 = bigStart < run.start ? bigStart + bigLen : run.start + run.len;
                            int hi2 = bigStart < run.start ? run.start : bigStart;
                            bool blocked = false;
                            for (int s = lo2; s < hi2; s++)
                                if (matrix.SlotAssignment[s] >= 0 && matrix.SlotAssignment[s] != ti) { blocked = true; break; }
                            if (!blocked) { bigCapable = true; break; }
                        }
                    }

                    if (!bigCapable)
                    {
                        // Example cutoffs: MinChunkSlots 12 gives max(2, 3) = 3 slots, and
                        // MinChunkSlots 6 gives max(2, 1) = 2 slots.
                        int sliverCutoff = Math.Max(2, minChunk / 4);
                        if (run.len > sliverCutoff || !NeighborCoversRun(run.start, run.len, ti))
                            continue;
                    }

                    // A sliver is released only if the other row on its left can image its first
                    // slot, or the other row on its right can image its last slot. Only that one
                    // edge slot is checked; the later absorb passes test each slot before
                    // reassigning it.
                    bool absorbable = false;
                    int lo = run.start - 1, hi = run.start + run.len;
                    if (lo >= 0 && matrix.SlotAssignment[lo] >= 0 && matrix.SlotAssignment[lo] != ti)
                    {
                        int other = matrix.SlotAssignment[lo];
                        if (matrix.CanImage[other][run.start]) absorbable = true;
                    }
                    if (!absorbable && hi < matrix.SlotAssignment.Length && matrix.SlotAssignment[hi] >= 0 && matrix.SlotAssignment[hi] != ti)
                    {
                        int other = matrix.SlotAssignment[hi];
                        if (matrix.CanImage[other][run.start + run.len - 1]) absorbable = true;
                    }

                    if (absorbable)
                    {
                        EngineTrace.Log("PRUNE", $"[{matrix.Rows[ti].Profile.DisplayName}] pruned sliver slots {run.start}–{run.start+run.len-1} ({run.len} < min {minChunk})");
                        for (int s = run.start; s < run.start + run.len; s++)
                        {
                            matrix.SlotAssignment[s] = -1;
                            matrix.SlotWorkHint[s] = SlotWorkType.Any;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Merges A-B-A patterns of three back-to-back runs so that A becomes one run: A takes as
        /// many slots after its first run as its third run had, and B moves to the end of the span.
        /// Example: A 10–13, B 14–15, A 16–21 becomes A 10–19, B 20–21. Only SlotAssignment
        /// changes; hints and tier values stay with their slots. After each merge the runs are
        /// rebuilt, for at most 20 passes.
        /// </summary>
        private static void DefragmentSlots(ScheduleMatrix matrix)
        {
            bool swapped = true;
            int passes = 0;
            while (swapped && passes++ < 20)
            {
                swapped = false;
                // The run list holds only assigned stretches, because a free stretch just closes
                // the run before it. Neighbours in this list may therefore be separated by gaps,
                // which the start and end checks below rule out.
                var runs = new List<(int ti, int startIdx, int endIdx)>();
                int runTarget = -2;
                int runStart = 0;
                for (int s = 0; s <= matrix.Slots.Count; s++)
                {
                    int assigned = s < matrix.Slots.Count ? matrix.SlotAssignment[s] : -2;
                    if (assigned != runTarget)
                    {
                        if (runTarget >= 0) runs.Add((runTarget, runStart, s - 1));
                        runTarget = assigned;
                        runStart = s;
                    }
                }

                // Only the first A-B-A triple whose runs touch end to end is merged in a pass; the
                // loop then breaks so the runs are rebuilt from the new assignment.
                for (int r = 0; r + 2 < runs.Count; r++)
                {
                    if (runs[r].ti != runs[r + 2].ti) continue;
                    if (runs[r].ti < 0) continue;
                    if (runs[r + 1].ti < 0) continue;
                    if (runs[r].endIdx + 1 != runs[r + 1].startIdx) continue;
                    if (runs[r + 1].endIdx + 1 != runs[r + 2].startIdx) continue;

                    int tiA = runs[r].ti;
                    int tiB = runs[r + 1].ti;
                    int bStart = runs[r + 1].startIdx, bEnd = runs[r + 1].endIdx;
                    int cStart = runs[r + 2].startIdx, cEnd = runs[r + 2].endIdx;
                    int bLen = bEnd - bStart + 1;
                    int cLen = cEnd - cStart + 1;

                    // Slots new to A all lie in B's old run, and slots new to B all lie in the old
                    // third run. So every slot of B's run must be usable by A, and every slot of
                    // the third run usable by B. The checks use UsableSlot, which already accounts
                    // for tiers with work.
                    bool bUsableInA = true, cUsableInB = true;
                    for (int s = bStart; s <= bEnd && bUsableInA; s++)
                        if (!matrix.Rows[tiA].UsableSlot[s]) bUsableInA = false;
                    for (int s = cStart; s <= cEnd && cUsableInB; s++)
                        if (!matrix.Rows[tiB].UsableSlot[s]) cUsableInB = false;

                    if (!bUsableInA || !cUsableInB)
                    {
                        EngineTrace.Log("DEFRAG", $"A-B-A swap REJECTED: [{matrix.Rows[tiA].Profile.DisplayName}]/[{matrix.Rows[tiB].Profile.DisplayName}] at slots {bStart}–{cEnd} — tier-aware usability fails");
                        continue;
                    }
                    EngineTrace.Log("DEFRAG", $"A-B-A merge: [{matrix.Rows[tiA].Profile.DisplayName}] absorbs slots {bStart}–{bStart+cLen-1}, [{matrix.Rows[tiB].Profile.DisplayName}] moves to {bStart+cLen}–{bStart+cLen+bLen-1}");

                    int newStart = bStart;
                    for (int s = newStart; s < newStart + cLen; s++)
                        matrix.SlotAssignment[s] = tiA;
                    for (int s = newStart + cLen; s < newStart + cLen + bLen; s++)
                        matrix.SlotAssignment[s] = tiB;

                    swapped = true;
                    break;
                }
            }
        }

        // ═══════════════════════════════════════════════════════════
        // PAINTING (CHUNK) — shared
        // ═══════════════════════════════════════════════════════════

        private static void PaintChunks(
            ScheduleMatrix matrix, TargetRow row,
            Func<int, bool> slotFilter, SlotWorkType workHint, double maxWorkSec)
        {
            // Paints up to maxWorkSec of the row into free runs chosen by slotFilter, and
            // decrements the row's work by what it paints according to workHint.
            var runs = FindContiguousRuns(matrix, row, slotFilter);

            double remaining = maxWorkSec;
            int ri = row.RowIndex;

            // Runs touching a slot the row already owns come first, so new painting extends
            // existing blocks; after that, longer runs come first. Adjacency is judged before any
            // painting. List.Sort is not stable, so equal runs can come in any order.
            runs.Sort((a, b) =>
            {
                bool aAdj = (a.start > 0 && matrix.SlotAssignment[a.start - 1] == ri) ||
                            (a.start + a.len < matrix.SlotAssignment.Length && matrix.SlotAssignment[a.start + a.len] == ri);
                bool bAdj = (b.start > 0 && matrix.SlotAssignment[b.start - 1] == ri) ||
                            (b.start + b.len < matrix.SlotAssignment.Length && matrix.SlotAssignment[b.start + b.len] == ri);
                if (aAdj != bAdj) return aAdj ? -1 : 1;
                return b.len.CompareTo(a.len);
            });

            foreach (var (start, len) in runs)
            {
                if (remaining <= 0) break;

                bool adjacentToOurs = (start > 0 && matrix.SlotAssignment[start - 1] == ri) ||
                                     (start + len < matrix.SlotAssignment.Length && matrix.SlotAssignment[start + len] == ri);
                // A detached run shorter than MinChunkSlots is skipped once the row already owns
                // MinChunkSlots slots, so a row that has met its minimum is not spread into short
                // pieces. A row still under its minimum may take such a run.
                if (!adjacentToOurs && len < row.MinChunkSlots)
                {
                    int assignedSlots = 0;
                    for (int i = 0; i < matrix.SlotAssignment.Length; i++)
                        if (matrix.SlotAssignment[i] == ri) assignedSlots++;
                    if (assignedSlots >= row.MinChunkSlots)
                    {
                        EngineTrace.Log("CHUNK", $"[{row.Profile.DisplayName}] skipped run {start}–{start+len-1} ({len} < min {row.MinChunkSlots}, target already has {assignedSlots} slots)");
                        continue;
                    }
                }

                // Slots are rounded up from the work left, so the last chunk can overshoot: 1000 s
                // left paints 4 slots, remaining becomes -200, and the loop ends. A run long
                // enough for a full minimum is painted at least MinChunkSlots long when both the
                // budget and what is left of it reach MinChunkSec. Painting always starts at the
                // run's first slot.
                int slotsNeeded = (int)Math.Ceiling(remaining / 300.0);
                int slotsToPaint = Math.Min(len, slotsNeeded);
                if (slotsToPaint < row.MinChunkSlots && len >= row.MinChunkSlots && maxWorkSec >= row.MinChunkSec && remaining >= row.MinChunkSec)
                    slotsToPaint = row.MinChunkSlots;

                for (int i = 0; i < slotsToPaint && i < len; i++)
                {
                    int s = start + i;
                    matrix.SlotAssignment[s] = row.RowIndex;
                    matrix.SlotWorkHint[s] = workHint;
                }
                EngineTrace.Log("CHUNK", $"[{row.Profile.DisplayName}] painted slots {start}–{start+slotsToPaint-1} ({slotsToPaint} of run len {len})");

                double paintedSec = slotsToPaint * 300.0;
                remaining -= paintedSec;
                DecrementWork(row, paintedSec, workHint);
            }
        }

        /// <summary>
        /// Splits the slot range into maximal stretches where slotFilter is true, as (start,
        /// length) pairs in time order. The final check closes a stretch that reaches the last
        /// slot.
        /// </summary>
        private static List<(int start, int len)> FindContiguousRuns(
            ScheduleMatrix matrix, TargetRow row, Func<int, bool> slotFilter)
        {
            var runs = new List<(int start, int len)>();
            int runStart = -1;
            for (int s = 0; s < matrix.Slots.Count; s++)
            {
                if (slotFilter(s))
                {
                    if (runStart < 0) runStart = s;
                }
                else if (runStart >= 0)
                {
                    runs.Add((runStart, s - runStart));
                    runStart = -1;
                }
            }
            if (runStart >= 0)
                runs.Add((runStart, matrix.Slots.Count - runStart));

            return runs;
        }

        /// <summary>
        /// Takes sec seconds off the row's LA and non-LA work according to the hint. LaPreferred
        /// takes LA first and the rest from non-LA, and NonLaPreferred does the reverse. Any splits
        /// by the current ratio: TotalWorkSec 3600 with 1200 s LA gives laFrac 1/3, so 300 s
        /// removes 100 s of LA and 200 s of non-LA. Overflow and proportional results are clamped
        /// at 0, and with no total work Any changes nothing.
        /// </summary>
        private static void DecrementWork(TargetRow row, double sec, SlotWorkType hint)
        {
            if (hint == SlotWorkType.LaPreferred)
            {
                double la = Math.Min(sec, row.RemainingLaSec);
                row.RemainingLaSec -= la;
                row.RemainingNonLaSec = Math.Max(0, row.RemainingNonLaSec - (sec - la));
            }
            else if (hint == SlotWorkType.NonLaPreferred)
            {
                double nonLa = Math.Min(sec, row.RemainingNonLaSec);
                row.RemainingNonLaSec -= nonLa;
                row.RemainingLaSec = Math.Max(0, row.RemainingLaSec - (sec - nonLa));
            }
            else
            {
                double total = row.TotalWorkSec;
                if (total > 0)
                {
                    double laFrac = row.RemainingLaSec / total;
                    row.RemainingLaSec = Math.Max(0, row.RemainingLaSec - sec * laFrac);
                    row.RemainingNonLaSec = Math.Max(0, row.RemainingNonLaSec - sec * (1.0 - laFrac));
                }
            }
        }

        /// <summary>
        /// True when the row can image some free slot, restricted to moon-down slots when
        /// moonDownOnly is set.
        /// </summary>
        private static bool HasUnpaintedSlots(ScheduleMatrix matrix, TargetRow row, bool moonDownOnly)
        {
            int rowIdx = row.RowIndex;
            for (int s = 0; s < matrix.Slots.Count; s++)
            {
                if (matrix.SlotAssignment[s] >= 0 || !matrix.CanImage[rowIdx][s]) continue;
                if (moonDownOnly && !matrix.MoonDown[s]) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when some moon-up slot is in the row's UsableSlot mask, which requires a tier with
        /// work that is allowed there. Whether the slot is free is not checked.
        /// </summary>
        private static bool HasMoonSafeMoonUpSlots(ScheduleMatrix matrix, TargetRow row)
        {
            for (int s = 0; s < matrix.Slots.Count; s++)
                if (!matrix.MoonDown[s] && row.UsableSlot[s]) return true;
            return false;
        }

        // ═══════════════════════════════════════════════════════════
        // PHASE 3: WALK-TO-LOG
        // ═══════════════════════════════════════════════════════════

        public static List<SimLogEntry> WalkToLog(
            ScheduleMatrix matrix,
            ScheduleSessionState state,
            TimeZoneInfo tz,
            Func<TargetProfile, (bool dither, int interval, bool moonAvoidOn, int moonAvoidSep, double ditherPx)> settingsFunc,
            List<SortCriteria>? sortChain = null,
            bool bonusEnabled = true)
        {
            // Replays the painted slots as a timed command log. Time moves by exposure lengths, so
            // one exposure can run into the next slot, and that later slot's owner decides whether
            // the target keeps going. Profile AllocatedSec, the session state and, through
            // fallback reassignment, SlotAssignment are updated along the way.
            EngineTrace.Section("WALK TO LOG");

            var log = new List<SimLogEntry>();
            var blueBrush = new SolidColorBrush(Color.FromRgb(79, 195, 247));
            var orangeBrush = new SolidColorBrush(Color.FromRgb(255, 183, 77));
            var grayBrush = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));
            var greenBrush = new SolidColorBrush(Color.FromRgb(0x4D, 0xB6, 0xAC));
            var purpleBrush = new SolidColorBrush(Color.FromRgb(0xCE, 0x93, 0xD8));
            var yellowBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x02));
            var lightGreenBrush = new SolidColorBrush(Color.FromRgb(0x81, 0xC7, 0x84));
            var grayTextBrush = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66));

            // The sort columns are for display only. Each of the first four criteria ranks all
            // non-filtered rows on its own key, not chained, and the row's 1-based place is
            // stored. Example: under DefaultSortChain, Sort1 is the row's place by peak altitude
            // alone. Filtered rows, and criteria beyond the chain's length, show blank.
            var ranked = matrix.Rows.Where(r => !r.PreFiltered).ToList();
            var sortChainEffective = sortChain ?? DefaultSortChain;
            var sortRankByRow = new Dictionary<int, string[]>();
            foreach (var row in matrix.Rows)
            {
                var cols = new string[4];
                for (int c = 0; c < 4; c++)
                {
                    if (c >= sortChainEffective.Count || row.PreFiltered) { cols[c] = ""; continue; }
                    var crit = sortChainEffective[c];
                    Func<TargetRow, double> keySelect = crit switch
                    {
                        SortCriteria.SettingSoonest => r => r.LastUsableSlot,
                        SortCriteria.Constrained => r => r.IsConstrained ? 0.0 : 1.0,
                        SortCriteria.MostRemainingWork => r => -r.TotalWorkSec,
                        SortCriteria.MostLaWork => r => -r.RemainingLaSec,
                        SortCriteria.LowestPeakAltitude => r => r.PeakAltitude,
                        SortCriteria.MosaicGroup => r => r.Profile.Project.Id,
                        SortCriteria.UserPriority => r => r.UserPriorityIndex,
                        _ => r => 0.0,
                    };
                    var sortedForKey = ranked.OrderBy(keySelect).ToList();
                    int idx = sortedForKey.IndexOf(row);
                    cols[c] = idx >= 0 ? $"{idx + 1}" : "";
                }
                sortRankByRow[row.RowIndex] = cols;
            }

            // Without any usable slot the log stays empty, with no Start or End entries.
            if (matrix.FirstUsableSlot < 0)
                return log;

            // Session start
            var sessionStart = matrix.Slots[matrix.FirstUsableSlot].UtcStart;
            // The session runs from the start of the first usable slot to the end of the last one,
            // 300 s after its start. Exposures must start before nightEnd, and only one may run
            // past it.
            var nightEnd = matrix.Slots[matrix.LastUsableSlot].UtcStart.AddSeconds(300);
            var sessionStartLocal = TimeZoneInfo.ConvertTimeFromUtc(sessionStart, tz);
            log.Add(new SimLogEntry
            {
                Command = "Start",
                Time = sessionStartLocal.ToString("HH:mm"),
                Target = $"Session start — {sessionStartLocal:ddd MMM d, yyyy}",
                RowColor = blueBrush,
                SlotIndex = matrix.FirstUsableSlot,
                UtcTime = sessionStart,
            });

            // Walk state: lastTarget, lastFilter, currentPanel and ditherCounter drive the Slew,
            // Filter, panel-slew and Dither entries. bonusActive records that the single
            // end-of-night overrun has been used, and the lastEmitted fields hold the last
            // exposure set for the bonus fallback.
            DateTime currentTime = sessionStart;
            TargetProfile? lastTarget = null;
            string? lastFilter = null;
            string? currentPanel = null;
            int ditherCounter = 0;
            bool emittedDarkStart = false;
            bool emittedDarkEnd = false;
            bool bonusActive = false;

            var lastEmittedExpEs = (ExposureSet?)null;
            string lastEmittedExpPanel = "";
            int lastEmittedExpPanelIndex = -1;
            int lastRowIdx = -1;
            var idleStart = DateTime.MinValue;

            for (int slot = matrix.FirstUsableSlot; slot <= matrix.LastUsableSlot; slot++)
            {
                int rowIdx = matrix.SlotAssignment[slot];
                var slotUtc = matrix.Slots[slot].UtcStart;
                var slotUtcEnd = slotUtc.AddSeconds(300);

                // An exposure that ran past the slot start keeps currentTime later; otherwise time
                // jumps to the slot start, which is how free slots move the clock forward.
                if (currentTime < slotUtc) currentTime = slotUtc;

                // Free slots are skipped. The first free slot after an owned one records where
                // idle time began; free slots at the very start record nothing, since lastRowIdx
                // starts at -1.
                if (rowIdx < 0)
                {
                    if (lastRowIdx >= 0)
                    {
                        idleStart = currentTime;
                        lastRowIdx = -1;
                    }
                    continue;
                }

                // Back on an owned slot after idling, a Wait entry is written when the idle
                // stretch lasted 5 minutes or more. Example: the last sub ends at 22:05 and slots
                // 22:05–22:15 are free, so at the 22:20 slot the log shows 15 min idle.
                if (lastRowIdx < 0 && idleStart > DateTime.MinValue)
                {
                    var idleDur = currentTime - idleStart;
                    var idleMins = idleDur.TotalMinutes;
                    if (idleMins >= 5)
                    {
                        var idleStartLocal = TimeZoneInfo.ConvertTimeFromUtc(idleStart, tz);
                        var idleEndLocal = TimeZoneInfo.ConvertTimeFromUtc(currentTime, tz);
                        log.Add(new SimLogEntry
                        {
                            Command = "Wait",
                            Time = $"{idleStartLocal:HH:mm}–{idleEndLocal:HH:mm}",
                            Target = $"Idle ({idleMins:F0} min)",
                            RowColor = grayTextBrush,
                            SlotIndex = slot,
                            UtcTime = idleStart,
                        });
                    }
                }
                lastRowIdx = rowIdx;

                var row = matrix.Rows[rowIdx];
                var prof = row.Profile;
                var proj = prof.Project;
                var (ditherOn, ditherInterval, moonAvoidOn, moonAvoidSep, ditherPx) = settingsFunc(prof);

                // Entry probe: when the target changes, the exposure picker is asked whether
                // anything can be shot at this slot. If not, the rest of this row's run is probed
                // slot by slot for the first workable slot. The target's FilterCycle entry is
                // cleared before each probe and again after the search.
                if (prof != lastTarget)
                {
                    var panelsFilter = prof.PanelIndex.HasValue ? new HashSet<int> { prof.PanelIndex.Value } : null;

                    var (probeEs, _, _) = SimulatorPanel.PickExposureSetShared(
                        prof, slot, matrix.Slots, state, (ditherOn, ditherInterval, moonAvoidOn, moonAvoidSep, ditherPx), panelsFilter, false, null);
                    if (probeEs == null)
                    {
                        EngineTrace.Log("WALK-PROBE", $"[{prof.DisplayName}] entry probe FAILED at slot {slot} — no usable filter");
                        int runEnd = slot;
                        for (int s = slot + 1; s <= matrix.LastUsableSlot; s++)
                        {
                            if (matrix.SlotAssignment[s] != rowIdx) break;
                            runEnd = s;
                        }

                        int firstViable = -1;
                        for (int s = slot + 1; s <= runEnd; s++)
                        {
                            state.FilterCycle.Remove(prof);
                            var (viableEs, _, _) = SimulatorPanel.PickExposureSetShared(
                                prof, s, matrix.Slots, state, (ditherOn, ditherInterval, moonAvoidOn, moonAvoidSep, ditherPx),
                                prof.PanelIndex.HasValue ? new HashSet<int> { prof.PanelIndex.Value } : null, false, null);
                            if (viableEs != null) { firstViable = s; break; }
                        }
                        state.FilterCycle.Remove(prof);

                        // Slots from here up to the first workable one, or through the whole run
                        // if none is found, are offered to a fallback row.
                        int reassignEnd = firstViable >= 0 ? firstViable : (runEnd + 1);

                        // The fallback is the lowest-index other row that can image this slot and
                        // gets a non-null probe; its PreFiltered flag and remaining work are not
                        // consulted.
                        int fallbackRow = -1;
                        for (int ri = 0; ri < matrix.Rows.Count; ri++)
                        {
                            if (ri == rowIdx) continue;
                            if (!matrix.CanImage[ri][slot]) continue;
                            var candProf = matrix.Rows[ri].Profile;
                            var (candDither, candInt, candMoonOn, candMoonSep, candPx) = settingsFunc(candProf);
                            var candPanels = candProf.PanelIndex.HasValue ? new HashSet<int> { candProf.PanelIndex.Value } : null;
                            var (probeRes, _, _) = SimulatorPanel.PickExposureSetShared(
                                candProf, slot, matrix.Slots, state, (candDither, candInt, candMoonOn, candMoonSep, candPx), candPanels, false, null);
                            if (probeRes != null) { fallbackRow = ri; break; }
                        }

                        if (fallbackRow >= 0)
                        {
                            EngineTrace.Log("WALK-REASSIGN", $"[{prof.DisplayName}] slots {slot}–{reassignEnd-1} → [{matrix.Rows[fallbackRow].Profile.DisplayName}] (firstViable={(firstViable >= 0 ? firstViable.ToString() : "none")}, runEnd={runEnd})");
                            // Reassignment rewrites SlotAssignment, so later slots in the loop see
                            // the fallback as their owner. With no fallback the original target
                            // stays, and its slot may end at the first failed pick.
                            for (int s = slot; s < reassignEnd; s++)
                                matrix.SlotAssignment[s] = fallbackRow;
                            rowIdx = fallbackRow;
                            row = matrix.Rows[rowIdx];
                            prof = row.Profile;
                            proj = prof.Project;
                            (ditherOn, ditherInterval, moonAvoidOn, moonAvoidSep, ditherPx) = settingsFunc(prof);
                        }
                        else
                        {
                            EngineTrace.Log("WALK-REASSIGN", $"[{prof.DisplayName}] no fallback target found at slot {slot}");
                        }
                    }
                    state.FilterCycle.Remove(prof);
                }

                // Tested again because a fallback can be the target already being imaged, in which
                // case no new Slew is written.
                if (prof != lastTarget)
                {
                    EmitDarkness(log, matrix, tz, slot, ref emittedDarkStart, ref emittedDarkEnd, blueBrush);

                    double slewRa, slewDec;
                    if (prof.PanelIndex.HasValue)
                    {
                        (slewRa, slewDec) = ResolvePanelCoords(proj, prof.PanelIndex.Value);
                    }
                    else
                    {
                        slewRa = proj.RaHours; slewDec = proj.DecDegrees;
                    }

                    var slewTime = TimeZoneInfo.ConvertTimeFromUtc(currentTime, tz);
                    {
                        EngineTrace.Log("WALK-SLEW", $"→ [{prof.DisplayName}] at slot {slot} ({slewTime:HH:mm} local)");
                        log.Add(new SimLogEntry
                        {
                            Command = "Slew",
                            Time = slewTime.ToString("HH:mm"),
                            Target = prof.DisplayName,
                            Rotation = $"{proj.RotationDeg:F1}°",
                            RA = FormatRa(slewRa),
                            DEC = FormatDec(slewDec),
                            RowColor = orangeBrush,
                            SlotIndex = slot,
                            UtcTime = currentTime,
                        });
                    }

                    lastTarget = prof;
                    lastFilter = null;
                    currentPanel = null;
                    ditherCounter = 0;
                    state.FilterCycle.Remove(prof);

                    // For a profile covering a whole mosaic, the per-panel time for this profile
                    // restarts at 0 on every new visit.
                    if (proj.Panels.Count > 1 && !prof.PanelIndex.HasValue)
                    {
                        foreach (var key in state.PanelTimeOnTarget.Keys.Where(k => k.Item1 == prof).ToList())
                            state.PanelTimeOnTarget[key] = 0;
                    }
                }

                // Shoots exposures until the slot ends or the night ends. currentTime starts at or
                // after the slot start and grows by each exposure's length, so colIdx, the slot
                // holding currentTime, may already be past slot.
                while (currentTime < slotUtcEnd && currentTime < nightEnd)
                {
                    int colIdx = GetSlotIndexStatic(currentTime, matrix.Slots);
                    if (colIdx > slot)
                    {
                        int ownerAtCurrent = colIdx < matrix.SlotAssignment.Length ? matrix.SlotAssignment[colIdx] : -1;
                        // Time that has spilled into a later slot owned by another row ends this
                        // target's turn, whether or not it is in the middle of a filter cycle; the
                        // mid-cycle case is only logged.
                        if (ownerAtCurrent != rowIdx)
                        {
                            if (!state.FilterCycle.TryGetValue(prof, out var cycleState) || cycleState.Item3 <= 0)
                                break;
                            EngineTrace.Log("WALK-BREAK", $"[{prof.DisplayName}] leaving at slot {colIdx} mid-cycle ({cycleState.Item1} sub {cycleState.Item3}) — next slot owned by row {ownerAtCurrent}");
                            break;
                        }
                    }

                    EmitDarkness(log, matrix, tz, colIdx, ref emittedDarkStart, ref emittedDarkEnd, blueBrush);

                    HashSet<int>? pickPanels = prof.PanelIndex.HasValue ? new HashSet<int> { prof.PanelIndex.Value } : null;
                    // For a whole-mosaic profile already on a panel: if the time left in this
                    // row's run, up to the next slot owned by another row or to night end, is
                    // under the project's minimum visit (1 h by default), picking is restricted to
                    // the current panel. The set holds that panel's position in the panel list
                    // sorted by PanelIndex, found by matching its label P<index+1>.
                    if (pickPanels == null && proj.Panels.Count > 1 && currentPanel != null)
                    {
                        var remainingInWindow = (nightEnd - currentTime).TotalSeconds;
                        double runEnd = remainingInWindow;
                        for (int s = colIdx + 1; s < matrix.SlotAssignment.Length; s++)
                        {
                            if (matrix.SlotAssignment[s] != rowIdx)
                            {
                                runEnd = Math.Min(runEnd, (matrix.Slots[s].UtcStart - currentTime).TotalSeconds);
                                break;
                            }
                        }
                        double minVisit = (proj.MinTimeOnTargetHrs ?? 1.0) * 3600;
                        if (runEnd < minVisit)
                        {
                            var bestPanelIdx = proj.Panels
                                .OrderBy(p => p.PanelIndex)
                                .ToList()
                                .FindIndex(p => $"P{p.PanelIndex+1}" == currentPanel);
                            if (bestPanelIdx >= 0)
                                pickPanels = new HashSet<int> { bestPanelIdx };
                        }
                    }

                    // runLen is 300 s for each consecutive owned slot after slot (not after
                    // colIdx). The picker gets the time left in the current slot plus this amount:
                    // 120 s left and 3 more owned slots give 1020 s.
                    double runLen = 0;
                    for (int s = slot + 1; s <= matrix.LastUsableSlot; s++)
                    {
                        if (matrix.SlotAssignment[s] != rowIdx) break;
                        runLen += 300;
                    }
                    double rowContinuity = runLen;

                    var (pick, pick2, newCyclePanel) = SimulatorPanel.PickExposureSetShared(
                        prof, colIdx, matrix.Slots, state,
                        (ditherOn, ditherInterval, moonAvoidOn, moonAvoidSep, ditherPx), pickPanels,
                        false, Math.Max(0, (slotUtcEnd - currentTime).TotalSeconds) + rowContinuity);

                    // With bonus enabled and no regular pick, the last emitted exposure set is
                    // reused when it has no moon avoidance or is moon-safe at this slot. Otherwise
                    // the picker is called again with its boolean argument set to true.
                    if (pick == null && bonusEnabled)
                    {
                        if (lastEmittedExpEs != null)
                        {
                            TimeSlot? atCol = colIdx >= 0 && colIdx < matrix.Slots.Count ? matrix.Slots[colIdx] : null;
                            var sepAtCol = colIdx >= 0 && colIdx < prof.MoonSepPerSlot.Length ? prof.MoonSepPerSlot[colIdx] : 0;
                            if (!SimulatorPanel.HasMoonAvoidance(lastEmittedExpEs) ||
                                (atCol != null && SimulatorPanel.IsExposureSetMoonSafe(lastEmittedExpEs, atCol, sepAtCol, prof.Constraints)))
                            {
                                pick = lastEmittedExpEs; pick2 = lastEmittedExpPanel; newCyclePanel = lastEmittedExpPanelIndex;
                            }
                        }
                        if (pick == null)
                        {
                            (pick, pick2, newCyclePanel) = SimulatorPanel.PickExposureSetShared(
                                prof, colIdx, matrix.Slots, state,
                                (ditherOn, ditherInterval, moonAvoidOn, moonAvoidSep, ditherPx), pickPanels,
                                true, Math.Max(0, (slotUtcEnd - currentTime).TotalSeconds) + rowContinuity);
                            EngineTrace.Log("WALK-BONUS", $"[{prof.DisplayName}] slot {colIdx}: main pick failed, bonus pick={pick?.Filter?.Name ?? "null"}");
                        }
                    }

                    // With no exposure at all, this slot's work ends; the next slot's start then
                    // moves the clock on.
                    if (pick == null)
                    {
                        EngineTrace.Log("WALK-NOPICK", $"[{prof.DisplayName}] slot {colIdx}: no exposure available — leaving slot");
                        break;
                    }

                    var es = pick;
                    // The first exposure that would end after nightEnd is still taken and sets
                    // bonusActive. bonusActive is never reset, so every later exposure that would
                    // overrun ends the work in its slot instead, and the night gets one overrun in
                    // total.
                    if (currentTime.AddSeconds(es.ExposureLengthSec) > nightEnd)
                    {
                        if (bonusActive)
                        {
                            EngineTrace.Log("WALK-NIGHTEND", $"[{prof.DisplayName}] {es.Filter?.Name} won't fit before night end ({currentTime:HH:mm:ss} +{es.ExposureLengthSec}s > {nightEnd:HH:mm:ss})");
                            break;
                        }
                        bonusActive = true;
                        EngineTrace.Log("WALK-GRACE", $"[{prof.DisplayName}] {es.Filter?.Name} exceeds night end by {(currentTime.AddSeconds(es.ExposureLengthSec) - nightEnd).TotalSeconds:F0}s — end-of-night grace, taking final sub");
                    }

                    string filterDisplay = es.Filter?.Name ?? "—";
                    string panelLabel = pick2;
                    bool hasMultiplePanels = proj.Panels.Count > 1;

                    var (slewRa, slewDec) = ResolvePanelCoords(proj, newCyclePanel);

                    // A panel change within the same target writes a panel Slew and restarts
                    // dither counting. The first panel chosen after a target Slew writes none,
                    // since currentPanel was reset to null.
                    if (hasMultiplePanels && currentPanel != null && panelLabel != currentPanel)
                    {
                        log.Add(new SimLogEntry
                        {
                            Command = "Slew",
                            Time = TimeZoneInfo.ConvertTimeFromUtc(currentTime, tz).ToString("HH:mm"),
                            Target = prof.DisplayName + " → " + panelLabel,
                            Rotation = $"{proj.RotationDeg:F1}°",
                            RA = FormatRa(slewRa),
                            DEC = FormatDec(slewDec),
                            RowColor = yellowBrush,
                            SlotIndex = colIdx,
                            UtcTime = currentTime,
                        });
                        ditherCounter = 0;
                    }
                    currentPanel = panelLabel;

                    if (filterDisplay != lastFilter)
                    {
                        log.Add(new SimLogEntry
                        {
                            Command = "Filter",
                            Time = TimeZoneInfo.ConvertTimeFromUtc(currentTime, tz).ToString("HH:mm"),
                            Target = prof.DisplayName,
                            Filter = filterDisplay,
                            RowColor = greenBrush,
                            SlotIndex = colIdx,
                            UtcTime = currentTime,
                        });
                        lastFilter = filterDisplay;
                        ditherCounter = 0;
                    }

                    // An exposure set with no remaining planned time is logged as Bonus instead of
                    // Image. Both count as subs in the End summary and in Validate.
                    bool inBonus = state.RemainingForEs(es) <= 0;
                    string cmdType = inBonus ? "Bonus" : "Image";
                    var cmdColor = inBonus ? lightGreenBrush : grayBrush;

                    int subNum = state.NextSub(prof);
                    string binStr = es.BinningX != es.BinningY ? $"{es.BinningX}×{es.BinningY}" : $"{es.BinningX}";

                    // Altitude, moon separation and darkness come from the slot holding
                    // currentTime. They read as 0 or false when that index falls outside the
                    // arrays.
                    double colAlt = colIdx >= 0 && colIdx < prof.AltitudePerSlot.Length ? prof.AltitudePerSlot[colIdx] : 0;
                    double colMoonSep = colIdx >= 0 && colIdx < prof.MoonSepPerSlot.Length ? prof.MoonSepPerSlot[colIdx] : 0;
                    bool colDark = colIdx >= 0 && colIdx < matrix.Slots.Count && matrix.Slots[colIdx].SunAltDeg < prof.Constraints.SunAltitudeThreshold;
                    bool colMoonOk = false;
                    double moonAvoidSepForRow = 0;
                    if (colIdx >= 0 && colIdx < matrix.Slots.Count)
                    {
                        var slotInfo = matrix.Slots[colIdx];
                        colMoonOk = SimulatorPanel.IsExposureSetMoonSafe(es, slotInfo, colMoonSep, prof.Constraints);
                        moonAvoidSepForRow = AstroCalculator.RequiredMoonSeparation(slotInfo.UtcStart, slotInfo.MoonAltDeg, prof.Constraints);
                    }
                    else colMoonOk = matrix.MoonSafe[rowIdx][colIdx >= 0 ? colIdx : 0];
                    bool hasMoonAvoid = SimulatorPanel.HasMoonAvoidance(es);
                    bool colMoonSafe = !hasMoonAvoid || colMoonOk;
                    string profileName = "", acceptedProfiles = "";
                    if (colIdx >= 0 && colIdx < matrix.Slots.Count)
                    {
                        var slotInfo = matrix.Slots[colIdx];
                        profileName = SimulatorPanel.GetFilterProfileName(es);
                        acceptedProfiles = SimulatorPanel.GetAcceptedProfiles(es, slotInfo, colMoonSep, proj);
                    }

                    log.Add(new SimLogEntry
                    {
                        Command = cmdType,
                        Time = TimeZoneInfo.ConvertTimeFromUtc(currentTime, tz).ToString("HH:mm"),
                        Target = prof.DisplayName,
                        Panel = panelLabel,
                        SubNum = $"#{subNum}",
                        Filter = filterDisplay,
                        Exposure = $"{es.ExposureLengthSec:F0}s",
                        Gain = $"{es.Gain}",
                        Offset = $"{es.Offset}",
                        Bin = binStr,
                        ReadoutMode = $"{proj.Camera?.ReadoutModeIndex(es.ReadoutMode) ?? 0}",
                        Rotation = $"{proj.RotationDeg:F1}°",
                        RA = FormatRa(slewRa),
                        DEC = FormatDec(slewDec),
                        Sort1 = sortRankByRow.TryGetValue(rowIdx, out var sc) ? sc[0] : "",
                        Sort2 = sortRankByRow.TryGetValue(rowIdx, out var so2) ? so2[1] : "",
                        Sort3 = sortRankByRow.TryGetValue(rowIdx, out var so3) ? so3[2] : "",
                        Sort4 = sortRankByRow.TryGetValue(rowIdx, out var so4) ? so4[3] : "",
                        Altitude = $"{colAlt:F0}°",
                        MoonSep = $"{colMoonSep:F0}°",
                        MoonSafe = colMoonOk ? "Yes" : "No",
                        MoonAvoidSep = moonAvoidSepForRow > 0 ? $"{moonAvoidSepForRow:F0}°" : "—",
                        DarkSafe = colDark ? "Yes" : "No",
                        LaEnabled = hasMoonAvoid ? "Yes" : "—",
                        LaSafe = hasMoonAvoid ? (colMoonSafe ? "Yes" : "No") : "—",
                        FilterProfile = profileName,
                        AcceptedProfiles = acceptedProfiles,
                        RowColor = cmdColor,
                        SlotIndex = colIdx,
                        UtcTime = currentTime,
                    });

                    // Time and session state advance only after the entry is written, so the entry
                    // carries the exposure's start time. The profile's AllocatedSec is copied from
                    // the state's running total.
                    currentTime = currentTime.AddSeconds(es.ExposureLengthSec);
                    state.RecordExposure(prof, es);
                    prof.AllocatedSec = state.AllocatedSec.GetValueOrDefault(prof, 0.0);

                    lastEmittedExpEs = es;
                    lastEmittedExpPanel = panelLabel;
                    lastEmittedExpPanelIndex = newCyclePanel;

                    if (hasMultiplePanels && !string.IsNullOrEmpty(panelLabel))
                    {
                        state.PanelTimeOnTarget[(prof, panelLabel)] =
                            state.PanelTimeOnTarget.GetValueOrDefault((prof, panelLabel), 0.0) + es.ExposureLengthSec;
                    }

                    ditherCounter++;

                    // A Dither is written after every ditherInterval exposures on the same target,
                    // filter and panel, because each of those changes resets the counter. Its slot
                    // index is the slot where the last exposure ended.
                    if (ditherOn && ditherCounter >= ditherInterval)
                    {
                        int ditherSlot = GetSlotIndexStatic(currentTime, matrix.Slots);
                        log.Add(new SimLogEntry
                        {
                            Command = "Dither",
                            Time = TimeZoneInfo.ConvertTimeFromUtc(currentTime, tz).ToString("HH:mm"),
                            Target = prof.DisplayName,
                            RowColor = purpleBrush,
                            SlotIndex = ditherSlot,
                            UtcTime = currentTime,
                        });
                        ditherCounter = 0;
                    }
                }
            }

            // Darkness markers not yet written during the walk, for example when the last owned
            // slot comes before darkness ends, are appended here after the walk's entries.
            if (!emittedDarkStart && matrix.FirstDarkSlot >= 0)
            {
                var darkStart = matrix.Slots[matrix.FirstDarkSlot].UtcStart;
                var darkStartLocal = TimeZoneInfo.ConvertTimeFromUtc(darkStart, tz);
                log.Add(new SimLogEntry
                {
                    Command = "Info",
                    Time = darkStartLocal.ToString("HH:mm"),
                    Target = "Astronomical darkness begins",
                    RowColor = blueBrush,
                    SlotIndex = matrix.FirstDarkSlot,
                    UtcTime = darkStart,
                });
            }
            if (!emittedDarkEnd && matrix.LastDarkSlot >= 0)
            {
                var darkEnd = matrix.Slots[matrix.LastDarkSlot].UtcStart.AddMinutes(5);
                var darkEndLocal = TimeZoneInfo.ConvertTimeFromUtc(darkEnd, tz);
                log.Add(new SimLogEntry
                {
                    Command = "Info",
                    Time = darkEndLocal.ToString("HH:mm"),
                    Target = "Astronomical darkness ends",
                    RowColor = blueBrush,
                    SlotIndex = matrix.LastDarkSlot,
                    UtcTime = darkEnd,
                });
            }

            // The End time is capped at nightEnd, since the one allowed overrun can push
            // currentTime past it. Targets are counted as distinct Slew names without an arrow,
            // which leaves out panel slews.
            var sessionEnd = currentTime < nightEnd ? currentTime : nightEnd;
            var sessionEndLocal = TimeZoneInfo.ConvertTimeFromUtc(sessionEnd, tz);
            var totalMins = (sessionEnd - sessionStart).TotalMinutes;
            int subCount = log.Count(e => e.Command is "Image" or "Bonus");
            int targetCount = log.Where(e => e.Command == "Slew" && !e.Target.Contains("→")).Select(e => e.Target).Distinct().Count();
            log.Add(new SimLogEntry
            {
                Command = "End",
                Time = sessionEndLocal.ToString("HH:mm"),
                Target = $"Session end — {sessionEndLocal:ddd MMM d, yyyy} — {totalMins:F0} min, {subCount} subs, {targetCount} targets",
                RowColor = blueBrush,
                SlotIndex = matrix.LastUsableSlot,
                UtcTime = sessionEnd,
            });

            return log;
        }

        // ═══════════════════════════════════════════════════════════
        // HELPERS
        // ═══════════════════════════════════════════════════════════

        private static (double ra, double dec) ResolvePanelCoords(Project proj, int panelIdx)
        {
            // Returns the centre of the panel whose PanelIndex matches, or the project centre when
            // the index is negative or no panel matches.
            if (panelIdx >= 0)
            {
                var p = proj.Panels.FirstOrDefault(p => p.PanelIndex == panelIdx);
                if (p != null) return (p.RaHours, p.DecDegrees);
            }
            return (proj.RaHours, proj.DecDegrees);
        }

        /// <summary>
        /// Checks a painted matrix and its log and returns warnings, changing neither. Rows are
        /// matched to log entries by DisplayName, so two rows with the same name are treated as
        /// one.
        /// </summary>
        public static List<ScheduleWarning> Validate(
            ScheduleMatrix matrix,
            List<SimLogEntry> log)
        {
            var warnings = new List<ScheduleWarning>();
            int idleGapStart = -1;
            // An idle gap starts at the first free slot where some non-filtered imageable row
            // still has matching work: any work if the moon is down or the slot is moon-safe, only
            // non-lunar work otherwise. It ends at the next assigned slot, and its length counts
            // every slot in between. Gaps of 2 or more slots (10 min) raise an error, and a gap
            // still open at LastUsableSlot is not reported.
            for (int s = matrix.FirstUsableSlot; s <= matrix.LastUsableSlot; s++)
            {
                if (matrix.SlotAssignment[s] < 0)
                {
                    bool anyImageable = false;
                    for (int t = 0; t < matrix.Rows.Count; t++)
                    {
                        if (!matrix.CanImage[t][s]) continue;
                        var row = matrix.Rows[t];
                        if (row.PreFiltered) continue;
                        double displacementSec = matrix.MoonDown[s] || matrix.MoonSafe[t][s]
                            ? row.Profile.RemainingTotalSec
                            : row.Profile.RemainingNonLunarSec;
                        if (displacementSec > 0) { anyImageable = true; break; }
                    }
                    if (anyImageable && idleGapStart < 0) idleGapStart = s;
                }
                else if (idleGapStart >= 0)
                {
                    var gapMins = (s - idleGapStart) * 5;
                    if (gapMins >= 10)
                        warnings.Add(new ScheduleWarning
                        {
                            Severity = "error",
                            Message = $"IDLE-GAP: {gapMins:F0}min gap at slot {idleGapStart} with imageable targets",
                            UtcTime = matrix.Slots[idleGapStart].UtcStart,
                        });
                    idleGapStart = -1;
                }
            }

            // LA-UNSAFE: each Image or Bonus entry in a moon-up slot is checked against the
            // target's first moon-avoidance exposure set with the same filter name, using that
            // slot's moon separation.
            foreach (var entry in log.Where(e => e.Command == "Image" || e.Command == "Bonus"))
            {
                if (entry.SlotIndex >= 0 && entry.SlotIndex < matrix.Slots.Count && !matrix.MoonDown[entry.SlotIndex])
                {
                    var matchRow = matrix.Rows.FirstOrDefault(r => r.Profile.DisplayName == entry.Target);
                    if (matchRow != null)
                    {
                        var filterDef = matchRow.Profile.PanelIndex.HasValue
                            ? matchRow.Profile.Project.Panels.Where(p => p.PanelIndex == matchRow.Profile.PanelIndex.Value)
                            : matchRow.Profile.Project.Panels.AsEnumerable();
                        var ef = filterDef.SelectMany(p => p.ExposureSets)
                            .FirstOrDefault(es => SimulatorPanel.HasMoonAvoidance(es) && (es.Filter?.Name ?? "") == entry.Filter);
                        if (ef != null)
                        {
                            var slotInfo = matrix.Slots[entry.SlotIndex];
                            double sep = entry.SlotIndex < matchRow.Profile.MoonSepPerSlot.Length
                                ? matchRow.Profile.MoonSepPerSlot[entry.SlotIndex] : 0;
                            if (!SimulatorPanel.IsExposureSetMoonSafe(ef, slotInfo, sep, matchRow.Profile.Constraints))
                                warnings.Add(new ScheduleWarning
                                {
                                    Severity = "error",
                                    Message = $"LA-UNSAFE: {entry.Target} using LA filter {entry.Filter} at {entry.Time} (moon up, not safe)",
                                    UtcTime = entry.UtcTime,
                                });
                        }
                    }
                }
            }

            // Seconds imaged per target, parsed from Exposure strings such as 120s; a value that
            // fails to parse counts as 0.
            var subsByTarget = log.Where(e => e.Command is "Image" or "Bonus")
                .GroupBy(e => e.Target)
                .ToDictionary(g => g.Key,
                    g => g.Sum(e => { double.TryParse(e.Exposure.TrimEnd('s'), out var v); return v; }));

            foreach (var row in matrix.Rows)
            {
                double allocSec = subsByTarget.GetValueOrDefault(row.Profile.DisplayName, 0);
                int painterCount = 0;
                for (int s = 0; s < matrix.SlotAssignment.Length; s++)
                    if (matrix.SlotAssignment[s] == row.RowIndex) painterCount++;
                double painterSec = painterCount * 300;
                double minChunk = row.MinChunkSec;
                double remainTotal = row.Profile.RemainingLunarFreeSec + row.Profile.RemainingNonLunarSec;
                // TOTAL-MIN: the row got subs but owns less than MinChunkSec of slots while its
                // profile still has at least that much work. NO-ALLOC: the row has work and usable
                // slots but got no sub. LA-MISS: the row has over 600 s of lunar-free work and
                // moon-down slots, yet no sub in a moon-down slot.
                if (allocSec > 0 && painterSec < minChunk && remainTotal >= minChunk)
                    warnings.Add(new ScheduleWarning
                    {
                        Severity = "warn",
                        Message = $"TOTAL-MIN: {row.Profile.DisplayName} got {painterSec/60:F0}min allocated but minimum is {minChunk/60:F0}min",
                    });

                if (allocSec <= 0 && remainTotal > 0 && row.TotalUsableSlots > 0)
                    warnings.Add(new ScheduleWarning
                    {
                        Severity = "warn",
                        Message = $"NO-ALLOC: {row.Profile.DisplayName} has {remainTotal/60:F0}min work, {row.TotalUsableSlots*5}min usable, got 0 subs",
                    });

                if (row.Profile.RemainingLunarFreeSec > 600 && row.MoonDownSlots > 0)
                {
                    bool gotMdAlloc = log.Any(e => (e.Command == "Image" || e.Command == "Bonus")
                        && e.Target == row.Profile.DisplayName
                        && e.SlotIndex >= 0 && e.SlotIndex < matrix.MoonDown.Length
                        && matrix.MoonDown[e.SlotIndex]);
                    if (!gotMdAlloc)
                        warnings.Add(new ScheduleWarning
                        {
                            Severity = "warn",
                            Message = $"LA-MISS: {row.Profile.DisplayName} has {row.Profile.RemainingLunarFreeSec/60:F0}min LA + {row.MoonDownSlots*5}min MD but no MD alloc",
                        });
                }

            }

            string? lastFilter = null;
            string? lastTarget = null;
            int consecutiveOnSameFilter = 0;
            // FILTER-STUCK counts consecutive subs only, so Slew, Filter and Dither entries do not
            // break a streak. The warning fires once per streak, on the 31st sub.
            foreach (var entry in log.Where(e => e.Command is "Image" or "Bonus"))
            {
                if (entry.Target == lastTarget && entry.Filter == lastFilter)
                {
                    consecutiveOnSameFilter++;
                    if (consecutiveOnSameFilter == 31)
                        warnings.Add(new ScheduleWarning
                        {
                            Severity = "warn",
                            Message = $"FILTER-STUCK: {entry.Target} on {entry.Filter} for 30+ consecutive subs at {entry.Time}",
                            UtcTime = entry.UtcTime,
                        });
                }
                else
                {
                    lastFilter = entry.Filter;
                    lastTarget = entry.Target;
                    consecutiveOnSameFilter = 1;
                }
            }

            return warnings;
        }

        /// <summary>
        /// Text chart of the night, sampled every 6th slot (30 minutes) with 6 characters per
        /// column. ·· means not imageable, ██ moon-safe and ▒▒ usable but moon-unsafe. Then come
        /// the owner's first 4 letters for each sampled slot and totals over every slot in the
        /// usable span.
        /// </summary>
        public static string DumpMatrix(ScheduleMatrix matrix, TimeZoneInfo tz)
        {
            var sb = new System.Text.StringBuilder();
            int S = matrix.Slots.Count;
            if (S == 0 || matrix.FirstUsableSlot < 0)
                return "Empty matrix";

            int first = matrix.FirstUsableSlot;
            int last = Math.Min(matrix.LastUsableSlot, S - 1);
            const int step = 6;

            sb.Append("Time:   ");
            for (int s = first; s <= last; s += step)
            {
                var slotLocal = TimeZoneInfo.ConvertTimeFromUtc(matrix.Slots[s].UtcStart, tz);
                sb.Append($"{slotLocal:HH:mm} ");
            }
            sb.AppendLine();
            sb.Append("Moon:   ");
            for (int s = first; s <= last; s += step)
                sb.Append(matrix.MoonDown[s] ? "  MD  " : "  MU  ");
            sb.AppendLine();
            // The rule width is the 8-character label plus 6 per sampled column: slots 0–23 give 4
            // columns and 32 characters.
            sb.AppendLine(new string('─', 8 + ((last - first) / step + 1) * step));

            foreach (var row in matrix.Rows)
            {
                int t = row.RowIndex;
                var name = row.Profile.DisplayName;
                if (name.Length > 12) name = name.Substring(0, 12);
                sb.Append($"{name,-12} ");
                for (int s = first; s <= last; s += step)
                {
                    if (!matrix.CanImage[t][s])
                        sb.Append("  ··  ");
                    else if (matrix.MoonSafe[t][s])
                        sb.Append("  ██  ");
                    else
                        sb.Append("  ▒▒  ");
                }
                sb.AppendLine();
            }

            sb.AppendLine(new string('─', 8 + ((last - first) / step + 1) * step));
            sb.Append("Assigned:    ");
            for (int s = first; s <= last; s += step)
            {
                int winner = matrix.SlotAssignment[s];
                if (winner < 0) sb.Append("  --  ");
                else
                {
                    var wName = matrix.Rows[winner].Profile.DisplayName;
                    if (wName.Length > 4) wName = wName.Substring(0, 4);
                    sb.Append($"  {wName,-4}");
                }
            }
            sb.AppendLine();
            sb.AppendLine();

            int imageCount = 0, unassignedCount = 0;
            for (int s = first; s <= last; s++)
                if (matrix.SlotAssignment[s] >= 0) imageCount++;
                else unassignedCount++;
            sb.AppendLine($"Slots: {imageCount} assigned, {unassignedCount} unassigned, {last - first + 1} total ({(last - first + 1) * 5}min night)");
            foreach (var row in matrix.Rows)
            {
                int assigned = 0;
                for (int s = first; s <= last; s++)
                    if (matrix.SlotAssignment[s] == row.RowIndex) assigned++;
                sb.AppendLine($"  {row.Profile.DisplayName}: {assigned * 5}min assigned, LA={row.Profile.RemainingLunarFreeSec/60:F0}m NonLA={row.Profile.RemainingNonLunarSec/60:F0}m MinTime={row.MinChunkSec/60:F0}m");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Plain-text report of the matrix: night summary, per-row figures, overlap counts, tier
        /// hints, the sort order from ApplySortChain and each row's owned span. It only reads the
        /// matrix, and its date line uses the local clock.
        /// </summary>
        public static string DumpDiagnostic(ScheduleMatrix matrix, List<SortCriteria> sortChain, TimeZoneInfo tz)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== SCHEDULE ENGINE DIAGNOSTIC (DESKTOP) ===");
            sb.AppendLine($"Date: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"Slots: {matrix.Slots.Count}, FirstUsable: {matrix.FirstUsableSlot}, LastUsable: {matrix.LastUsableSlot}");
            sb.AppendLine($"Sort chain: {string.Join(", ", sortChain)}");
            sb.AppendLine();

            int first = Math.Max(0, matrix.FirstUsableSlot);
            int last = Math.Min(matrix.LastUsableSlot, matrix.Slots.Count - 1);

            int moonDownCount = 0, moonUpCount = 0;
            for (int s = first; s <= last; s++)
            {
                if (matrix.MoonDown[s]) moonDownCount++;
                else moonUpCount++;
            }
            sb.AppendLine($"Moon-down slots: {moonDownCount} ({moonDownCount * 5}min), Moon-up slots: {moonUpCount} ({moonUpCount * 5}min)");

            if (matrix.Slots.Count > 0)
            {
                int midSlot = matrix.Slots.Count / 2;
                var midInfo = matrix.Slots[midSlot];
                sb.AppendLine($"Mid-night: MoonAlt={midInfo.MoonAltDeg:F1}°, MoonIllum={midInfo.MoonIllumPct:F1}%, SunAlt={midInfo.SunAltDeg:F1}°");
            }
            sb.AppendLine();

            sb.AppendLine("=== TARGET ROWS (pre-paint state) ===");
            foreach (var row in matrix.Rows)
            {
                int canImageCount = 0, canImageMoonSafe = 0, canImageMoonDown = 0;
                for (int s = first; s <= last; s++)
                {
                    if (matrix.CanImage[row.RowIndex][s])
                    {
                        canImageCount++;
                        if (matrix.MoonSafe[row.RowIndex][s]) canImageMoonSafe++;
                        if (matrix.MoonDown[s]) canImageMoonDown++;
                    }
                }

                // Repeats the PaintSlots pre-filter arithmetic on the row's current LA and non-LA
                // work, over all slots rather than only the usable span.
                int safeCount = 0;
                int unsafeCount = 0;
                for (int s = 0; s < matrix.Slots.Count; s++)
                {
                    if (!matrix.CanImage[row.RowIndex][s]) continue;
                    if (matrix.MoonDown[s] || matrix.MoonSafe[row.RowIndex][s])
                        safeCount++;
                    else
                        unsafeCount++;
                }
                double accessibleLa = Math.Min(row.RemainingLaSec, safeCount * 300.0);
                double remainSafe = Math.Max(0, safeCount * 300.0 - accessibleLa);
                double accessibleNonLa = Math.Min(row.RemainingNonLaSec, remainSafe);
                double accessibleOpp = row.RemainingNonLaSec - accessibleNonLa;
                double accessibleTotal = accessibleLa + accessibleNonLa + Math.Min(accessibleOpp, unsafeCount * 300.0);

                sb.AppendLine($"  [{row.RowIndex}] {row.Profile.DisplayName}");
                sb.AppendLine($"      PeakAlt={row.PeakAltitude:F1}° Window=slot {row.FirstUsableSlot}-{row.LastUsableSlot} ({row.TotalUsableSlots} slots = {row.TotalUsableSlots*5}min)");
                sb.AppendLine($"      LA={row.RemainingLaSec/60:F1}min NonLA={row.RemainingNonLaSec/60:F1}min Total={row.TotalWorkSec/60:F1}min");
                sb.AppendLine($"      MinChunk={row.MinChunkSec/60:F1}min ({row.MinChunkSlots} slots) Constrained={row.IsConstrained} PreFiltered={row.PreFiltered}");
                sb.AppendLine($"      CanImage={canImageCount} MoonSafe={canImageMoonSafe} MoonDownCanImage={canImageMoonDown}");
                sb.AppendLine($"      SafeSlots={safeCount} UnsafeSlots={unsafeCount} AccessibleSec={accessibleTotal/60:F1}min");
                if (row.Profile.Tiers.Length > 0)
                {
                    sb.Append("      Tiers: ");
                    for (int ti = 0; ti < row.Profile.Tiers.Length; ti++)
                    {
                        var tier = row.Profile.Tiers[ti];
                        double tierWork = ti < row.TierWorkSec.Length ? row.TierWorkSec[ti] : 0;
                        int tierMuSlots = ti < row.TierMoonUpSafeSlots.Length ? row.TierMoonUpSafeSlots[ti] : 0;
                        sb.Append($"[{ti}:{tier.Label} r={tier.Restrictiveness:F0} work={tierWork/60:F1}m muSafe={tierMuSlots}");
                        if (tier.RequiresMoonDown) sb.Append(" MD-ONLY");
                        sb.Append("] ");
                    }
                    sb.AppendLine();
                }
            }
            sb.AppendLine();

            // Overlap is reported only when at least one slot has overlap data, and slots without
            // it are skipped. Per-row exclusive counts take slots marked IsExclusive whose first
            // candidate is that row.
            if (matrix.SlotOverlap.Length > 0 && matrix.SlotOverlap.Any(o => o != null))
            {
                sb.AppendLine("=== OVERLAP ANALYSIS ===");
                int exclusiveCount = 0, twoCount = 0, threeCount = 0;
                for (int s = first; s <= last; s++)
                {
                    if (matrix.SlotOverlap[s] == null) continue;
                    if (matrix.SlotOverlap[s].Contention == 1) exclusiveCount++;
                    else if (matrix.SlotOverlap[s].Contention == 2) twoCount++;
                    else if (matrix.SlotOverlap[s].Contention >= 3) threeCount++;
                }
                sb.AppendLine($"  Exclusive: {exclusiveCount} slots, 2-way: {twoCount} slots, 3+: {threeCount} slots");

                foreach (var row in matrix.Rows)
                {
                    if (row.PreFiltered) continue;
                    int exclusiveForRow = 0;
                    for (int s = first; s <= last; s++)
                    {
                        if (matrix.SlotOverlap[s] != null && matrix.SlotOverlap[s].IsExclusive
                            && matrix.SlotOverlap[s].CandidateRows.Length > 0
                            && matrix.SlotOverlap[s].CandidateRows[0] == row.RowIndex)
                            exclusiveForRow++;
                    }
                    if (exclusiveForRow > 0)
                        sb.AppendLine($"  {row.Profile.DisplayName}: {exclusiveForRow} exclusive slots ({exclusiveForRow * 5}min)");
                }
                sb.AppendLine();
            }

            sb.AppendLine("=== MOON BLOCK TIER HINTS ===");

            // Histogram of SlotAllocTier over the usable span; -1 appears for slots that never
            // received a tier.
            var alloc = new Dictionary<int, int>();
            for (int s = first; s <= last; s++)
            {
                int tier = matrix.SlotAllocTier[s];
                alloc[tier] = alloc.GetValueOrDefault(tier) + 1;
            }
            foreach (var kv in alloc.OrderBy(k => k.Key))
                sb.AppendLine($"  Tier {kv.Key}: {kv.Value} slots ({kv.Value * 5}min)");
            sb.AppendLine();

            sb.AppendLine("=== SORT ORDER ===");
            var candidates = matrix.Rows.Where(r => !r.PreFiltered && r.TotalWorkSec > 0).ToList();
            var sorted = ApplySortChain(candidates, sortChain);
            for (int i = 0; i < sorted.Count; i++)
            {
                var r = sorted[i];
                sb.AppendLine($"  {i + 1}. {r.Profile.DisplayName} (peak={r.PeakAltitude:F1}° last={r.LastUsableSlot} work={r.TotalWorkSec/60:F0}min constrained={r.IsConstrained})");
            }
            sb.AppendLine();

            sb.AppendLine("=== SLOT ASSIGNMENTS (post-paint) ===");
            foreach (var row in matrix.Rows)
            {
                int painted = 0;
                int paintedStart = -1, paintedEnd = -1;
                for (int s = first; s <= last; s++)
                {
                    if (matrix.SlotAssignment[s] == row.RowIndex)
                    {
                        painted++;
                        if (paintedStart < 0) paintedStart = s;
                        paintedEnd = s;
                    }
                }
                // The span runs from the row's first to its last owned slot, end inclusive, so
                // slots of other rows that lie between them fall inside it.
                string span = painted > 0
                    ? $"{TimeZoneInfo.ConvertTimeFromUtc(matrix.Slots[paintedStart].UtcStart, tz):HH:mm}-{TimeZoneInfo.ConvertTimeFromUtc(matrix.Slots[paintedEnd].UtcStart.AddSeconds(300), tz):HH:mm}"
                    : "none";
                sb.AppendLine($"  {row.Profile.DisplayName}: {painted} slots ({painted * 5}min) [{span}]");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes each darkness marker once: the start when the walk reaches FirstDarkSlot, the end
        /// once it passes LastDarkSlot, timed at the last dark slot's end. The flags are passed by
        /// ref so WalkToLog can add any missing marker afterwards.
        /// </summary>
        private static void EmitDarkness(List<SimLogEntry> log, ScheduleMatrix matrix, TimeZoneInfo tz,
            int slot, ref bool emittedDarkStart, ref bool emittedDarkEnd, System.Windows.Media.Brush infoBrush)
        {
            if (!emittedDarkStart && matrix.FirstDarkSlot >= 0 && slot >= matrix.FirstDarkSlot)
            {
                emittedDarkStart = true;
                var darkStart = matrix.Slots[matrix.FirstDarkSlot].UtcStart;
                var darkStartLocal = TimeZoneInfo.ConvertTimeFromUtc(darkStart, tz);
                log.Add(new SimLogEntry
                {
                    Command = "Info",
                    Time = darkStartLocal.ToString("HH:mm"),
                    Target = "Astronomical darkness begins",
                    RowColor = infoBrush,
                    SlotIndex = matrix.FirstDarkSlot,
                    UtcTime = darkStart,
                });
            }
            if (!emittedDarkEnd && matrix.LastDarkSlot >= 0 && slot > matrix.LastDarkSlot)
            {
                emittedDarkEnd = true;
                var darkEnd = matrix.Slots[matrix.LastDarkSlot].UtcStart.AddMinutes(5);
                var darkEndLocal = TimeZoneInfo.ConvertTimeFromUtc(darkEnd, tz);
                log.Add(new SimLogEntry
                {
                    Command = "Info",
                    Time = darkEndLocal.ToString("HH:mm"),
                    Target = "Astronomical darkness ends",
                    RowColor = infoBrush,
                    SlotIndex = matrix.LastDarkSlot,
                    UtcTime = darkEnd,
                });
            }
        }

        /// <summary>
        /// Sorts rows by the chain, with the first criterion as the main key and each later one as
        /// a tie-break. LINQ ordering is stable, so full ties keep their input order. Keys are
        /// boxed, and negated values make MostRemainingWork and MostLaWork sort descending. With 0
        /// or 1 rows, or an empty chain, the input list itself is returned rather than a copy.
        /// </summary>
        public static List<TargetRow> ApplySortChain(List<TargetRow> candidates, List<SortCriteria> chain)
        {
            if (candidates.Count <= 1) return candidates;
            IOrderedEnumerable<TargetRow>? ordered = null;
            for (int i = 0; i < chain.Count; i++)
            {
                var criteria = chain[i];
                Func<TargetRow, object> keySelect = criteria switch
                {
                    SortCriteria.SettingSoonest => r => r.LastUsableSlot,
                    SortCriteria.Constrained => r => r.IsConstrained ? 0 : 1,
                    SortCriteria.MostRemainingWork => r => -r.TotalWorkSec,
                    SortCriteria.MostLaWork => r => -r.RemainingLaSec,
                    SortCriteria.LowestPeakAltitude => r => r.PeakAltitude,
                    SortCriteria.MosaicGroup => r => r.Profile.Project.Id,
                    SortCriteria.UserPriority => r => r.UserPriorityIndex,
                    _ => r => 0,
                };
                ordered = i == 0 ? candidates.OrderBy(keySelect) : ordered!.ThenBy(keySelect);
            }
            return ordered?.ToList() ?? candidates;
        }

        /// <summary>
        /// Converts hours to hh, mm and ss.s by truncating each unit: 5.5 h gives 05h30m00.0s.
        /// </summary>
        private static string FormatRa(double raHours)
        {
            int h = (int)raHours;
            double remainder = (raHours - h) * 60;
            int m = (int)remainder;
            double s = (remainder - m) * 60;
            return $"{h:D2}h{m:D2}m{s:00.0}s";
        }

        /// <summary>
        /// The sign is taken before truncation, so values between -1° and 0° keep it: -0.5° gives
        /// -00°30'00.0".
        /// </summary>
        private static string FormatDec(double decDeg)
        {
            string sign = decDeg >= 0 ? "+" : "-";
            double d = Math.Abs(decDeg);
            int deg = (int)d;
            double remainder = (d - deg) * 60;
            int arcmin = (int)remainder;
            double arcsec = (remainder - arcmin) * 60;
            return $"{sign}{deg:D2}°{arcmin:D2}'{arcsec:00.0}\"";
        }
    }
}
