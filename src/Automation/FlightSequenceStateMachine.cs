/*
 * Enforces the order of announcements. Nine sequence triggers are walked with an index, and a raw
 * trigger passes only if it is the expected step or if every step it jumps over is skippable.
 * Triggers outside the sequence go through gating rules and a consumed set that makes most of them
 * one-shot. The index and consumed set can be exported, restored or reset. ShouldResetFor tells
 * the caller when a completed flight is parked cold again.
 */
using NorriLix.Desktop.Domain;

namespace NorriLix.Desktop.Automation;

public sealed class FlightSequenceStateMachine
{
    private static readonly AnnouncementTrigger[] Sequence =
    [
        AnnouncementTrigger.WelcomeReady,
        AnnouncementTrigger.PushbackStarted,
        AnnouncementTrigger.BeforeTakeoff,
        AnnouncementTrigger.PassingTenThousandClimb,
        AnnouncementTrigger.CabinService,
        AnnouncementTrigger.DescentStarted,
        AnnouncementTrigger.PassingTenThousandDescent,
        AnnouncementTrigger.AfterLandingFlapsUp,
        AnnouncementTrigger.BeaconLightsOff
    ];

    /// <summary>
    /// Non-sequence triggers missing from this list, such as TurbulenceDetected and Touchdown, pass
    /// every time they are raised.
    /// </summary>
    private static readonly AnnouncementTrigger[] SingleUseNonSequenceTriggers =
    [
        AnnouncementTrigger.BoardingDoorsOpen,
        AnnouncementTrigger.DoorsClosed,
        AnnouncementTrigger.SafetyBriefing,
        AnnouncementTrigger.PmN1Toga,
        AnnouncementTrigger.PmAccelerationAltitude,
        AnnouncementTrigger.PmSpeedbrakesUp,
        AnnouncementTrigger.PmReversesNormal
    ];

    /// <summary>
    /// Example: at index 1, a PassingTenThousandClimb at index 3 jumps over PushbackStarted and
    /// BeforeTakeoff and is accepted. At index 0 it is dropped, because WelcomeReady cannot be
    /// skipped.
    /// </summary>
    private static readonly AnnouncementTrigger[] SkippableSequenceTriggers =
    [
        AnnouncementTrigger.PushbackStarted,
        AnnouncementTrigger.BeforeTakeoff
    ];

    /// <summary>
    /// Holds sequence steps that were reached as well as one-shot events. Steps that were jumped
    /// over are not added.
    /// </summary>
    private readonly HashSet<AnnouncementTrigger> _consumed = new();

    private int _currentIndex;

    public void Reset()
    {
        _consumed.Clear();
        _currentIndex = 0;
    }

    public FlightSequenceProgress ExportProgress()
        => new(_currentIndex, _consumed.Select(trigger => trigger.ToString()).ToArray());

    public void RestoreProgress(FlightSequenceProgress progress)
    {
        // An out-of-range stored index is clamped to 0..9, and names that do not parse as triggers
        // are ignored.
        _currentIndex = Math.Clamp(progress.CurrentSequenceIndex, 0, Sequence.Length);
        _consumed.Clear();
        foreach (var trigger in progress.ConsumedTriggers)
        {
            if (Enum.TryParse<AnnouncementTrigger>(trigger, out var parsed))
            {
                _ = _consumed.Add(parsed);
            }
        }
    }

    /// <summary>
    /// This holds only after all nine steps, with the aircraft parked on the brake below 2 kt and
    /// every listed light, sign, flap and door state off.
    /// </summary>
    public bool ShouldResetFor(FlightSnapshot current) => _currentIndex >= Sequence.Length
        && current is
        {
            OnGround: true,
            ParkingBrake: true,
            GroundSpeedKt: < 2,
            SeatbeltSignOn: false,
            BeaconLightOn: false,
            StrobeLightOn: false,
            FlapsExtended: false,
            PushbackActive: false,
            DoorOpen: false
        };

    /// <summary>
    /// The loop advances while the expected step is already true. Only WelcomeReady has such a
    /// condition, so at most one step is advanced here.
    /// </summary>
    public void SyncFromSnapshot(FlightSnapshot current)
    {
        while (_currentIndex < Sequence.Length)
        {
            var expected = Sequence[_currentIndex];
            if (!IsSatisfiedBySnapshot(expected, current))
            {
                break;
            }

            _ = _consumed.Add(expected);
            _currentIndex++;
        }
    }

