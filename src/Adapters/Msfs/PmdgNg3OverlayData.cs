/*
 * Holds one immutable snapshot of aircraft state: model, sign and engine start selectors, lighting
 * switches and twelve door flags. LNAV and VNAV flags default to false, so callers may omit them.
 */
namespace NorriLix.Desktop.Adapters.Msfs;

public sealed record PmdgNg3OverlayData(
    ushort AircraftModel,
    byte NoSmokingSelector,
    byte FastenBeltsSelector,
    byte EngineStartSelector1,
    byte EngineStartSelector2,
    bool AntiCollisionOn,
    byte PositionSwitch,
    bool ForwardEntryOpen,
    bool ForwardServiceOpen,
    bool AirstairOpen,
    bool LeftFwdOverwingOpen,
    bool RightFwdOverwingOpen,
    bool ForwardCargoOpen,
    bool EquipmentOpen,
    bool LeftAftOverwingOpen,
    bool RightAftOverwingOpen,
    bool AftCargoOpen,
    bool AftEntryOpen,
    bool AftServiceOpen,
    bool LnavActive = false,
    bool VnavActive = false)
{
    /// <summary>
    /// Recomputed on each read as an OR over all twelve door flags: true when at least one is open.
    /// </summary>
    public bool AnyDoorOpen =>
        ForwardEntryOpen ||
        ForwardServiceOpen ||
        AirstairOpen ||
        LeftFwdOverwingOpen ||
        RightFwdOverwingOpen ||
        ForwardCargoOpen ||
        EquipmentOpen ||
        LeftAftOverwingOpen ||
        RightAftOverwingOpen ||
        AftCargoOpen ||
        AftEntryOpen ||
        AftServiceOpen;
}
