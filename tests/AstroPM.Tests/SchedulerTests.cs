/*
 * Exercises the simulator's static scheduling steps at a fixed site at 45°N in the Los Angeles
 * time zone. Time slots for a night feed the per-target profiles, and the exposure-set picker
 * reads those profiles. The picker also reads a ScheduleSessionState, which tracks subs per set
 * and learns of each taken exposure only through RecordExposure. The moon-safety tests show how a
 * set's own avoidance profile, its AvoidLunar flag and the project constraints decide whether the
 * set may be shot under a bright Moon.
 */
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using JALVOTRO.AstroPM.Views;
using Xunit;

namespace JALVOTRO.AstroPM.Tests;

public class SchedulerTests
{
    private static readonly ObservingSite Site = new() { Name = "Test", LatitudeDeg = 45.0, LongitudeDeg = -118.8, TimeZoneId = "America/Los_Angeles" };
    private static readonly TimeZoneInfo Tz = TimeZoneInfo.FindSystemTimeZoneById("America/Los_Angeles");

    /// <summary>
    /// Builds a one-panel project at the given coordinates. Sets get sequential Ids from 1 because
    /// the session state keys its counts by set Id, and each set is linked back to the panel.
    /// </summary>
    private static Project MakeProject(double raHours, double decDeg, params ExposureSet[] sets)
    {
        var panel = new MosaicPanel { PanelIndex = 0, RaHours = raHours, DecDegrees = decDeg };
        int id = 1;
        foreach (var es in sets) { es.Id = id++; es.MosaicPanel = panel; panel.ExposureSets.Add(es); }
        return new Project { Id = 1, Name = "T", RaHours = raHours, DecDegrees = decDeg, Panels = { panel } };
    }

    [Fact]
    public void TimeSlots_RunFromDuskToDawnInFiveMinuteSteps_AndNoneInPolarSummer()
    {
        // The date is a local calendar date; the slots cover the night that begins on its evening.
        var slots = SimulatorPanel.BuildTimeSlotsStatic(new DateTime(2025, 10, 15), Site, Tz);
        Assert.NotEmpty(slots);
        Assert.All(slots, s => Assert.True(s.SunAltDeg < SimulatorPanel.SlotSunLimitDeg));
        // Consecutive slots must be exactly 5 minutes apart, with no gaps.
        for (int i = 1; i < slots.Count; i++) Assert.Equal(TimeSpan.FromMinutes(5), slots[i].UtcStart - slots[i - 1].UtcStart);
        // Before the first slot the Sun is still above the limit (dusk), after the last it is up again (dawn).
        Assert.True(AstroCalculator.SunAltitudeAtTime(slots[0].UtcStart.AddMinutes(-5), Site.LatitudeDeg, Site.LongitudeDeg) >= SimulatorPanel.SlotSunLimitDeg);
        Assert.True(AstroCalculator.SunAltitudeAtTime(slots[^1].UtcStart.AddMinutes(5), Site.LatitudeDeg, Site.LongitudeDeg) >= SimulatorPanel.SlotSunLimitDeg);
        // The first slot, converted to local time, must fall on 15 October between 18:00 and
        // 20:59.
        var local0 = TimeZoneInfo.ConvertTimeFromUtc(slots[0].UtcStart, Tz);
        Assert.Equal(new DateTime(2025, 10, 15), local0.Date);
        Assert.InRange(local0.Hour, 18, 20);
        // A time 2 minutes into slot 1 maps to index 1, and a time before the first slot maps to
        // -1.
        Assert.Equal(1, SimulatorPanel.GetSlotIndexStatic(slots[1].UtcStart.AddMinutes(2), slots));
        Assert.Equal(-1, SimulatorPanel.GetSlotIndexStatic(slots[0].UtcStart.AddMinutes(-1), slots));

        // At 78.2°N in late June the Sun never drops below the limit, so the night has no slots.
        var svalbard = new ObservingSite { LatitudeDeg = 78.2, LongitudeDeg = 15.6 };
        Assert.Empty(SimulatorPanel.BuildTimeSlotsStatic(new DateTime(2025, 6, 21), svalbard, TimeZoneInfo.Utc));
    }