    /// <summary>
    /// Triggers are handled in list order, so a sequence trigger accepted earlier in the same list
    /// can change the index that later triggers are checked against.
    /// </summary>
    public IReadOnlyList<TriggeredAnnouncement> FilterForSequence(IReadOnlyList<TriggeredAnnouncement> rawTriggers)
    {
        var ordered = new List<TriggeredAnnouncement>();
        foreach (var trigger in rawTriggers)
        {
            if (!IsSequenceControlled(trigger.Trigger))
            {
                // Once WelcomeReady and PushbackStarted have both been passed, a door opening no
                // longer announces boarding.
                if (trigger.Trigger == AnnouncementTrigger.BoardingDoorsOpen && _currentIndex > 1)
                {
                    continue;
                }

                // The acceleration callout needs PmN1Toga to have been accepted first, either
                // earlier in this list or in a previous call.
                if (trigger.Trigger == AnnouncementTrigger.PmAccelerationAltitude
                    && !_consumed.Contains(AnnouncementTrigger.PmN1Toga))
                {
                    continue;
                }

                // DoorsClosed waits for the boarding door event.
                if (trigger.Trigger == AnnouncementTrigger.DoorsClosed
                    && !_consumed.Contains(AnnouncementTrigger.BoardingDoorsOpen))
                {
                    continue;
                }

                // One-time events fire at most once.
                if (IsSingleUseNonSequenceTrigger(trigger.Trigger) && !_consumed.Add(trigger.Trigger))
                {
                    continue;
                }

                // Because BoardingDoorsOpen itself stays consumed, any later BoardingDoorsOpen is
                // dropped above before it reaches this line.
                if (trigger.Trigger == AnnouncementTrigger.BoardingDoorsOpen)
                {
                    // Opening the boarding door re-arms the doors-closed announcement.
                    _ = _consumed.Remove(AnnouncementTrigger.DoorsClosed);
                }

                ordered.Add(trigger);
                continue;
            }

            // After the last step, this trigger and every trigger after it in the list are
            // dropped, including non-sequence ones.
            if (_currentIndex >= Sequence.Length)
            {
                break;
            }

            var expected = Sequence[_currentIndex];
            if (trigger.Trigger == expected && !_consumed.Contains(trigger.Trigger))
            {
                ordered.Add(trigger);
                _ = _consumed.Add(trigger.Trigger);
                _currentIndex++;
                continue;
            }

            var triggerIndex = Array.IndexOf(Sequence, trigger.Trigger);
            // A trigger for an earlier step, or the current step when it is already consumed, is
            // dropped without moving the index.
            if (triggerIndex <= _currentIndex)
            {
                continue;
            }

            if (!CanSkipSequenceRange(_currentIndex, triggerIndex))
            {
                continue;
            }

            // Skipped steps only move the index; they are not marked consumed.
            while (_currentIndex < triggerIndex)
            {
                _currentIndex++;
            }

            ordered.Add(trigger);
            _ = _consumed.Add(trigger.Trigger);
            _currentIndex++;
        }

        return ordered;
    }

    private static bool IsSequenceControlled(AnnouncementTrigger trigger)
        => Sequence.Contains(trigger);

    private static bool IsSingleUseNonSequenceTrigger(AnnouncementTrigger trigger)
        => SingleUseNonSequenceTriggers.Contains(trigger);

    private static bool CanSkipSequenceRange(int fromIndex, int toIndex)
    {
        if (fromIndex < 0 || toIndex <= fromIndex || toIndex > Sequence.Length)
        {
            return false;
        }

        for (var index = fromIndex; index < toIndex; index++)
        {
            if (!SkippableSequenceTriggers.Contains(Sequence[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Uses the seat belt sign directly, whatever welcome signal the tuning profile selects, and
    /// also requires the parking brake.
    /// </summary>
    private static bool IsSatisfiedBySnapshot(AnnouncementTrigger trigger, FlightSnapshot current)
    {
        return trigger switch
        {
            AnnouncementTrigger.WelcomeReady => current is
            {
                OnGround: true,
                ParkingBrake: true,
                GroundSpeedKt: < 2,
                SeatbeltSignOn: true
            },
            _ => false
        };
    }
}

/// <summary>
/// Carries the index and the consumed trigger names as strings, in the form written by
/// ExportProgress and read by RestoreProgress.
/// </summary>
public sealed record FlightSequenceProgress(
    int CurrentSequenceIndex,
    IReadOnlyList<string> ConsumedTriggers);
