/*
 * Turns pairs of consecutive flight snapshots into announcement triggers, plus one time-based
 * cruise trigger. The static engine compares a previous and a current snapshot and fires mostly on
 * edges, where a condition was false before and is true now, so repeated calls with unchanged
 * state usually add nothing. On a first call with no previous snapshot, it checks only the
 * door-open and safety-briefing conditions against the current state. Cruise needs a condition to
 * hold over time, so a separate monitor keeps a start time and a one-shot flag across calls until
 * Reset. Both use a default tuning profile when none is given.
 */
using NorriLix.Desktop.Domain;

namespace NorriLix.Desktop.Automation;

public static class AnnouncementRuleEngine
{
    private const double MinimumTurbulenceAnnouncementAltitudeFt = 15000;
    private const double MinimumSafetyAnnouncementGroundSpeedKt = 0.5;
    private const double TakeoffN1Percent = 70;
    private const double MaximumTakeoffCalloutGroundSpeedKt = 80;
    private const double AccelerationAltitudeFt = 800;
    private const double MinimumAccelerationCalloutVerticalSpeedFpm = 300;

    /// <summary>
    /// Triggers come back in the fixed order of the checks below, and several can fire in one call;
    /// for example, strobes switched on and N1 crossing 70% between the same two snapshots yield
    /// BeforeTakeoff then PmN1Toga.
    /// </summary>
    public static IReadOnlyList<TriggeredAnnouncement> Evaluate(
        FlightSnapshot? previous,
        FlightSnapshot current,
        AutomationTuningProfile? tuning = null)
    {
        var appliedTuning = tuning ?? new AutomationTuningProfile();
        var triggered = new List<TriggeredAnnouncement>();
        // Welcome readiness means stationary on the ground below 2 kt with the tuned welcome
        // signal on. It is computed for both snapshots so that only the change from false to true
        // fires.
        var welcomeReady = current.OnGround
            && WelcomeReadySignalSatisfied(current, appliedTuning)
            && current.GroundSpeedKt < 2;
        var movingOnGround = IsSafetyMovementSatisfied(current);

        // With nothing to compare against, state that already holds is reported directly;
        // WelcomeReady and every later edge-based trigger cannot fire from a first snapshot.
        if (previous is null)
        {
            if (current.DoorOpen && current.OnGround && !current.PushbackActive)
            {
                triggered.Add(new(
                    AnnouncementTrigger.BoardingDoorsOpen,
                    "Initial snapshot shows a cabin door already open while parked for departure."));
            }

            // When pushback and ground movement both hold, the reason text names pushback.
            if (movingOnGround || current.PushbackActive)
            {
                triggered.Add(new(
                    AnnouncementTrigger.SafetyBriefing,
                    current.PushbackActive
                        ? "Initial snapshot shows pushback/tow already active."
                        : "Initial snapshot shows ground movement on the ground with seat belt sign enabled."));
            }

            return triggered;
        }

        if (!previous.DoorOpen && current.DoorOpen && current.OnGround && !current.PushbackActive)
        {
            triggered.Add(new(AnnouncementTrigger.BoardingDoorsOpen, "A cabin door opened while the aircraft was parked for departure."));
        }

        var previousWelcomeReady = previous.OnGround
            && WelcomeReadySignalSatisfied(previous, appliedTuning)
            && previous.GroundSpeedKt < 2;
        // WelcomeReady is held back on the step where the ENG2 starter value first changes from
        // null to a value, even if the welcome-ready edge happens in that same step.
        var starter2PositionAppeared = previous.Starter2Position is null
            && current.Starter2Position is not null;
        if (!starter2PositionAppeared && !previousWelcomeReady && welcomeReady)
        {
            triggered.Add(new(AnnouncementTrigger.WelcomeReady, "Welcome-ready signal became active while the aircraft remained stationary on the ground."));
        }

        // A previous null starter value does not count, so a first reading of 0 does not look like
        // a move to GRD; only a change from a known non-zero position to 0 on the ground does.
        var starter2MovedToGround = current.OnGround
            && previous.Starter2Position is not null
            && previous.Starter2Position != 0
            && current.Starter2Position == 0;
        var previousSafetyMovement = IsSafetyMovementSatisfied(previous);
        // Any of three edges produces a single PushbackStarted; the reason text prefers the
        // starter move, then pushback, then ground movement.
        if (starter2MovedToGround
            || !previousSafetyMovement && movingOnGround
            || !previous.PushbackActive && current.PushbackActive)
        {
            triggered.Add(new(
                AnnouncementTrigger.PushbackStarted,
                starter2MovedToGround
                    ? "ENG2 starter selector moved to GRD."
                    : !previous.PushbackActive && current.PushbackActive
                        ? "Pushback/tow became active."
                        : "Ground movement began with seat belt sign enabled."));
        }

        if (!previous.CabinReady && current.CabinReady)
        {
            triggered.Add(new(AnnouncementTrigger.DoorsClosed, "Zibo door annunciators returned to the closed state."));
        }

        if (!previous.StrobeLightOn && current.StrobeLightOn)
        {
            triggered.Add(new(AnnouncementTrigger.BeforeTakeoff, "Strobe lights were switched on for takeoff."));
        }

        if (IsTakeoffThrustSpool(previous, current))
        {
            triggered.Add(new(AnnouncementTrigger.PmN1Toga, "Takeoff thrust began to spool."));
        }

        if (IsAccelerationAltitudeCallout(previous, current))
        {
            triggered.Add(new(AnnouncementTrigger.PmAccelerationAltitude, "Acceleration altitude reached."));
        }

        // Example: the previous altitude is 9,950 ft and the current one is 10,020 ft; this fires
        // at +1,500 fpm but not at -500 fpm, which is below the -300 fpm floor.
        if (previous.AltitudeFt < 10000
            && current.AltitudeFt >= 10000
            && current.VerticalSpeedFpm >= -300)
        {
            triggered.Add(new(
                AnnouncementTrigger.PassingTenThousandClimb,
                "Aircraft climbed through 10,000 ft."));
        }

        // Only the exact strings "moderate" and "severe" count as caution; any other value,
        // including null, does not.
        var previousTurbulenceCaution = previous.TurbulenceLevel is "moderate" or "severe";
        var currentTurbulenceCaution = current.TurbulenceLevel is "moderate" or "severe";
        // An entry into caution below 15,000 ft fires nothing. Because the next step already sees
        // caution in the previous snapshot, a later climb above 15,000 ft does not fire either
        // unless the level first leaves caution.
        if (!previousTurbulenceCaution
            && currentTurbulenceCaution
            && current.AltitudeFt >= MinimumTurbulenceAnnouncementAltitudeFt)
        {
            triggered.Add(new(
                AnnouncementTrigger.TurbulenceDetected,
                $"Turbulence moved into a caution range above {MinimumTurbulenceAnnouncementAltitudeFt:F0} ft."));
        }

        // Example: with a tuned threshold of -500 fpm at 20,000 ft, a change from -200 to -800 fpm
        // fires, while the same change at 4,000 ft does not.
        if (previous.VerticalSpeedFpm >= appliedTuning.DescentStartVerticalSpeedFpm
            && current.VerticalSpeedFpm < appliedTuning.DescentStartVerticalSpeedFpm
            && current.AltitudeFt > 5000)
        {
            triggered.Add(new(AnnouncementTrigger.DescentStarted, "A meaningful descent profile has started."));
        }

        if (previous.AltitudeFt > 10000
            && current.AltitudeFt <= 10000
            && current.VerticalSpeedFpm < 0)
        {
            triggered.Add(new(
                AnnouncementTrigger.PassingTenThousandDescent,
                "Aircraft descended through 10,000 ft."));
        }

        // A transition to the ground at 30 kt or less is not treated as a touchdown.
        if (!previous.OnGround && current.OnGround && current.GroundSpeedKt > 30)
        {
            triggered.Add(new(AnnouncementTrigger.Touchdown, "Aircraft transitioned from airborne to on-ground at landing speed."));
        }

        // This fires either when spoilers deploy on the ground or when the aircraft lands with
        // them already deployed. The same pattern is used for the reversers below.
        if (current.OnGround && current.SpeedbrakesDeployed)
        {
            if (!previous.SpeedbrakesDeployed || !previous.OnGround)
            {
                triggered.Add(new(AnnouncementTrigger.PmSpeedbrakesUp, "Ground spoilers deployed after touchdown."));
            }
        }

        if (current.OnGround && current.ReversesDeployed)
        {
            if (!previous.ReversesDeployed || !previous.OnGround)
            {
                triggered.Add(new(AnnouncementTrigger.PmReversesNormal, "Thrust reversers deployed after touchdown."));
            }
        }

        if (previous.FlapsExtended && !current.FlapsExtended && current.OnGround)
        {
            triggered.Add(new(AnnouncementTrigger.AfterLandingFlapsUp, "Flaps returned to the retracted position on the ground."));
        }

        // The 3 kt limit keeps a beacon switched off while still rolling from firing.
        if (previous.BeaconLightOn && !current.BeaconLightOn && current.OnGround && current.GroundSpeedKt < 3)
        {
            triggered.Add(new(AnnouncementTrigger.BeaconLightsOff, "Anti-collision lights were switched off after arrival."));
        }

        return triggered;
    }

