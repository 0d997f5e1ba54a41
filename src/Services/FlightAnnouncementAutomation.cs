using System.Threading.Channels;
using NorriLix.Desktop.Automation;
using NorriLix.Desktop.Domain;
using NorriLix.Desktop.Services.Playback;

namespace NorriLix.Desktop.Services;

/// <summary>
/// Plays the cached announcement package as the simulator's flight passes each moment: triggers
/// from the adapter pass the flight sequence, and one player plays what they map to, in order.
/// </summary>
public sealed class FlightAnnouncementAutomation(
    ISimulatorAdapter adapter,
    IAudioPlaybackService playback,
    CachedSpeechPackage package,
    Action<string> onLog,
    Action<SimulatorEvent>? onEvent = null)
{
    private static readonly TimeSpan FollowUpCalloutDelay = TimeSpan.FromSeconds(2);

    // Touchdown has no entry: it plays nothing.
    private static readonly Dictionary<AnnouncementTrigger, SpeechType[]> SpeechTypesByTrigger = new()
    {
        [AnnouncementTrigger.BoardingDoorsOpen] = [SpeechType.Boarding],
        [AnnouncementTrigger.WelcomeReady] = [SpeechType.Welcome],
        [AnnouncementTrigger.PushbackStarted] = [SpeechType.DoorCheck],
        [AnnouncementTrigger.DoorsClosed] = [SpeechType.DoorClosed],
        [AnnouncementTrigger.SafetyBriefing] = [SpeechType.Safety],
        [AnnouncementTrigger.BeforeTakeoff] = [SpeechType.BeforeTakeoffPilot, SpeechType.BeforeTakeoffCabin],
        [AnnouncementTrigger.PassingTenThousandClimb] = [SpeechType.AfterTakeoffPilot, SpeechType.AfterTakeoffCabin],
        [AnnouncementTrigger.CabinService] = [SpeechType.Cruise],
        [AnnouncementTrigger.TurbulenceDetected] = [SpeechType.Turbulence],
        [AnnouncementTrigger.DescentStarted] = [SpeechType.DescentPilot, SpeechType.DescentCabin],
        [AnnouncementTrigger.PassingTenThousandDescent] = [SpeechType.LandingPilot, SpeechType.LandingCabin],
        [AnnouncementTrigger.AfterLandingFlapsUp] = [SpeechType.AfterLanding],
        [AnnouncementTrigger.BeaconLightsOff] = [SpeechType.DisarmDoors],
        [AnnouncementTrigger.PmN1Toga] = [SpeechType.PmN1Toga, SpeechType.PmThrustSet],
        [AnnouncementTrigger.PmAccelerationAltitude] = [SpeechType.PmAccelerationAltitude, SpeechType.PmClimbThrustSet],
        [AnnouncementTrigger.PmSpeedbrakesUp] = [SpeechType.PmSpeedbrakesUp],
        [AnnouncementTrigger.PmReversesNormal] = [SpeechType.PmReversesNormal]
    };

    /// <summary>
    /// Each callout's follow-up comes once the thrust has had time to settle.
    /// </summary>
    private static readonly SpeechType[] DelayedFollowUps = [SpeechType.PmThrustSet, SpeechType.PmClimbThrustSet];

    public async Task RunAsync(double? plannedCruiseAltitudeFt, CancellationToken cancellationToken = default)
    {
        var sequence = new FlightSequenceStateMachine();
        var synced = false;
        // One queue entry per trigger, so a trigger's items share one intercom pickup and hangup.
        var queue = Channel.CreateUnbounded<IReadOnlyList<AnnouncementPlaybackItem>>();
        var player = PlayQueueAsync(queue.Reader, cancellationToken);
        try
        {
            await foreach (var simulatorEvent in adapter.StreamEventsAsync(plannedCruiseAltitudeFt, cancellationToken))
            {
                onEvent?.Invoke(simulatorEvent);
                if (simulatorEvent.Type == "flight_snapshot")
                {
                    // A start at the gate or in flight passes, silently, the steps the aircraft is
                    // already past; a finished flight, parked and shut down, lets the next one begin.
                    var snapshot = ToFlightSnapshot(simulatorEvent);
                    if (!synced)
                    {
                        sequence.SyncFromSnapshot(snapshot);
                        synced = true;
                    }

                    if (sequence.ShouldResetFor(snapshot))
                    {
                        sequence.Reset();
                    }

                    continue;
                }

                if (simulatorEvent.Type != "announcement_trigger")
                {
                    continue;
                }

                var announcement = new TriggeredAnnouncement(
                    Enum.Parse<AnnouncementTrigger>(simulatorEvent.Data["trigger"]),
                    simulatorEvent.Data["reason"]);
                if (sequence.FilterForSequence([announcement]).Count == 0)
                {
                    onLog($"{announcement.Trigger} held back by the flight sequence ({announcement.Reason}).");
                    continue;
                }

                var items = MapToPlaybackItems(announcement);
                if (items.Count > 0)
                {
                    queue.Writer.TryWrite(items);
                }
            }
        }
        finally
        {
            // Whether the stream ended or failed, what is already queued still plays first.
            queue.Writer.Complete();
            await player;
        }
    }

    /// <summary>
    /// The snapshot a flight_snapshot event describes, under the keys the MSFS adapter writes.
    /// </summary>
    private static FlightSnapshot ToFlightSnapshot(SimulatorEvent snapshotEvent)
    {
        var data = snapshotEvent.Data;
        bool Flag(string key) => bool.Parse(data[key]);
        double Number(string key) => double.Parse(data[key]);
        return new(
            data["simulator"],
            snapshotEvent.OccurredAt,
            data["aircraft_name"],
            data["aircraft_icao"],
            Flag("on_ground"),
            Number("altitude_ft"),
            Number("height_agl_ft"),
            Number("vertical_speed_fpm"),
            Number("ground_speed_kt"),
            Flag("parking_brake"),
            Flag("beacon_on"),
            Number("no_smoking_dn"),
            Flag("strobe_on"),
            Flag("seatbelt_on"),
            CabinReady: Flag("doors_closed"),
            DoorOpen: Flag("door_open"),
            DoorsClosed: Flag("doors_closed"),
            Starter2Position: double.TryParse(data["starter2_pos"], out var starter2) ? starter2 : null,
            PushbackActive: Flag("pushback_active"),
            FlapsExtended: Flag("flaps_extended"),
            EngineN1Percent: Number("engine_n1_percent"),
            LnavActive: Flag("lnav_active"),
            VnavSpeedActive: Flag("vnav_speed_active"),
            SpeedbrakesDeployed: Flag("speedbrakes_deployed"),
            ReversesDeployed: Flag("reverses_deployed"),
            TurbulenceLevel: data["turbulence"]);
    }

    private List<AnnouncementPlaybackItem> MapToPlaybackItems(TriggeredAnnouncement announcement)
    {
        var items = new List<AnnouncementPlaybackItem>();
        foreach (var type in SpeechTypesByTrigger.GetValueOrDefault(announcement.Trigger, []))
        {
            var audio = package.Announcements.FirstOrDefault(candidate => candidate.Type == type);
            if (audio is null)
            {
                onLog($"{announcement.Trigger}: no {type} audio in the package, skipped.");
                continue;
            }

            items.Add(new(
                type,
                audio.Title,
                audio.AudioFilePath,
                announcement.Trigger.ToString(),
                DelayedFollowUps.Contains(type) ? FollowUpCalloutDelay : null));
        }

        return items;
    }

    private async Task PlayQueueAsync(ChannelReader<IReadOnlyList<AnnouncementPlaybackItem>> reader, CancellationToken cancellationToken)
    {
        await foreach (var items in reader.ReadAllAsync(cancellationToken))
        {
            // Cabin and pilot announcements go out over the cabin intercom; PM callouts are spoken
            // in the flight deck. A trigger maps to one kind only.
            var overIntercom = !items[0].Type.ToString().StartsWith("Pm", StringComparison.Ordinal);
            try
            {
                if (overIntercom)
                {
                    await playback.PlayCabinIntercomPickupEffectAsync(cancellationToken);
                }

                foreach (var item in items)
                {
                    if (item.DelayBeforePlayback is { } delay)
                    {
                        await Task.Delay(delay, cancellationToken);
                    }

                    onLog($"Playing {item.Title} ({item.Source}).");
                    await playback.PlayAsync(item.AudioFilePath, cancellationToken);
                }

                if (overIntercom)
                {
                    await playback.PlayCabinIntercomHangupEffectAsync(cancellationToken);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // One failed playback must not silence the rest of the flight.
                onLog($"Playback of {items[0].Source} failed: {exception.Message}");
            }
        }
    }
}
