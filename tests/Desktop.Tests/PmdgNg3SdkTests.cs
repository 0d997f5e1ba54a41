using System.Runtime.InteropServices;
using NorriLix.Desktop.Adapters.Msfs;
using NorriLix.Desktop.Services;
using Xunit;

namespace NorriLix.Desktop.Tests;

[Collection("Simulator")]
public sealed class PmdgNg3SdkTests : IDisposable
{
    /// <summary>
    /// A separate temporary folder for each test instance, deleted recursively in `Dispose`.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("pmdg-sdk-").FullName;

    public void Dispose()
    {
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void CatalogLaysOutTheDataStructWithCAlignment()
    {
        var catalog = new PmdgNg3SdkFieldCatalog(PmdgTestData.WriteHeader(_folder));

        // Name[9] ends at 13, so the float aligns to 16; the double aligns to 32 after the int at 28.
        var offsets = new[] { "AircraftModel", "COMM_FastenBeltsSelector", "Name", "Level", "ENG_StartSelector", "LTS_AntiCollisionSw", "Fuel", "Count", "Weight", "Tail", "MCP_VNAV_Active" }
            .Select(name => catalog.TryGet(name, out var field) ? field.Offset : -1);
        // Traced layout: two bytes for the model at 0, selector bytes at 2 and 3, `Name` at 4 to
        // 12, float at 16, the start selectors at 20 and 21, the switches at 22 and 23, short at
        // 24, doors at 26 and 27, int at 28, double at 32, bool at 40, uint aligned to 44, bool at
        // 48.
        Assert.Equal([0, 3, 4, 16, 20, 22, 24, 28, 32, 44, 48], offsets);
        // A field inside a block comment and a field from another struct are not catalogued.
        Assert.False(catalog.TryGet("Commented", out _));
        Assert.False(catalog.TryGet("OtherStructField", out _));
        // 49 bytes of fields, padded to the double's 8-byte alignment.
        Assert.Equal(56, catalog.TotalSizeInBytes);
    }

    [Fact]
    public void DecoderReadsFieldsThroughTheCatalog()
    {
        var catalog = new PmdgNg3SdkFieldCatalog(PmdgTestData.WriteHeader(_folder));
        // Builds a zero-filled block with the known bytes set, as `AssertDecoded` expects.
        byte[] block = PmdgTestData.CreateBlock(catalog);

        var overlay = new PmdgNg3DataDecoder(catalog).Decode(block);

        PmdgTestData.AssertDecoded(overlay);
        // A field past the end of a short block reads as 0 instead of throwing.
        Assert.False(new PmdgNg3DataDecoder(catalog).Decode(block[..40]).VnavActive);
    }

    [Fact]
    public async Task NativeClientReceivesTheBlockAndSendsControlsThroughTheStandIn()
    {
        var catalog = new PmdgNg3SdkFieldCatalog(PmdgTestData.WriteHeader(_folder));
        string log = Path.Combine(_folder, "sent.log");
        using (new StandInEnvironment(("SIMCONNECT_STANDIN_SCRIPT", null)))
        {
            // No simulator: the send fails with the open error instead of going nowhere.
            await Assert.ThrowsAsync<InvalidOperationException>(() => PmdgNativeSimConnectClient.SendSwitchPositionAsync("test", 5, 1));
        }

        // The native stand-in takes any readable file as the running simulator.
        using var environment = new StandInEnvironment(
            ("SIMCONNECT_STANDIN_SCRIPT", catalog.HeaderPath),
            ("PMDG_NG3_STANDIN_DATA", PmdgTestData.WriteBlock(catalog, _folder)),
            ("SIMCONNECT_STANDIN_LOG", log));
        // The client is named "test", the same name the static send calls use below.
        using var client = new PmdgNativeSimConnectClient("test", catalog, new PmdgNg3DataDecoder(catalog));

        // `Start` runs in the background, so the test polls up to 100 times at 50 ms, about 5
        // seconds, until data arrives.
        client.Start();
        for (int i = 0; i < 100 && !client.IsReceiving; i++)
        {
            await Task.Delay(50);
        }

        // `Status` is the failure message, so a failed assertion shows why the bridge is not
        // ready.
        Assert.True(client.IsConfigured, client.Status);
        Assert.True(client.IsReceiving, client.Status);
        Assert.True(client.TryGetLatestOverlay(out var overlay));
        PmdgTestData.AssertDecoded(overlay!);

        await PmdgNativeSimConnectClient.SendSwitchPositionAsync("test", 5, 1);
        await PmdgNativeSimConnectClient.SendSimulatorEventAsync("test", "PARKING_BRAKES", 1);
        Assert.Equal(
            [$"SetClientData PMDG_NG3_Control event={0x00011000 + 5} parameter=1", "TransmitClientEvent PARKING_BRAKES data=1"],
            File.ReadAllLines(log));

        // The simulator shuts down: the bridge stops polling and serves nothing stale.
        File.Delete(catalog.HeaderPath!);
        for (int i = 0; i < 100 && client.IsConfigured; i++)
        {
            await Task.Delay(50);
        }

        Assert.Equal(("PMDG native bridge received simulator quit.", false, false), (client.Status, client.IsConfigured, client.IsReceiving));
        Assert.False(client.TryGetLatestOverlay(out _));
    }
}

/// <summary>
/// Shared fixture: a small header, a block laid out by that header's catalog, and the overlay the
/// block should decode to.
/// </summary>
internal static class PmdgTestData
{
    public static string WriteHeader(string folder)
    {
        string path = Path.Combine(folder, "PMDG_NG3_SDK.h");
        // The header mixes an unrelated struct, a trailing comment, a block comment, an array and
        // mixed widths to exercise the parser and its alignment.
        File.WriteAllText(path, """
            struct Other { double OtherStructField; };
            struct PMDG_NG3_Data
            {
                unsigned short AircraftModel;
                unsigned char  COMM_NoSmokingSelector;
                unsigned char  COMM_FastenBeltsSelector; // trailing comment
                char           Name[9];
                float          Level;
                unsigned char  ENG_StartSelector[2];
                bool           LTS_AntiCollisionSw;
                unsigned char  LTS_PositionSw;
                short          Fuel;
                bool           DOOR_annunFWD_ENTRY;
                bool           DOOR_annunAFT_CARGO;
                /* bool Commented; */
                int            Count;
                double         Weight;
                bool           MCP_LNAV_Armed;
                unsigned int   Tail;
                bool           MCP_VNAV_Active;
            };
            """);
        return path;
    }

