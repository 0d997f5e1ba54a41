/*
 * Declares two immutable records: one timestamped reading of aircraft and cabin state from a
 * simulator, and a timestamped simulator event carrying string key-value data.
 */
namespace NorriLix.Desktop.Domain;

    /// <summary>
    /// Positional record, so equality compares every field by value; Starter2Position is the only
    /// nullable numeric field.
    /// </summary>
    public sealed record FlightSnapshot(
        string Simulator,
        DateTimeOffset Timestamp,
        string AircraftName,
        string AircraftIcao,
        bool OnGround,
        double AltitudeFt,
        double HeightAboveGroundFt,
        double VerticalSpeedFpm,
        double GroundSpeedKt,
        bool ParkingBrake,
        bool BeaconLightOn,
        double NoSmokingState,
        bool StrobeLightOn,
        bool SeatbeltSignOn,
        bool CabinReady,
        bool DoorOpen,
        bool DoorsClosed,
        double? Starter2Position,
        bool PushbackActive,
        bool FlapsExtended,
        double EngineN1Percent,
        bool LnavActive,
        bool VnavSpeedActive,
        bool SpeedbrakesDeployed,
        bool ReversesDeployed,
        string TurbulenceLevel);

    /// <summary>
    /// Record equality compares Data with the dictionary's own Equals, which for a standard
    /// Dictionary means reference identity, not matching entries.
    /// </summary>
    public sealed record SimulatorEvent(
        string Type,
        DateTimeOffset OccurredAt,
        string Source,
        IReadOnlyDictionary<string, string> Data);
