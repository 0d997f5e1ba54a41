/*
 * Lists the events that can set off a cabin announcement or pilot callout.
 */
namespace NorriLix.Desktop.Domain;

/// <summary>
/// Members take implicit values from zero in declaration order, so reordering changes them.
/// </summary>
public enum AnnouncementTrigger
{
    BoardingDoorsOpen,
    WelcomeReady,
    BeforeTakeoff,
    PushbackStarted,
    DoorsClosed,
    SafetyBriefing,
    PassingTenThousandClimb,
    CabinService,
    TurbulenceDetected,
    DescentStarted,
    PassingTenThousandDescent,
    Touchdown,
    PmN1Toga,
    PmAccelerationAltitude,
    PmSpeedbrakesUp,
    PmReversesNormal,
    AfterLandingFlapsUp,
    BeaconLightsOff
}
