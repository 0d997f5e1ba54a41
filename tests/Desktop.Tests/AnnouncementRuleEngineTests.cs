/*
 * Checks AnnouncementRuleEngine.Evaluate, which compares a previous flight snapshot (null on the
 * first sample) with the current one and returns announcements that each carry a trigger and a
 * reason. It also checks CruiseDetectionMonitor, which takes samples one at a time and reports
 * cruise once. Every snapshot is built from Parked() with `with`, so a case changes only the
 * fields it names. Airborne also moves the timestamp on from T0, and the cruise timer measures
 * from that timestamp.
 */
using NorriLix.Desktop.Automation;
using NorriLix.Desktop.Domain;
using static NorriLix.Desktop.Domain.AnnouncementTrigger;
using Xunit;

namespace NorriLix.Desktop.Tests;

public sealed class AnnouncementRuleEngineTests
{
    /// <summary>
    /// The cruise samples below are evaluated one straight after another, so their 60 s spells can
    /// only come from timestamps offset from this fixed start.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);

    // Parked at the gate and shut down: doors closed, all signs and lights off.
    internal static FlightSnapshot Parked() => new(
        "msfs2024", T0, "Test Airliner", "TST", OnGround: true, AltitudeFt: 100, HeightAboveGroundFt: 0,
        VerticalSpeedFpm: 0, GroundSpeedKt: 0, ParkingBrake: true, BeaconLightOn: false, NoSmokingState: 0,
        StrobeLightOn: false, SeatbeltSignOn: false, CabinReady: true, DoorOpen: false, DoorsClosed: true,
        Starter2Position: null, PushbackActive: false, FlapsExtended: false, EngineN1Percent: 0, LnavActive: false,
        VnavSpeedActive: false, SpeedbrakesDeployed: false, ReversesDeployed: false, TurbulenceLevel: "none");

    /// <summary>
    /// Altitude and height above ground are equal, the brake is released and ground speed is 280
    /// kt. Between cases only the altitude, vertical speed and time vary.
    /// </summary>
    private static FlightSnapshot Airborne(double altitudeFt, double verticalSpeedFpm, double seconds = 0) => Parked() with
    {
        Timestamp = T0.AddSeconds(seconds), OnGround = false, ParkingBrake = false, AltitudeFt = altitudeFt,
        HeightAboveGroundFt = altitudeFt, VerticalSpeedFpm = verticalSpeedFpm, GroundSpeedKt = 280
    };

    /// <summary>
    /// Triggers come back in the order the engine returns them, and the Assert.Equal cases depend
    /// on that order. A null tuning is passed on as it is.
    /// </summary>
    private static AnnouncementTrigger[] Fired(FlightSnapshot? previous, FlightSnapshot current, AutomationTuningProfile? tuning = null) =>
        AnnouncementRuleEngine.Evaluate(previous, current, tuning).Select(announcement => announcement.Trigger).ToArray();

    /// <summary>
    /// Fails unless exactly one announcement has this trigger, so a trigger reported twice is
    /// caught too; on success it returns that announcement's reason text.
    /// </summary>
    private static string Reason(FlightSnapshot? previous, FlightSnapshot current, AnnouncementTrigger trigger) =>
        Assert.Single(AnnouncementRuleEngine.Evaluate(previous, current), announcement => announcement.Trigger == trigger).Reason;

    [Fact]
    public void FirstSnapshotReportsOnlyStatesAlreadyInProgress()
    {
        // Strobe and belts on would be transitions, which need a previous sample.
        Assert.Equal([BoardingDoorsOpen], Fired(null, Parked() with { DoorOpen = true, CabinReady = false, StrobeLightOn = true, SeatbeltSignOn = true }));
        // The door is still open, but with pushback active only the safety briefing is reported,
        // not boarding as in the line above.
        Assert.Equal([SafetyBriefing], Fired(null, Parked() with { DoorOpen = true, PushbackActive = true }));
        // Belts on while moving at 4 kt also counts as a briefing already under way, and the
        // reason mentions the ground movement.
        Assert.Contains("ground movement", Reason(null, Parked() with { SeatbeltSignOn = true, GroundSpeedKt = 4 }, SafetyBriefing));
    }

    [Fact]
    public void WelcomeFollowsTheProfileSignalAndWaitsOutTheStarterReadingAppearing()
    {
        var beltsOn = Parked() with { SeatbeltSignOn = true };
        Assert.Contains(WelcomeReady, Fired(Parked(), beltsOn));
        // If the starter reading first appears from null in the same sample as belts on, no
        // welcome is given. If the reading was already there in the previous sample, the same
        // change does welcome.
        Assert.DoesNotContain(WelcomeReady, Fired(Parked(), beltsOn with { Starter2Position = 1 }));
        Assert.Contains(WelcomeReady, Fired(Parked() with { Starter2Position = 1 }, beltsOn with { Starter2Position = 1 }));

        // With the profile set to the no-smoking sign, belts alone no longer give a welcome; the
        // sign state going from 0 to 1 does.
        var noSmoking = new AutomationTuningProfile { WelcomeReadySignal = "no_smoking_sign" };
        Assert.DoesNotContain(WelcomeReady, Fired(Parked(), beltsOn, noSmoking));
        Assert.Contains(WelcomeReady, Fired(Parked(), Parked() with { NoSmokingState = 1 }, noSmoking));
    }

