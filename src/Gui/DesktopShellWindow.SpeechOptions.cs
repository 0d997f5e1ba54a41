/*
 * Holds static lookup data for the shell window's speech options: a table pairing each SpeechType
 * with a label, the subset of pilot-monitoring callout types, and a record describing one step of
 * dispatching a simulator voice command.
 */
using System;
using System.Windows;
using NorriLix.Desktop.Domain;

namespace NorriLix.Desktop.Gui;

public partial class DesktopShellWindow : Window
{
    /// <summary>
    /// Entries run in flight order from boarding to disarming doors, followed by the PM callouts.
    /// Labels do not always echo the enum names, so match on the SpeechType, not the text. For
    /// example, AfterTakeoffPilot reads "10,000 ft climb - pilot".
    /// </summary>
    private static readonly SpeechOptionItem[] SpeechOptions =
    {
        new(SpeechType.Boarding, "Boarding"),
        new(SpeechType.Welcome, "Welcome"),
        new(SpeechType.DoorCheck, "Door check"),
        new(SpeechType.DoorClosed, "Doors closed"),
        new(SpeechType.Safety, "Safety briefing"),
        new(SpeechType.BeforeTakeoffPilot, "Before takeoff - pilot"),
        new(SpeechType.BeforeTakeoffCabin, "Before takeoff - cabin crew"),
        new(SpeechType.AfterTakeoffPilot, "10,000 ft climb - pilot"),
        new(SpeechType.AfterTakeoffCabin, "10,000 ft climb - cabin crew"),
        new(SpeechType.Cruise, "Cruise service"),
        new(SpeechType.Turbulence, "Turbulence advisory"),
        new(SpeechType.DescentPilot, "Top of descent - pilot"),
        new(SpeechType.DescentCabin, "Top of descent - cabin crew"),
        new(SpeechType.LandingPilot, "10,000 ft descent - pilot"),
        new(SpeechType.LandingCabin, "10,000 ft descent - cabin crew"),
        new(SpeechType.AfterLanding, "After landing"),
        new(SpeechType.DisarmDoors, "Beacon off / doors"),
        new(SpeechType.PmN1Toga, "PM: N1 TOGA"),
        new(SpeechType.PmThrustSet, "PM: Thrust set"),
        new(SpeechType.PmAccelerationAltitude, "PM: Acceleration altitude"),
        new(SpeechType.PmClimbThrustSet, "PM: Climb thrust set"),
        new(SpeechType.PmSpeedbrakesUp, "PM: Speedbrakes up"),
        new(SpeechType.PmReversesNormal, "PM: Reverses normal")
    };

    /// <summary>
    /// The same six Pm-prefixed types that close SpeechOptions. Keep both arrays in step when
    /// adding a callout.
    /// </summary>
    private static readonly SpeechType[] Boeing737PmCallouts =
    {
        SpeechType.PmN1Toga,
        SpeechType.PmThrustSet,
        SpeechType.PmAccelerationAltitude,
        SpeechType.PmClimbThrustSet,
        SpeechType.PmSpeedbrakesUp,
        SpeechType.PmReversesNormal
    };


    /// <summary>
    /// Both trailing values are nullable so a step can omit a delay or a third-party event id. The
    /// id defaults to null, so callers may leave it out.
    /// </summary>
    private sealed record MsfsVoiceCommandDispatchStep(
        string EventName,
        string LogLabel,
        uint Parameter,
        TimeSpan? DelayBeforeExecution,
        uint? PmdgThirdPartyEventId = null);

}
