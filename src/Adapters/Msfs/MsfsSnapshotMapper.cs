using NorriLix.Desktop.Domain;
using NorriLix.Desktop.Services;

namespace NorriLix.Desktop.Adapters.Msfs;

/// <summary>
/// Builds the rule engine's snapshot from the generic SimConnect variables, letting add-on data
/// win where the generic variables do not follow the add-on's own switches: the PMDG SDK block
/// first, then the Fenix signals, each Fenix signal falling back to its generic field when absent.
/// </summary>
public static class MsfsSnapshotMapper
{
    public static FlightSnapshot Map(
        string simulatorId,
        DateTimeOffset timestamp,
        MsfsAircraftDataSnapshot snapshot,
        AircraftAutomationProfile profile,
        PmdgNg3OverlayData? pmdgOverlay)
    {
        FenixA320SignalSnapshot? fenix = snapshot.FenixSignals;
        bool genericDoorOpen = snapshot.ExitOpenPercentages?.Any(percent => percent > 0) == true;
        bool doorOpen = pmdgOverlay?.AnyDoorOpen ?? (fenix?.DoorsClosed is { } fenixDoorsClosed ? !fenixDoorsClosed : genericDoorOpen);

        return new FlightSnapshot(
            simulatorId,
            timestamp,
            snapshot.AircraftTitle ?? string.Empty,
            snapshot.AircraftIcao ?? string.Empty,
            snapshot.OnGround,
            snapshot.AltitudeFt,
            snapshot.HeightAboveGroundFt,
            snapshot.VerticalSpeedFpm,
            snapshot.GroundSpeedKt,
            fenix?.ParkingBrakeOn ?? snapshot.ParkingBrake,
            pmdgOverlay?.AntiCollisionOn ?? fenix?.BeaconLightOn ?? snapshot.BeaconLightOn,
            // No generic SimConnect variable carries the no-smoking sign, so without an add-on it reads as off.
            pmdgOverlay?.NoSmokingSelector ?? fenix?.NoSmokingState ?? 0,
            // Position switch 2 is STROBE & STEADY in the SDK header's naming (0 OFF, 1 STEADY).
            pmdgOverlay is not null ? pmdgOverlay.PositionSwitch == 2 : fenix?.StrobeLightOn ?? snapshot.StrobeLightOn,
            // Selector 0 is OFF; ON and AUTO both light the sign while the aircraft is on the ground.
            pmdgOverlay is not null ? pmdgOverlay.FastenBeltsSelector != 0 : fenix?.SeatbeltSignOn ?? snapshot.SeatbeltSignOn,
            CabinReady: !doorOpen,
            DoorOpen: doorOpen,
            DoorsClosed: !doorOpen,
            Starter2Position: pmdgOverlay?.EngineStartSelector2,
            PushbackActive: fenix?.PushbackActive ?? snapshot.PushbackAttached,
            FlapsExtended: fenix?.FlapsExtended ?? snapshot.FlapsHandlePercent > 0,
            EngineN1Percent: Math.Max(snapshot.Engine1N1Percent, snapshot.Engine2N1Percent),
            LnavActive: snapshot.LnavActive,
            VnavSpeedActive: snapshot.VnavSpeedActive,
            SpeedbrakesDeployed: snapshot.SpeedbrakesDeployed,
            ReversesDeployed: snapshot.ReversesDeployed,
            TurbulenceLevel: ClassifyTurbulence(snapshot.GForce));
    }

    /// <summary>
    /// Bands of the load-factor swing around 1 g, roughly those used in pilot turbulence reports.
    /// </summary>
    private static string ClassifyTurbulence(double gForce)
    {
        double deviation = Math.Abs(gForce - 1);
        return deviation switch
        {
            >= 0.5 => "severe",
            >= 0.2 => "moderate",
            >= 0.05 => "light",
            _ => "none"
        };
    }
}