    [Fact]
    public void PushbackIsReportedOnceNamingStarterThenTowThenMovement()
    {
        var ready = Parked() with { SeatbeltSignOn = true, Starter2Position = 1 };
        // Starter, tow and movement all change here, yet Reason's single match shows only one
        // PushbackStarted, and its reason names the starter first. The next line drops the
        // starter, and the line after drops the tow as well.
        Assert.Equal("ENG2 starter selector moved to GRD.", Reason(ready, ready with { Starter2Position = 0, PushbackActive = true, GroundSpeedKt = 2 }, PushbackStarted));
        Assert.Equal("Pushback/tow became active.", Reason(ready, ready with { PushbackActive = true, GroundSpeedKt = 2 }, PushbackStarted));
        Assert.Contains("Ground movement", Reason(ready, ready with { GroundSpeedKt = 2 }, PushbackStarted));
        // A starter reading that only appears at GRD is no selector movement.
        Assert.DoesNotContain(PushbackStarted, Fired(Parked(), Parked() with { Starter2Position = 0 }));
    }

    [Fact]
    public void DescentStartsWhenVerticalSpeedCrossesTheProfileThresholdAbove5000Ft()
    {
        // Going from -400 to -600 fpm at 30,000 ft crosses the default threshold. The same change
        // at 4,000 ft is below 5,000 ft, and a -1,000 fpm profile threshold is not reached.
        Assert.Contains(DescentStarted, Fired(Airborne(30000, -400), Airborne(29990, -600)));
        Assert.DoesNotContain(DescentStarted, Fired(Airborne(4000, -400), Airborne(3990, -600)));
        Assert.DoesNotContain(DescentStarted, Fired(Airborne(30000, -400), Airborne(29990, -600), new AutomationTuningProfile { DescentStartVerticalSpeedFpm = -1000 }));
    }

    [Fact]
    public void LandingReportsTouchdownAtSpeedAndDeployedSpoilersAndReversersOnce()
    {
        // The speedbrakes are already out in the flare, so PmSpeedbrakesUp follows from touching
        // down with them deployed, not from deploying them.
        var flare = Airborne(20, -600) with { GroundSpeedKt = 140, SpeedbrakesDeployed = true };
        var rollout = Parked() with { ParkingBrake = false, GroundSpeedKt = 130, SpeedbrakesDeployed = true, ReversesDeployed = true };
        Assert.Equal([Touchdown, PmSpeedbrakesUp, PmReversesNormal], Fired(flare, rollout));
        // At 20 kt, the same ground contact is not reported as a touchdown.
        Assert.DoesNotContain(Touchdown, Fired(flare, rollout with { GroundSpeedKt = 20 }));
        // Still deployed a second later, and reverse thrust spooling up at low speed is no takeoff.
        Assert.Empty(Fired(rollout with { GroundSpeedKt = 70, EngineN1Percent = 40 }, rollout with { GroundSpeedKt = 60, EngineN1Percent = 75 }));
    }

    [Fact]
    public void CruiseIsReportedOnceAfterAStableSpellNearThePlannedAltitudeOrAboveTheMinimum()
    {
        // With 35,000 ft planned, level at 34,600 ft counts as near. The first sample starts the
        // spell, the one 60 s later reports cruise with the plan in its reason, and the third
        // sample reports nothing.
        var planned = new CruiseDetectionMonitor(35000);
        Assert.Empty(planned.Evaluate(Airborne(34600, 0)));
        Assert.Contains("35000", Assert.Single(planned.Evaluate(Airborne(34600, 0, 60))).Reason);
        Assert.Empty(planned.Evaluate(Airborne(34600, 0, 200)));
        // Reset clears the report and the spell alike, so the sample at 300 s starts a new spell
        // instead of reporting at once.
        planned.Reset();
        Assert.Empty(planned.Evaluate(Airborne(34600, 0, 300)));

        // Level at 20,000 ft is no cruise with a 35,000 ft plan, but is without a plan.
        var levelAt20000 = new[] { Airborne(20000, 0), Airborne(20000, 0, 60) };
        Assert.Empty(levelAt20000.SelectMany(new CruiseDetectionMonitor(35000).Evaluate));
        // A planned altitude of 0 means no plan, and 20,000 ft is then above the minimum.
        Assert.Single(levelAt20000.SelectMany(new CruiseDetectionMonitor(0).Evaluate));

        // A climb at 30 s restarts the timer: 60 s from 31 s is 91 s.
        var restarted = new CruiseDetectionMonitor();
        var samples = new[] { Airborne(20000, 0), Airborne(20000, 1000, 30), Airborne(20000, 0, 31), Airborne(20000, 0, 90) };
        Assert.Empty(samples.SelectMany(restarted.Evaluate));
        Assert.Single(restarted.Evaluate(Airborne(20000, 0, 91)));
    }
}
