using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using NorriLix.Desktop.Adapters;
using NorriLix.Desktop.Cloud;
using NorriLix.Desktop.Domain;
using NorriLix.Desktop.Services;
using NorriLix.Desktop.Services.Playback;
using Xunit;

namespace NorriLix.Desktop.Tests;

[Collection("Simulator")]
public sealed class FlightAnnouncementAutomationTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("norrilix-automation-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task ScriptedMsfsDeparturePlaysTheCachedPackageInFlightOrder()
    {
        string[] columns = ["SIM ON GROUND", "BRAKE PARKING POSITION", "G FORCE", "EXIT OPEN:0", "CABIN SEATBELTS ALERT SWITCH", "PUSHBACK ATTACHED", "TURB ENG N1:1", "TURB ENG N1:2", "TITLE", "ATC MODEL"];
        var state = new Dictionary<string, string> { ["SIM ON GROUND"] = "1", ["BRAKE PARKING POSITION"] = "1", ["G FORCE"] = "1", ["EXIT OPEN:0"] = "1", ["CABIN SEATBELTS ALERT SWITCH"] = "0", ["PUSHBACK ATTACHED"] = "0", ["TURB ENG N1:1"] = "20", ["TURB ENG N1:2"] = "20", ["TITLE"] = "Test Airliner", ["ATC MODEL"] = "TST" };
        var script = new StringBuilder(string.Join(",", columns)).AppendLine();
        // Applies the changes to the running state, then writes the whole row, so every column not
        // changed keeps its previous value.
        void Row(params (string Column, string Value)[] changes)
        {
            foreach (var (column, value) in changes)
            {
                state[column] = value;
            }

            script.AppendLine(string.Join(",", columns.Select(column => state[column])));
        }

        Row();                                                // door open at the gate: boarding
        Row(("EXIT OPEN:0", "0"));                            // doors closed
        Row(("CABIN SEATBELTS ALERT SWITCH", "1"));           // belts on while parked: welcome
        Row(("PUSHBACK ATTACHED", "1"));                      // pushback: door check
        Row(("TURB ENG N1:1", "75"), ("TURB ENG N1:2", "74")); // takeoff thrust: N1 TOGA, then thrust set
        var scriptPath = Path.Combine(_folder, "departure.csv");
        File.WriteAllText(scriptPath, script.ToString());
        // The window saves the generated package and automation loads it for the same request.
        var cache = new SpeechPackageCache(Path.Combine(_folder, "cache"));
        await SavePackageAsync(cache, SpeechType.Boarding, SpeechType.DoorClosed, SpeechType.Welcome, SpeechType.DoorCheck, SpeechType.PmN1Toga, SpeechType.PmThrustSet);
        // Loading with an equal request has to find the package saved just above.
        var package = await cache.LoadAsync(Request(SpeechType.Boarding, SpeechType.DoorClosed, SpeechType.Welcome, SpeechType.DoorCheck, SpeechType.PmN1Toga, SpeechType.PmThrustSet));
        Assert.NotNull(package);
        var events = new List<SimulatorEvent>();
        var recorder = await RunMsfsStandInAsync(scriptPath, package, events.Add);

        // Each cabin announcement is wrapped in its own intercom pickup and hangup, while the
        // pilot-monitoring callouts play without them.
        Assert.Equal(
            ["pickup", "Boarding", "hangup", "pickup", "DoorClosed", "hangup", "pickup", "Welcome", "hangup", "pickup", "DoorCheck", "hangup", "PmN1Toga", "PmThrustSet"],
            recorder.Played.Select(played => played.Sound));
        // The stamps are Environment.TickCount64 milliseconds, so this requires at least 1.9 s
        // between the last two sounds.
        Assert.True(recorder.Played[^1].AtMs - recorder.Played[^2].AtMs >= 1900, "thrust set follows N1 TOGA after a delay");
        // The adapter also passes its snapshots to onEvent.
        Assert.Contains(events, simulatorEvent => simulatorEvent.Type == "flight_snapshot");
    }

    [Fact]
    public async Task AGateStartWithTheSignAlreadyOnPlaysTheClimbAnnouncement()
    {
        // Boarded before automation started: the welcome moment has passed, so the climb is next.
        var scriptPath = Path.Combine(_folder, "gate-start.csv");
        // The raw string's indentation up to the closing quotes is stripped. In the first row the
        // aircraft is on the ground with the belts sign already on, so no sign-on transition
        // occurs. The second row is at 10,400 ft, climbing at 2,400 fpm.
        File.WriteAllText(scriptPath, """
            SIM ON GROUND,INDICATED ALTITUDE,VERTICAL SPEED,BRAKE PARKING POSITION,LIGHT BEACON,CABIN SEATBELTS ALERT SWITCH,G FORCE,TITLE,ATC MODEL
            1,30,0,1,1,1,1,Test Airliner,TST
            0,10400,2400,0,1,1,1,Test Airliner,TST
            """);
        var package = await SavePackageAsync(new SpeechPackageCache(_folder), SpeechType.AfterTakeoffPilot, SpeechType.AfterTakeoffCabin);

        var recorder = await RunMsfsStandInAsync(scriptPath, package);

        // The pilot and cabin parts of the climb announcement share one pickup and one hangup.
        Assert.Equal(["pickup", "AfterTakeoffPilot", "AfterTakeoffCabin", "hangup"], recorder.Played.Select(played => played.Sound));
    }

    [Fact]
    public async Task AShutDownAfterAFinishedFlightLetsTheNextFlightBeWelcomed()
    {
        var package = await SavePackageAsync(new SpeechPackageCache(_folder), SpeechType.Welcome);
        var recorder = new PlaybackRecorder();
        // Only Welcome has audio in the package, so these other triggers play nothing.
        string[] flight = ["WelcomeReady", "PushbackStarted", "BeforeTakeoff", "PassingTenThousandClimb", "CabinService", "DescentStarted", "PassingTenThousandDescent", "AfterLandingFlapsUp", "BeaconLightsOff"];

        // The ShutDown step puts a parked, shut-down snapshot between the two welcomes. RunAsync
        // returns normally once the scripted list runs out.
        await new FlightAnnouncementAutomation(new ScriptedAdapter([.. flight, ShutDown, "WelcomeReady"]), recorder, package, _ => { }).RunAsync(null);

        // The second welcome plays too, instead of being held back as a repeat as BeforeTakeoff is
        // in the next test.
        Assert.Equal(["pickup", "Welcome", "hangup", "pickup", "Welcome", "hangup"], recorder.Played.Select(played => played.Sound));
    }

    [Fact]
    public async Task MissingAudioAndFailedPlaybackAreLoggedWhileTheFlightGoesOn()
    {
        var package = await SavePackageAsync(new SpeechPackageCache(_folder), SpeechType.DoorCheck, SpeechType.BeforeTakeoffPilot);
        // Playing the door check throws IOException after its pickup has already been recorded.
        var recorder = new PlaybackRecorder { FailOn = "DoorCheck" };
        var log = new List<string>();
        // Trigger names are emitted in order; the second BeforeTakeoff is the repeat.
        var adapter = new ScriptedAdapter("SafetyBriefing", "WelcomeReady", "PushbackStarted", "BeforeTakeoff", "BeforeTakeoff");

        await new FlightAnnouncementAutomation(adapter, recorder, package, log.Add).RunAsync(null);

        // Safety (not generated) and welcome have no audio: nothing plays, not even the intercom. The
        // door check fails after its pickup; before takeoff plays its pilot part without the missing
        // cabin part; the repeat is held back.
        Assert.Equal(["pickup", "pickup", "BeforeTakeoffPilot", "hangup"], recorder.Played.Select(played => played.Sound));
        Assert.Contains(log, line => line.Contains("no Safety audio"));
        Assert.Contains(log, line => line.Contains("no Welcome audio"));
        Assert.Contains(log, line => line.Contains("PushbackStarted failed"));
        Assert.Contains(log, line => line.Contains("no BeforeTakeoffCabin audio"));
        Assert.Contains(log, line => line.StartsWith("BeforeTakeoff held back"));
    }

    // The SimConnect stand-in plays the script; after its last row the simulator quits and the
    // adapter cannot reconnect: that failure reaches the caller once the queued audio has played.
    private static async Task<PlaybackRecorder> RunMsfsStandInAsync(string scriptPath, CachedSpeechPackage package, Action<SimulatorEvent>? onEvent = null)
    {
        var recorder = new PlaybackRecorder();
        using (new StandInEnvironment(("SIMCONNECT_STANDIN_SCRIPT", scriptPath)))
        {
            var automation = new FlightAnnouncementAutomation(
                new MsfsSimConnectAdapter("msfs2024", "MSFS 2024", new AircraftProfileCatalog()),
                recorder,
                package,
                _ => { },
                onEvent);
            // WaitAsync caps the run at 60 s. A timeout would raise a TimeoutException, which
            // ThrowsAsync rejects because it needs exactly COMException.
            await Assert.ThrowsAsync<COMException>(() => automation.RunAsync(null).WaitAsync(TimeSpan.FromSeconds(60)));
        }

        return recorder;
    }

    /// <summary>
    /// Every field but the speech types is fixed, so saving and loading with the same types build
    /// equal requests.
    /// </summary>
    private static SpeechRequest Request(params SpeechType[] types) =>
        new("male", "Smith", "Test Air", "TA100", "B738", "35000", "Lisbon", "Porto", "1h", "en", "none", "", types.ToList());

    // Each audio file holds its type's name, so the recorder can tell which one played.
    private static Task<CachedSpeechPackage> SavePackageAsync(SpeechPackageCache cache, params SpeechType[] types) =>
        cache.SaveAsync(
            Request(types),
            types.Select(type => new SpeechApiClient.GeneratedSpeech(type, type.ToString(), $"{type} text", "data:audio/mpeg;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(type.ToString()))))
                .Append(new SpeechApiClient.GeneratedSpeech(SpeechType.Safety, "Safety", "not generated", ""))
                .ToList());

    private sealed class PlaybackRecorder : IAudioPlaybackService
    {
        public List<(string Sound, long AtMs)> Played { get; } = [];

        public string? FailOn { get; init; }

        /// <summary>
        /// Reads the file the cache wrote for a speech; its text is the type name.
        /// </summary>
        public Task PlayAsync(string audioFilePath, CancellationToken cancellationToken = default)
        {
            var sound = File.ReadAllText(audioFilePath);
            // Throws at once instead of returning a faulted task, and the failing sound is not
            // recorded.
            return sound == FailOn ? throw new IOException("device lost") : Record(sound);
        }

        public Task PlayCabinIntercomPickupEffectAsync(CancellationToken cancellationToken = default) => Record("pickup");

        public Task PlayCabinIntercomHangupEffectAsync(CancellationToken cancellationToken = default) => Record("hangup");

        private Task Record(string sound)
        {
            // Millisecond stamps, used to check the delay between callouts.
            Played.Add((sound, Environment.TickCount64));
            return Task.CompletedTask;
        }
    }

    // A ScriptedAdapter step that is a parked, shut-down aircraft's snapshot instead of a trigger.
    private const string ShutDown = "ShutDown";

    /// <summary>
    /// Emits one event per entry, each after Task.Yield so the stream runs asynchronously. A
    /// ShutDown entry becomes a flight_snapshot event; any other entry becomes an
    /// announcement_trigger carrying that name. The stream ends after the last entry.
    /// </summary>
    private sealed class ScriptedAdapter(params string[] triggers) : ISimulatorAdapter
    {
        // Under the keys the MSFS adapter writes a flight_snapshot event.
        private static readonly Dictionary<string, string> ShutDownSnapshot = new()
        {
            ["simulator"] = "msfs2024", ["aircraft_name"] = "Test Airliner", ["aircraft_icao"] = "TST", ["turbulence"] = "none",
            ["on_ground"] = "True", ["parking_brake"] = "True", ["seatbelt_on"] = "False", ["beacon_on"] = "False", ["strobe_on"] = "False",
            ["door_open"] = "False", ["doors_closed"] = "True", ["pushback_active"] = "False", ["flaps_extended"] = "False",
            ["lnav_active"] = "False", ["vnav_speed_active"] = "False", ["speedbrakes_deployed"] = "False", ["reverses_deployed"] = "False",
            ["altitude_ft"] = "30", ["height_agl_ft"] = "0", ["vertical_speed_fpm"] = "0", ["ground_speed_kt"] = "0",
            ["no_smoking_dn"] = "0", ["engine_n1_percent"] = "0", ["starter2_pos"] = "n/a"
        };

        public string Name => "Scripted";

        public string Transport => "none";

        /// <summary>
        /// Always reports that a connection can be made, so automation goes straight to streaming.
        /// </summary>
        public Task<bool> CanConnectAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);

        public async IAsyncEnumerable<SimulatorEvent> StreamEventsAsync(double? plannedCruiseAltitudeFt = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            foreach (var trigger in triggers)
            {
                await Task.Yield();
                yield return trigger == ShutDown
                    ? new("flight_snapshot", DateTimeOffset.UtcNow, Name, ShutDownSnapshot)
                    : new("announcement_trigger", DateTimeOffset.UtcNow, Name, new Dictionary<string, string> { ["trigger"] = trigger, ["reason"] = "scripted" });
            }
        }
    }
}
