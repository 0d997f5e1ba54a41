/*
 * Tests how `MsfsSnapshotMapper.Map` layers its sources into one flight snapshot. The generic
 * SimConnect fields form the base, non-null Fenix signals override them, and PMDG overlay data
 * overrides both. A theory checks that the turbulence level follows how far the G force strays
 * from 1 g.
 */
using NorriLix.Desktop.Adapters.Msfs;
using NorriLix.Desktop.Services;
using Xunit;

namespace NorriLix.Desktop.Tests;

public sealed class MsfsSnapshotMapperTests
{
    /// <summary>
    /// Beacon, strobe and pushback are null here, so those values must come from the generic
    /// fields.
    /// </summary>
    private static readonly FenixA320SignalSnapshot Fenix = new(
        SeatbeltSignOn: true,
        NoSmokingState: 1,
        BeaconLightOn: null,
        StrobeLightOn: null,
        ParkingBrakeOn: false,
        DoorsClosed: true,
        PushbackActive: null,
        FlapsExtended: false,
        EngineModeSelector: 1,
        EngineMaster1On: true,
        EngineMaster2On: true);

    /// <summary>
    /// Only the named arguments matter to these tests; the positional ones are left at zero or
    /// false.
    /// </summary>
    private static readonly PmdgNg3OverlayData Pmdg = new(
        0, NoSmokingSelector: 2, FastenBeltsSelector: 0, 1, EngineStartSelector2: 1, AntiCollisionOn: false, PositionSwitch: 2,
        false, false, false, false, false, ForwardCargoOpen: true, false, false, false, false, false, false);

    [Fact]
    public void AddOnDataWinsOverGenericFieldsInOrder()
    {
        var generic = Map(Snapshot(null), null);
        // With no add-on data, the second exit at 0.4 opens the door and keeps the cabin from
        // being ready, and a 25% flap handle counts as extended.
        Assert.Equal(("", true, false, false, true, true, 62.0, null, 0.0, false), (generic.AircraftIcao, generic.DoorOpen, generic.DoorsClosed, generic.CabinReady,
            generic.FlapsExtended, generic.BeaconLightOn, generic.EngineN1Percent, generic.Starter2Position, generic.NoSmokingState, generic.SeatbeltSignOn));

        // Fenix signals win where present; a null signal falls back to the generic field.
        var fenix = Map(Snapshot(Fenix), null);
        // Fenix overrides the parking brake, doors and flaps; null pushback falls back to the
        // attached tug, and beacon and strobe keep the generic values.
        Assert.Equal((true, 1.0, true, false, false, true, false, true, true), (fenix.SeatbeltSignOn, fenix.NoSmokingState, fenix.BeaconLightOn, fenix.StrobeLightOn,
            fenix.ParkingBrake, fenix.PushbackActive, fenix.DoorOpen, fenix.CabinReady, !fenix.FlapsExtended));

        var pmdg = Map(Snapshot(Fenix), Pmdg);
        // The PMDG belts selector 0 turns the seatbelt sign off, the anti-collision switch off
        // clears the beacon, and the open forward cargo door overrides Fenix's closed doors.
        Assert.Equal((false, 2.0, false, true, true, false, 1.0), (pmdg.SeatbeltSignOn, pmdg.NoSmokingState, pmdg.BeaconLightOn, pmdg.StrobeLightOn,
            pmdg.DoorOpen, pmdg.DoorsClosed, pmdg.Starter2Position));
        // Only STROBE & STEADY (2) flashes the strobes; STEADY (1) does not.
        Assert.False(Map(Snapshot(null), Pmdg with { PositionSwitch = 1 }).StrobeLightOn);
    }

    /// <summary>
    /// The four cases differ from 1 g by 0.02, 0.1, 0.3 and 0.6.
    /// </summary>
    [Theory]
    [InlineData(1.02, "none")]
    [InlineData(1.1, "light")]
    [InlineData(0.7, "moderate")]
    [InlineData(1.6, "severe")]
    public void TurbulenceLevelFollowsTheGForceDeviation(double gForce, string level)
    {
        Assert.Equal(level, Map(Snapshot(null) with { GForce = gForce }, null).TurbulenceLevel);
    }

    private static Domain.FlightSnapshot Map(MsfsAircraftDataSnapshot snapshot, PmdgNg3OverlayData? pmdg)
    {
        // The simulator id, epoch time and default profile are held fixed, so only the snapshot
        // and overlay vary between cases.
        return MsfsSnapshotMapper.Map("msfs2024", DateTimeOffset.UnixEpoch, snapshot, new AircraftAutomationProfile(), pmdg);
    }

    private static MsfsAircraftDataSnapshot Snapshot(FenixA320SignalSnapshot? fenix)
    {
        // Baseline values: on ground, parking brake set, beacon on, strobe and seatbelts off, tug
        // attached, 1 g, and 62 as the N1 value.
        return new MsfsAircraftDataSnapshot(
            "Airliner", null, OnGround: true, 100, 0, 0, 0, ParkingBrake: true, BeaconLightOn: true, StrobeLightOn: false, SeatbeltSignOn: false,
            ExitOpenPercentages: [0, 0.4, 0, 0], PushbackAttached: true, FlapsHandlePercent: 0.25, GForce: 1, 40, 62, false, false, false, false, fenix);
    }
}
