using System;
using System.Collections.Generic;
using System.Linq;
using JALVOTRO.AstroPM.Models;

namespace JALVOTRO.AstroPM.Views
{
    /// <summary>
    /// Pre-computed per-target data for the simulator.
    /// </summary>
    internal class TargetRow
    {
        public SimulatorPanel.TargetProfile Profile { get; set; } = null!;

        /// <summary>
        /// Per-tier remaining observation time (seconds).
        /// Index 0 = No LA, 1..N = LA tiers ordered by ascending restrictiveness.
        /// </summary>
        public double[] TierWorkSec { get; set; } = System.Array.Empty<double>();

        /// <summary>
        /// Per-tier count of slots safe for that tier (before per-slot consumption).
        /// Pre-computed from tier-specific moon constraints.
        /// </summary>
        public int[] TierMoonUpSafeSlots { get; set; } = System.Array.Empty<int>();

        /// <summary>
        /// Convenience: total remaining LA work (tiers 1..N).
        /// </summary>
        public double RemainingLaSec
        {
            // The setter writes through to TierWorkSec: the new total (clamped at 0) is spread over
            // tiers 1..N in proportion to the work each still holds.
            get => TierWorkSec.Length <= 1 ? 0 : TierWorkSec.Skip(1).Sum();
            set { double cur = RemainingLaSec; for (int t = 1; t < TierWorkSec.Length; t++) TierWorkSec[t] = cur > 0 ? TierWorkSec[t] * Math.Max(0, value) / cur : 0; }
        }

        /// <summary>
        /// Convenience: remaining non-LA work (tier 0).
        /// </summary>
        public double RemainingNonLaSec
        {
            // The setter writes tier 0, clamped at 0.
            get => TierWorkSec.Length == 0 ? 0 : TierWorkSec[0];
            set { if (TierWorkSec.Length > 0) TierWorkSec[0] = Math.Max(0, value); }
        }

        public int RowIndex { get; set; }

        /// <summary>
        /// Count of slots safe for LA (moon below horizon).
        /// </summary>
        public int MoonDownSlots { get; set; }

        /// <summary>
        /// Count of usable slots where the Moon is down or the project's moon rule allows imaging.
        /// </summary>
        public int MoonSafeSlots { get; set; }

        public int FirstUsableSlot { get; set; } = -1;
        public int LastUsableSlot { get; set; } = -1;

        /// <summary>
        /// Per-slot usability flag. True if at least one tier is dark and within altitude limits.
        /// </summary>
        public bool[] UsableSlot { get; set; } = System.Array.Empty<bool>();

        /// <summary>
        /// Count of usable slots.
        /// </summary>
        public int TotalUsableSlots { get; set; }

        public double MinChunkSec { get; set; }
        public int MinChunkSlots { get; set; }

        /// <summary>
        /// Sum of remaining work across all tiers.
        /// </summary>
        public double TotalWorkSec
        {
            get
            {
                if (TierWorkSec.Length == 0) return 0;
                double sum = 0;
                for (int i = 0; i < TierWorkSec.Length; i++) sum += TierWorkSec[i];
                return sum;
            }
        }

        /// <summary>
        /// True if any LA tier (index > 0) has remaining work > 0.
        /// </summary>
        public bool HasLaWork
        {
            get
            {
                if (TierWorkSec.Length <= 1) return false;
                for (int i = 1; i < TierWorkSec.Length; i++)
                    if (TierWorkSec[i] > 0) return true;
                return false;
            }
        }

        /// <summary>
        /// True if no-LA tier (index 0) has remaining work > 0.
        /// </summary>
        public bool HasNonLaWork => TierWorkSec.Length > 0 && TierWorkSec[0] > 0;

        /// <summary>
        /// Returns the index of the most restrictive tier with remaining work.
        /// Used for minimax-fairness scoring on unconstrained rows.
        /// </summary>
        public int MostRestrictiveTierWithWork()
        {
            // Scans from the highest index down because tiers are ordered by ascending
            // restrictiveness; tier 0 is the fallback even with no work left.
            for (int t = TierWorkSec.Length - 1; t >= 1; t--)
            {
                if (TierWorkSec[t] > 0) return t;
            }
            return 0; // No LA
        }

        /// <summary>
        /// Returns the index of the least restrictive tier with remaining work
        /// that is also safe for the given slot. Used for allocation.
        /// </summary>
        public int LeastRestrictiveSafeTierWithWork(bool[][] tierSafe, int slot)
        {
            // Tiers 1..N are tried before tier 0, so LA work is preferred over No LA work, and
            // tier 0 ignores tierSafe for this slot.
            for (int t = 1; t < TierWorkSec.Length; t++)
            {
                // tierSafe must have at least TierWorkSec.Length rows, each covering slot, or this
                // throws.
                if (TierWorkSec[t] > 0 && tierSafe[t][slot]) return t;
            }
            if (TierWorkSec.Length > 0 && TierWorkSec[0] > 0) return 0;
            // -1 is returned both when no work remains and when the only remaining LA work is
            // unsafe at this slot.
            return -1; // no work remaining
        }

        /// <summary>
        /// True if the usable window is shorter than two minimum visits.
        /// </summary>
        public bool IsConstrained { get; set; }
        public double PeakAltitude { get; set; }

        /// <summary>
        /// User-specified priority for tiebreaking. Lower = higher priority.
        /// </summary>
        public int UserPriorityIndex { get; set; }
        public bool PreFiltered { get; set; }
    }

    /// <summary>
    /// Pre-computed schedule matrix, scores array, and warnings.
    /// Produced once per recompute; read by snapshots and timeline renderer.
    /// </summary>
    internal class ScheduleMatrix
    {
        public List<SimulatorPanel.TimeSlot> Slots { get; set; } = new();
        public List<TargetRow> Rows { get; set; } = new();

        /// <summary>[rowIdx][col] = target is above altitude limit.</summary>
        public bool[][] CanImage { get; set; } = System.Array.Empty<bool[]>();

        /// <summary>[col] = Moon is below horizon.</summary>
        public bool[] MoonDown { get; set; } = System.Array.Empty<bool>();

        /// <summary>
        /// [row][tier][col] = slot is safe for work type associated with this tier.
        /// tier 0 = No LA, tier 1..N = LA tiers Restrictiveness-ascending.
        /// TierSafe[row][t][col] = above alt[col] && tierMoonOk(t, col).
        /// </summary>
        public bool[][][] TierSafe { get; set; } = System.Array.Empty<bool[][]>();

        /// <summary>[col] = tier index the slot was actually allocated for, or -1 for idle/dark/above-alt.</summary>
        public int[] SlotAllocTier { get; set; } = System.Array.Empty<int>();

        /// <summary>[col] = overlap classification at this slot (contention, candidate rows).</summary>
        public OverlapInfo[] SlotOverlap { get; set; } = System.Array.Empty<OverlapInfo>();

        /// <summary>[col] = row index assigned at this slot, or -1 for idle.</summary>
        public int[] SlotAssignment { get; set; } = System.Array.Empty<int>();

        /// <summary>[col] = slot pruned due to min-object constraint.</summary>
        public bool[] PrunedSlot { get; set; } = System.Array.Empty<bool>();

        public bool[][] MoonSafe { get; set; } = System.Array.Empty<bool[]>();
        public SlotWorkType[] SlotWorkHint { get; set; } = System.Array.Empty<SlotWorkType>();

        public int FirstUsableSlot { get; set; } = -1;
        public int LastUsableSlot { get; set; } = -1;
        public int FirstDarkSlot { get; set; } = -1;
        public int LastDarkSlot { get; set; } = -1;
    }
}
