/*
 * Tests the state machine that filters batches of announcement triggers into flight order. One
 * machine instance keeps its progress across `Pass` calls, so each assertion in a test depends on
 * the steps before it. Besides the play order, the tests cover one-time callouts, the boarding and
 * doors re-arm rule, exporting and restoring progress, and resetting only when a finished flight
 * is shut down.
 */
using NorriLix.Desktop.Automation;
using NorriLix.Desktop.Domain;
using static NorriLix.Desktop.Domain.AnnouncementTrigger;
using Xunit;

namespace NorriLix.Desktop.Tests;

public sealed class FlightSequenceStateMachineTests
{
    /// <summary>
    /// Wraps each trigger in an announcement with the same dummy text, filters the whole batch at
    /// once and maps the survivors back to triggers, so assertions compare plain trigger arrays in
    /// their output order.
    /// </summary>
    private static AnnouncementTrigger[] Pass(FlightSequenceStateMachine machine, params AnnouncementTrigger[] triggers) =>
        machine.FilterForSequence(triggers.Select(trigger => new TriggeredAnnouncement(trigger, "test")).ToArray())
            .Select(announcement => announcement.Trigger).ToArray();

    [Fact]
    public void StepsPlayInFlightOrderAndOnlyPushbackAndBeforeTakeoffMayBeSkipped()
    {
        var machine = new FlightSequenceStateMachine();

        // A fresh machine refuses `PushbackStarted` on its own, because the sequence has to begin
        // with the welcome.
        Assert.Empty(Pass(machine, PushbackStarted));
        // A duplicate inside one batch plays only once.
        Assert.Equal([WelcomeReady], Pass(machine, WelcomeReady, WelcomeReady));
        // `CabinService` comes after the 10,000 ft climb, so it is dropped here.
        Assert.Empty(Pass(machine, CabinService));
        // Jumping to the climb callout is accepted, which skips `PushbackStarted` and
        // `BeforeTakeoff`.
        Assert.Equal([PassingTenThousandClimb], Pass(machine, PassingTenThousandClimb));
        // Once the climb has played, the skipped earlier steps are refused.
        Assert.Empty(Pass(machine, PushbackStarted, BeforeTakeoff));
        Assert.Equal([CabinService], Pass(machine, CabinService));
    }

    [Fact]
    public void OneTimeCalloutsPlayOnceAndAccelerationWaitsForN1()
    {
        var machine = new FlightSequenceStateMachine();

        // The batch holds acceleration, N1, acceleration, N1, and yields N1 then acceleration,
        // each only once.
        Assert.Equal([PmN1Toga, PmAccelerationAltitude], Pass(machine, PmAccelerationAltitude, PmN1Toga, PmAccelerationAltitude, PmN1Toga));
        // Both callouts are consumed, so a repeat batch yields nothing.
        Assert.Empty(Pass(machine, PmN1Toga, PmAccelerationAltitude));
    }

    [Fact]
    public void DoorsClosedWaitsForBoardingWhichReArmsItUntilPushback()
    {
        var machine = new FlightSequenceStateMachine();
        // Restores progress at the start with `DoorsClosed` already marked as consumed.
        machine.RestoreProgress(new(0, [nameof(DoorsClosed)]));

        Assert.Empty(Pass(machine, DoorsClosed));
        // `BoardingDoorsOpen` earlier in the same batch re-arms `DoorsClosed`, so both play in
        // order.
        Assert.Equal([BoardingDoorsOpen, DoorsClosed], Pass(machine, BoardingDoorsOpen, DoorsClosed));

        var departed = new FlightSequenceStateMachine();
        // After `PushbackStarted` has played, a late `BoardingDoorsOpen` is dropped.
        Assert.Equal([WelcomeReady, PushbackStarted], Pass(departed, WelcomeReady, PushbackStarted, BoardingDoorsOpen));
    }

    [Fact]
    public void RestoreClampsTheIndexAndDropsUnknownNames()
    {
        var finished = new FlightSequenceStateMachine();
        // An index of 99 clamps to 9, the finished position, and only the recognised trigger name
        // survives.
        finished.RestoreProgress(new(99, ["Bogus", nameof(PmN1Toga)]));

        Assert.Equal(9, finished.ExportProgress().CurrentSequenceIndex);
        Assert.Equal([nameof(PmN1Toga)], finished.ExportProgress().ConsumedTriggers);
        // A finished sequence drops the rest of the batch, one-time callouts included.
        Assert.Empty(Pass(finished, BeaconLightsOff, PmReversesNormal));

        var restarted = new FlightSequenceStateMachine();
        // A negative index clamps to the start, so the welcome plays again.
        restarted.RestoreProgress(new(-3, []));
        Assert.Equal([WelcomeReady], Pass(restarted, WelcomeReady));
    }

    [Fact]
    public void OnlyAFinishedSequenceResetsAndOnlyOnceShutDown()
    {
        var shutDown = AnnouncementRuleEngineTests.Parked();
        var machine = new FlightSequenceStateMachine();
        // A fresh, unfinished machine does not reset even for a parked snapshot.
        Assert.False(machine.ShouldResetFor(shutDown));

        machine.RestoreProgress(new(9, [nameof(WelcomeReady)]));
        // A lit beacon counts as not shut down, so a finished machine still does not reset.
        Assert.False(machine.ShouldResetFor(shutDown with { BeaconLightOn = true }));
        Assert.True(machine.ShouldResetFor(shutDown));

        // `Reset` returns the index to 0 and clears the consumed set, so `WelcomeReady` can play
        // again.
        machine.Reset();
        Assert.Equal(0, machine.ExportProgress().CurrentSequenceIndex);
        Assert.Equal([WelcomeReady], Pass(machine, WelcomeReady));
    }
}