    [Fact]
    public void TargetProfile_PeaksNearTransit_AndATargetBelowTheHorizonHasNoUsableSlot()
    {
        var night = new DateTime(2025, 10, 15);
        var slots = SimulatorPanel.BuildTimeSlotsStatic(night, Site, Tz);
        // RA 1h transits near local midnight in mid-October.
        var set = new ExposureSet { PlannedCount = 10, ExposureLengthSec = 300, Enabled = true };
        // A disabled set adds nothing to the work left.
        var up = MakeProject(1.0, 30.0, set, new ExposureSet { PlannedCount = 5, ExposureLengthSec = 300, Enabled = false });
        var down = MakeProject(12.0, -70.0, new ExposureSet { PlannedCount = 10, ExposureLengthSec = 300, Enabled = true });
        var profiles = SimulatorPanel.BuildTargetProfilesStatic(new List<Project> { up, down }, slots, Site, false);

        var p = profiles[0];
        // Index of the slot with the highest altitude, compared below with a transit found by a
        // minute-by-minute search.
        int peak = Array.IndexOf(p.AltitudePerSlot, p.AltitudePerSlot.Max());
        var transitUtc = Enumerable.Range(0, 24 * 60).Select(m => slots[0].UtcStart.AddMinutes(m))
            .OrderByDescending(t => AstroCalculator.TargetAltitudeAtTime(t, 1.0, 30.0, Site.LatitudeDeg, Site.LongitudeDeg)).First();
        Assert.True(Math.Abs((slots[peak].UtcStart - transitUtc).TotalMinutes) <= 5);
        // Transit altitude is 90 − |45 − 30| = 75°.
        Assert.InRange(p.MaxAltInWindow, 74, 76);
        Assert.Contains(true, p.SlotUsable);
        // Only the enabled set counts: 10 × 300 = 3000 s, while the disabled 5 × 300 s is left
        // out. Neither set has AvoidLunar, so the lunar-free remainder is 0.
        Assert.Equal(3000, p.RemainingNonLunarSec);
        Assert.Equal(0, p.RemainingLunarFreeSec);

        // At RA 12h and Dec −70° the target peaks at 90 − (45 + 70) = −25° from 45°N, so it never
        // rises.
        Assert.DoesNotContain(true, profiles[1].SlotUsable);
        Assert.True(profiles[1].MaxAltInWindow < 0);
    }

    [Fact]
    public void MoonSafety_DependsOnSeparationOnlyForSetsUnderMoonAvoidance()
    {
        var c = new ObservingConstraints { MinMoonSeparationDeg = 60, MoonAvoidanceWidthDays = 7 };
        // A full Moon at 40° altitude and 100% illumination. With a 60° minimum separation,
        // AvoidLunar decides whether separation matters.
        var fullMoon = new SimulatorPanel.TimeSlot { UtcStart = new DateTime(2024, 4, 23, 23, 49, 0, DateTimeKind.Utc), MoonAltDeg = 40, MoonIllumPct = 100 };
        var avoiding = new ExposureSet { AvoidLunar = true };
        var plain = new ExposureSet { AvoidLunar = false };
        var noMoon = new ExposureSet { MoonAvoidanceProfileId = 1, MoonAvoidanceProfile = new MoonAvoidanceProfile { Id = 1, Name = "No Moon" } };

        Assert.True(SimulatorPanel.IsExposureSetMoonSafe(avoiding, fullMoon, 120, c));
        Assert.True(SimulatorPanel.IsExposureSetMoonSafe(plain, fullMoon, 120, c));
        Assert.False(SimulatorPanel.IsExposureSetMoonSafe(avoiding, fullMoon, 10, c));
        Assert.True(SimulatorPanel.IsExposureSetMoonSafe(plain, fullMoon, 10, c));
        // A set on the "No Moon" profile is rejected even at 170° from a full Moon.
        Assert.False(SimulatorPanel.IsExposureSetMoonSafe(noMoon, fullMoon, 170, c));
        Assert.Equal("No Moon", SimulatorPanel.GetFilterProfileName(noMoon));
        // A set with no profile and AvoidLunar off is reported under the name "No LA".
        Assert.Equal("No LA", SimulatorPanel.GetFilterProfileName(plain));
    }