    /// <summary>
    /// Any WelcomeReadySignal value other than "seatbelt_sign" falls back to a no-smoking state of
    /// exactly 1.
    /// </summary>
    private static bool WelcomeReadySignalSatisfied(
        FlightSnapshot snapshot,
        AutomationTuningProfile tuning)
    {
        return tuning.WelcomeReadySignal == "seatbelt_sign"
            ? snapshot.SeatbeltSignOn
            : snapshot.NoSmokingState == 1;
    }

    /// <summary>
    /// The seat belt sign must be on, and speed must be strictly above 0.5 kt, so small jitter
    /// while parked does not count as movement.
    /// </summary>
    private static bool IsSafetyMovementSatisfied(FlightSnapshot snapshot)
    {
        return snapshot.OnGround
            && snapshot.SeatbeltSignOn
            && snapshot.GroundSpeedKt > MinimumSafetyAnnouncementGroundSpeedKt;
    }

    /// <summary>
    /// Reversers and speedbrakes must be stowed in both snapshots, so an N1 rise in reverse after
    /// landing is not taken as takeoff thrust. Example: N1 going from 45% to 72% at 10 kt with
    /// everything stowed fires; the same rise at 90 kt does not.
    /// </summary>
    private static bool IsTakeoffThrustSpool(FlightSnapshot previous, FlightSnapshot current)
    {
        return current.OnGround
            && current.GroundSpeedKt <= MaximumTakeoffCalloutGroundSpeedKt
            && !previous.ReversesDeployed
            && !current.ReversesDeployed
            && !previous.SpeedbrakesDeployed
            && !current.SpeedbrakesDeployed
            && previous.EngineN1Percent < TakeoffN1Percent
            && current.EngineN1Percent >= TakeoffN1Percent;
    }

