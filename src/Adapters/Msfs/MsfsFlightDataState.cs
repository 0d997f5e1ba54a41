/*
 * Two immutable records hold one reading of aircraft state from MSFS: flight, light, door and
 * engine values, plus an optional Fenix A320 signal set.
 */
namespace NorriLix.Desktop.Adapters.Msfs;

/// <summary>
/// ExitOpenPercentages may be null, and FenixSignals defaults to null, so callers can leave it out.
/// </summary>
public sealed record MsfsAircraftDataSnapshot(
    string? AircraftTitle,
    string? AircraftIcao,
    bool OnGround,
    double AltitudeFt,
    double HeightAboveGroundFt,
    double VerticalSpeedFpm,
    double GroundSpeedKt,
    bool ParkingBrake,
    bool BeaconLightOn,
    bool StrobeLightOn,
    bool SeatbeltSignOn,
    double[]? ExitOpenPercentages,
    bool PushbackAttached,
    double FlapsHandlePercent,
    double GForce,
    double Engine1N1Percent,
    double Engine2N1Percent,
    bool LnavActive,
    bool VnavSpeedActive,
    bool SpeedbrakesDeployed,
    bool ReversesDeployed,
    FenixA320SignalSnapshot? FenixSignals = null);

/// <summary>
/// Each member is nullable, so any signal can be left unset independently of the others.
/// </summary>
public sealed record FenixA320SignalSnapshot(
    bool? SeatbeltSignOn,
    double? NoSmokingState,
    bool? BeaconLightOn,
    bool? StrobeLightOn,
    bool? ParkingBrakeOn,
    bool? DoorsClosed,
    bool? PushbackActive,
    bool? FlapsExtended,
    double? EngineModeSelector,
    bool? EngineMaster1On,
    bool? EngineMaster2On);
