using System.Runtime.InteropServices;
using NorriLix.Desktop.Adapters;
using NorriLix.Desktop.Domain;
using NorriLix.Desktop.Services;
using Xunit;

namespace NorriLix.Desktop.Tests;

[Collection("Simulator")]
public sealed class MsfsSimConnectAdapterTests : IDisposable
{
    /// <summary>
    /// The CSV header row: every script row gives its values in this column order.
    /// </summary>
    private const string Columns = "SIM ON GROUND,GROUND VELOCITY,CABIN SEATBELTS ALERT SWITCH,EXIT OPEN:0,G FORCE,TITLE,ATC MODEL";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary folder, which
    /// `Dispose` deletes recursively.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("msfs-adapter-").FullName;

    public void Dispose()
    {
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task CannotConnectWithoutARunningSimulator()
    {
        using var environment = new StandInEnvironment(("SIMCONNECT_STANDIN_SCRIPT", null));
        var adapter = new MsfsSimConnectAdapter("msfs2024", "MSFS 2024", new AircraftProfileCatalog());

        Assert.False(await adapter.CanConnectAsync());
        adapter.Dispose();
    }

    [Fact]
    public async Task StreamsProfileSnapshotsAndAnnouncementsUntilTheSimulatorQuits()
    {
        // In the first row exit 0 is fully open and the seatbelt alert is off; the second row
        // closes the exit and turns the seatbelt alert on.
        string script = WriteScript("1,0,0,1,1,Generic Jet,A20N", "1,0,1,0,1,Generic Jet,A20N");
        using var environment = new StandInEnvironment(("SIMCONNECT_STANDIN_SCRIPT", script));

        List<SimulatorEvent> events = await StreamUntilQuitAsync();

        // The profile selection is the first event, before any snapshot.
        Assert.Equal("aircraft_profile_selected", events[0].Type);
        Assert.Equal(("msfs2024-generic", "Generic Jet"), (events[0].Data["profile_id"], events[0].Data["aircraft_name"]));
        // The two rows produce one snapshot each, with the door open and then closed.
        Assert.Equal(["True", "False"], events.Where(e => e.Type == "flight_snapshot").Select(e => e.Data["door_open"]));
        // The door opening, then the welcome, then the closing are raised as triggers in that
        // order.
        Assert.Equal(
            ["BoardingDoorsOpen", "WelcomeReady", "DoorsClosed"],
            events.Where(e => e.Type == "announcement_trigger").Select(e => e.Data["trigger"]));
    }

    [Fact]
    public async Task PmdgProfileMapsTheSdkBlockIntoItsSnapshots()
    {
        var catalog = new PmdgNg3SdkFieldCatalog(PmdgTestData.WriteHeader(_folder));
        string script = WriteScript("1,0,0,0,1,PMDG 737-800,B738", "1,0,0,0,1,PMDG 737-800,B738", "1,0,0,0,1,PMDG 737-800,B738");
        using var environment = new StandInEnvironment(
            ("SIMCONNECT_STANDIN_SCRIPT", script),
            ("PMDG_NG3_SDK_HEADER", catalog.HeaderPath),
            ("PMDG_NG3_STANDIN_DATA", PmdgTestData.WriteBlock(catalog, _folder)));

        List<SimulatorEvent> events = await StreamUntilQuitAsync();

        // The PMDG aircraft title and model select the B738 profile instead of the generic one.
        Assert.Equal("msfs2024-b738", events.First(e => e.Type == "aircraft_profile_selected").Data["profile_id"]);
        Assert.Contains(events, e => e.Type == "pmdg_sdk_status" && e.Data["receiving"] == "True");
        // The script's exits and strobes stay closed and off; the SDK block opens the aft cargo
        // door and sets the position switch to STROBE & STEADY.
        var last = events.Last(e => e.Type == "flight_snapshot").Data;
        // `no_smoking_dn` 1 and `starter2_pos` 3 come from the block's no-smoking byte and its
        // second start-selector byte.
        Assert.Equal(("True", "True", "True", "1", "3"), (last["door_open"], last["strobe_on"], last["beacon_on"], last["no_smoking_dn"], last["starter2_pos"]));
    }

    private string WriteScript(params string[] rows)
    {
        string path = Path.Combine(_folder, "flight.csv");
        // Writes the header and then the rows, replacing any earlier script in the same folder.
        File.WriteAllLines(path, [Columns, .. rows]);
        return path;
    }

    /// <summary>
    /// The stand-in quits after its last row and stays closed, so the adapter's reconnect ends the
    /// stream.
    /// </summary>
    private static async Task<List<SimulatorEvent>> StreamUntilQuitAsync()
    {
        var events = new List<SimulatorEvent>();
        var adapter = new MsfsSimConnectAdapter("msfs2024", "MSFS 2024", new AircraftProfileCatalog());
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        try
        {
            // The adapter's reconnect after the quit fails with a `COMException`; the events
            // collected before it are kept and returned.
            await Assert.ThrowsAsync<COMException>(async () =>
            {
                await foreach (SimulatorEvent simulatorEvent in adapter.StreamEventsAsync(null, timeout.Token))
                {
                    events.Add(simulatorEvent);
                }
            });
            return events;
        }
        finally
        {
            // Disposes the adapter in `finally`, so it is released even when the assertion fails.
            adapter.Dispose();
        }
    }
}