    public static byte[] CreateBlock(PmdgNg3SdkFieldCatalog catalog)
    {
        // The block is sized to the catalog total, 56 bytes, and starts with all bytes zero.
        var block = new byte[catalog.TotalSizeInBytes];
        // Writes one byte at a field's offset plus an index, and first asserts that the field is
        // in the catalog.
        void Put(string name, int index, byte value)
        {
            Assert.True(catalog.TryGet(name, out var field));
            block[field.Offset + index] = value;
        }

        // Bytes 0x02 then 0x01 read little-endian give the model value 0x0102 that `AssertDecoded`
        // expects.
        Put("AircraftModel", 0, 0x02);
        Put("AircraftModel", 1, 0x01);
        Put("COMM_NoSmokingSelector", 0, 1);
        Put("COMM_FastenBeltsSelector", 0, 2);
        // Index 1 is the second engine's start selector.
        Put("ENG_StartSelector", 1, 3);
        Put("LTS_AntiCollisionSw", 0, 1);
        Put("LTS_PositionSw", 0, 2);
        Put("DOOR_annunAFT_CARGO", 0, 1);
        Put("MCP_LNAV_Armed", 0, 1);
        Put("MCP_VNAV_Active", 0, 1);
        return block;
    }

    public static string WriteBlock(PmdgNg3SdkFieldCatalog catalog, string folder)
    {
        string path = Path.Combine(folder, "pmdg-block.bin");
        File.WriteAllBytes(path, CreateBlock(catalog));
        return path;
    }

    public static void AssertDecoded(PmdgNg3OverlayData overlay)
    {
        // Compares the whole overlay record at once, so any field the decoder misreads fails this
        // single assertion.
        Assert.Equal(
            new PmdgNg3OverlayData(0x0102, 1, 2, 0, 3, true, 2, false, false, false, false, false, false, false, false, false, true, false, false, true, true),
            overlay);
    }
}

/// <summary>
/// Sets variables for the managed code and for the native stand-in as well: on Unix .NET keeps its
/// own copy of the environment, which getenv does not see.
/// </summary>
internal sealed class StandInEnvironment : IDisposable
{
    /// <summary>
    /// Holds each variable's earlier value, with null for unset, so `Dispose` can restore it.
    /// </summary>
    private readonly Dictionary<string, string?> _previous = [];

    public StandInEnvironment(params (string Name, string? Value)[] variables)
    {
        foreach ((string name, string? value) in variables)
        {
            // Records the old value before overwriting, so disposing puts back what was there
            // before.
            _previous[name] = Environment.GetEnvironmentVariable(name);
            Set(name, value);
        }
    }

    public void Dispose()
    {
        foreach ((string name, string? value) in _previous)
        {
            Set(name, value);
        }
    }

    private static void Set(string name, string? value)
    {
        Environment.SetEnvironmentVariable(name, value);
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        // Elsewhere the same change is made in the C library environment; a null value unsets the
        // variable, and the return codes are discarded.
        _ = value is null ? unsetenv(name) : setenv(name, value, 1);
    }

    /// <summary>
    /// Binds the C library by its glibc file name, which is only called on non-Windows systems.
    /// </summary>
    [DllImport("libc.so.6")]
    private static extern int setenv(string name, string value, int overwrite);

    [DllImport("libc.so.6")]
    private static extern int unsetenv(string name);
}
