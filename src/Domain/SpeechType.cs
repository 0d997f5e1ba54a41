/*
 * Names the kinds of spoken messages, split into cabin, pilot and pilot-monitoring callouts.
 */
namespace NorriLix.Desktop.Domain;

/// <summary>
/// Values count up from zero in declaration order, so inserting a member shifts every later one.
/// </summary>
public enum SpeechType
{
    Boarding,
    Welcome,
    DoorCheck,
    DoorClosed,
    Safety,
    BeforeTakeoffPilot,
    BeforeTakeoffCabin,
    AfterTakeoffPilot,
    AfterTakeoffCabin,
    Cruise,
    Turbulence,
    DescentPilot,
    DescentCabin,
    LandingPilot,
    LandingCabin,
    AfterLanding,
    DisarmDoors,
    PmN1Toga,
    PmThrustSet,
    PmAccelerationAltitude,
    PmClimbThrustSet,
    PmSpeedbrakesUp,
    PmReversesNormal
}