    [Fact]
    public void SessionState_CountsSubsPerSet_AndPickerCyclesFilters()
    {
        // Ha already has 1 of 3 accepted, so 2 remain; OIII has 2 of 2 left. Four picks therefore
        // exhaust the plan.
        var ha = new ExposureSet { PlannedCount = 3, AcceptedCount = 1, ExposureLengthSec = 300, Enabled = true, Filter = new Filter { Name = "Ha" } };
        var oiii = new ExposureSet { PlannedCount = 2, ExposureLengthSec = 300, Enabled = true, Filter = new Filter { Name = "OIII" } };
        var project = MakeProject(1.0, 30.0, ha, oiii);
        var slots = SimulatorPanel.BuildTimeSlotsStatic(new DateTime(2025, 10, 15), Site, Tz);
        var prof = SimulatorPanel.BuildTargetProfilesStatic(new List<Project> { project }, slots, Site, false)[0];
        var state = new SimulatorPanel.ScheduleSessionState();
        var settings = (false, 1, false, 0, 0.0);
        // A mid-night slot, where this target at RA 1h is well up.
        int mid = slots.Count / 2;

        var picked = new List<string>();
        for (int i = 0; i < 4; i++)
        {
            var (es, label, panel) = SimulatorPanel.PickExposureSetShared(prof, mid, slots, state, settings, null, false, null);
            Assert.NotNull(es);
            Assert.Equal(("P1", 0), (label, panel));
            picked.Add(es!.Filter!.Name);
            // Recording each pick updates the counts that the next pick and NextSub read.
            state.RecordExposure(prof, es);
            Assert.Equal(i + 1, state.NextSub(prof));
        }
        Assert.Equal(new[] { "Ha", "OIII", "Ha", "OIII" }, picked);
        Assert.Equal(2, state.EmittedSubsByEsId[ha.Id]);
        Assert.Equal(0, state.RemainingForEs(ha));
        Assert.Equal(0, state.RemainingForEs(oiii));
        // Four subs of 300 s each give 1200 s allocated to this target.
        Assert.Equal(1200, state.AllocatedSec[prof]);
        // Everything planned is taken: only a bonus pick returns a set.
        Assert.Null(SimulatorPanel.PickExposureSetShared(prof, mid, slots, state, settings, null, false, null).es);
        // With the bonus flag set, the picker still returns a set after the plan is complete.
        Assert.NotNull(SimulatorPanel.PickExposureSetShared(prof, mid, slots, state, settings, null, true, null).es);
    }

    [Fact]
    public void MoonRules_ASetsOwnProfileOverridesTheProjects_AndThePickerPassesOverAMoonUnsafeSet()
    {
        var project = new ObservingConstraints { MinMoonSeparationDeg = 60, MoonAvoidanceWidthDays = 7 };
        var fullMoon = new SimulatorPanel.TimeSlot { UtcStart = new DateTime(2024, 4, 23, 23, 49, 0, DateTimeKind.Utc), MoonAltDeg = 40, MoonIllumPct = 100 };
        ExposureSet WithProfile(double sep) => new() { MoonAvoidanceProfileId = 2, MoonAvoidanceProfile = new MoonAvoidanceProfile { Id = 2, Name = "P", MoonSeparationDeg = sep, MoonAvoidanceWidthDays = 7 } };
        // The set's own 120° profile rejects a 90° separation that the project's 60° rule would
        // allow.
        Assert.False(SimulatorPanel.IsExposureSetMoonSafe(WithProfile(120), fullMoon, 90, project));
        // The set's own 30° profile accepts a 45° separation that is below the project's 60°.
        Assert.True(SimulatorPanel.IsExposureSetMoonSafe(WithProfile(30), fullMoon, 45, project));

        // Ha avoids the Moon and has the most left, so it is taken only when the Moon allows it.
        var ha = new ExposureSet { PlannedCount = 10, ExposureLengthSec = 300, Enabled = true, AvoidLunar = true, Filter = new Filter { Name = "Ha" } };
        var oiii = new ExposureSet { PlannedCount = 2, ExposureLengthSec = 300, Enabled = true, Filter = new Filter { Name = "OIII" } };
        // On this full-Moon night these coordinates lie beside the Moon, so the separation passed
        // to each pick decides whether the Moon allows Ha.
        var target = MakeProject(14.1, -12.6, ha, oiii);
        string? Pick(double moonSep)
        {
            // A single-slot profile carrying one chosen Moon separation, with a fresh session
            // state for each pick.
            var prof = new SimulatorPanel.TargetProfile { Project = target, Constraints = project, MoonSepPerSlot = new[] { moonSep } };
            return SimulatorPanel.PickExposureSetShared(prof, 0, new List<SimulatorPanel.TimeSlot> { fullMoon }, new SimulatorPanel.ScheduleSessionState(),
                (false, 1, true, 60, 0.0), null, false, null).es?.Filter?.Name;
        }
        // At 10° the Moon rules out Ha, so OIII is taken even though it has fewer subs left. At
        // 120° Ha is allowed and wins.
        Assert.Equal("OIII", Pick(10));
        Assert.Equal("Ha", Pick(120));
    }
}