    /// <summary>
    /// Height above ground must cross 800 ft upward while climbing at 300 fpm or more; a slow climb
    /// through 800 ft does not fire and cannot fire later at that crossing.
    /// </summary>
    private static bool IsAccelerationAltitudeCallout(FlightSnapshot previous, FlightSnapshot current)
    {
        return !current.OnGround
            && current.VerticalSpeedFpm >= MinimumAccelerationCalloutVerticalSpeedFpm
            && previous.HeightAboveGroundFt < AccelerationAltitudeFt
            && current.HeightAboveGroundFt >= AccelerationAltitudeFt;
    }
}

/// <summary>
/// Fires CabinService once the cruise condition has held continuously for CruiseStableSeconds. Any
/// snapshot that does not qualify restarts the timer, and after firing it returns nothing until
/// Reset.
/// </summary>
public sealed class CruiseDetectionMonitor
{
    private readonly AutomationTuningProfile _tuning;
    private readonly double? _plannedCruiseAltitudeFt;
    private DateTimeOffset? _stabilizedSince;
    private bool _triggered;

    public CruiseDetectionMonitor(
        double? plannedCruiseAltitudeFt = null,
        AutomationTuningProfile? tuning = null)
    {
        // A null, zero or negative planned altitude is treated as absent, which switches the check
        // to the minimum-altitude rule.
        _plannedCruiseAltitudeFt = plannedCruiseAltitudeFt is > 0 ? plannedCruiseAltitudeFt : null;
        _tuning = tuning ?? new AutomationTuningProfile();
    }

    public void Reset()
    {
        _stabilizedSince = null;
        _triggered = false;
    }

    public IReadOnlyList<TriggeredAnnouncement> Evaluate(FlightSnapshot current)
    {
        if (_triggered)
        {
            return [];
        }

        if (!IsStableCruiseCandidate(current))
        {
            _stabilizedSince = null;
            return [];
        }

        // The window starts at the timestamp of the first qualifying snapshot and uses snapshot
        // time, not wall-clock time.
        _stabilizedSince ??= current.Timestamp;
        // Example: with 60 seconds configured, qualifying snapshots at t=0 and t=59 return
        // nothing, and one at t=60 fires. Timestamps that go backwards give a negative span and
        // keep it waiting.
        if (current.Timestamp - _stabilizedSince < TimeSpan.FromSeconds(_tuning.CruiseStableSeconds))
        {
            return [];
        }

        _triggered = true;
        var reason = _plannedCruiseAltitudeFt is { } target
            ? $"Aircraft stabilized within {_tuning.CruiseTargetToleranceFt:0} ft of planned cruise altitude {target:0} for {_tuning.CruiseStableSeconds} seconds."
            : $"Aircraft remained level above {_tuning.CruiseMinAltitudeFt:0} ft with low vertical speed for {_tuning.CruiseStableSeconds} seconds.";
        return [new(AnnouncementTrigger.CabinService, reason)];
    }

    /// <summary>
    /// The aircraft must be airborne with an absolute vertical speed within the tuned limit. It
    /// must then be within tolerance of the planned altitude if there is one, or else at or above
    /// the minimum cruise altitude.
    /// </summary>
    private bool IsStableCruiseCandidate(FlightSnapshot current)
    {
        if (current.OnGround
            || Math.Abs(current.VerticalSpeedFpm) > _tuning.CruiseStableVerticalSpeedFpm)
        {
            return false;
        }

        return _plannedCruiseAltitudeFt is { } target
            ? Math.Abs(current.AltitudeFt - target) <= _tuning.CruiseTargetToleranceFt
            : current.AltitudeFt >= _tuning.CruiseMinAltitudeFt;
    }
}
