/*
 * Reads and writes PMDG NG3 client-data areas in the simulator through raw SimConnect calls. Start
 * launches a background loop that opens one long-lived connection, maps the data area, defines a
 * block of the size the field catalog reports, asks for it once per second, then pumps
 * CallDispatch every 50 ms. Dispatch copies each matching payload, decodes it and stores the
 * result under _sync for TryGetLatestOverlay. The static send methods each open a short-lived
 * connection of their own, write one control record or transmit one simulator event, and close it
 * again.
 */
using System.Runtime.InteropServices;
using NorriLix.Desktop.Services;

namespace NorriLix.Desktop.Adapters.Msfs;

public sealed class PmdgNativeSimConnectClient : IDisposable
{
    /// <summary>
    /// The client's own IDs for the mapped data area, its definition, the control area, its
    /// definition and the simulator event, passed to SimConnect on each connection that uses them.
    /// </summary>
    private const uint PmdgDataId = 0x4E473331;
    private const uint PmdgDataDefinitionId = 0x4E473332;
    private const uint PmdgControlId = 0x4E473333;
    private const uint PmdgControlDefinitionId = 0x4E473334;
    private const uint SimEventId = 0x4E473335;
    /// <summary>
    /// Tags the data request; Dispatch drops client-data messages carrying any other request ID.
    /// </summary>
    private const uint PmdgRequestId = 4001;
    /// <summary>
    /// SendSwitchPositionAsync adds a switch ID to this base, so switch 5 becomes event 0x00011005.
    /// </summary>
    private const uint ThirdPartyEventIdMin = 0x00011000;
    private const uint SimConnectObjectIdUser = 0;
    private const uint SimConnectGroupPriorityHighest = 1;
    private const int SimConnectRecvClientDataId = 16;
    private const int SimConnectRecvExceptionId = 1;
    private const int SimConnectRecvQuitId = 3;
    /// <summary>
    /// Bytes before the payload in a client-data message; Dispatch copies from this offset.
    /// </summary>
    private const int HeaderSize = 40;
    private readonly string _clientName;
    private readonly PmdgNg3SdkFieldCatalog _fieldCatalog;
    private readonly PmdgNg3DataDecoder _decoder;
    /// <summary>
    /// Kept in a field so the delegate handed to native CallDispatch stays reachable and is not
    /// collected while the loop runs.
    /// </summary>
    private readonly DispatchProc _dispatchProc;
    private CancellationTokenSource? _cts;
    private Task? _runTask;
    private IntPtr _handle;
    /// <summary>
    /// Last decoded block; set by Dispatch, cleared by CloseHandle and read by TryGetLatestOverlay,
    /// all under _sync.
    /// </summary>
    private PmdgNg3OverlayData? _latestOverlay;
    private readonly object _sync = new();

    public string Status { get; private set; } = "PMDG native bridge idle.";
    public string PayloadType { get; private set; } = string.Empty;

    public PmdgNativeSimConnectClient(
        string clientName,
        PmdgNg3SdkFieldCatalog fieldCatalog,
        PmdgNg3DataDecoder decoder)
    {
        _clientName = clientName;
        _fieldCatalog = fieldCatalog;
        _decoder = decoder;
        _dispatchProc = Dispatch;
    }

    public bool IsConfigured { get; private set; }
    public bool IsReceiving { get; private set; }

    public void Start()
    {
        // Only Dispose clears _runTask, so after the loop ends on its own (quit or failure), Start
        // does nothing until Dispose has run.
        if (_runTask is not null)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        _runTask = Task.Run(() => RunAsync(_cts.Token));
    }

    /// <summary>
    /// Hands out the stored instance itself; returns false before the first block and after any
    /// CloseHandle.
    /// </summary>
    public bool TryGetLatestOverlay(out PmdgNg3OverlayData? overlay)
    {
        lock (_sync)
        {
            if (_latestOverlay is null)
            {
                overlay = null;
                return false;
            }

            overlay = _latestOverlay;
            return true;
        }
    }

    /// <summary>
    /// Sends a switch change as a PMDG control; the parameter passes through unchanged.
    /// </summary>
    public static Task SendSwitchPositionAsync(string clientName, uint switchId, uint parameter, CancellationToken cancellationToken = default)
    {
        var eventId = ThirdPartyEventIdMin + switchId;
        return SendControlAsync(clientName, eventId, parameter, cancellationToken);
    }

    /// <summary>
    /// Takes an absolute event ID; no base is added.
    /// </summary>
    public static Task SendThirdPartyEventAsync(string clientName, uint thirdPartyEventId, uint parameter = 0, CancellationToken cancellationToken = default)
    {
        return SendControlAsync(clientName, thirdPartyEventId, parameter, cancellationToken);
    }

    /// <summary>
    /// Maps SimEventId to the named event and transmits it to the user object with group priority
    /// 1; any failing step faults the returned task with InvalidOperationException.
    /// </summary>
    public static Task SendSimulatorEventAsync(string clientName, string eventName, uint parameter = 0, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            // The token is checked only before opening; once the native calls start they run to
            // the end.
            cancellationToken.ThrowIfCancellationRequested();
            IntPtr handle = IntPtr.Zero;
            try
            {
                ThrowIfFailed(SimConnectNative.Open(out handle, clientName, IntPtr.Zero, 0, IntPtr.Zero, 0), "open SimConnect for simulator event");
                ThrowIfFailed(SimConnectNative.MapClientEventToSimEvent(handle, SimEventId, eventName), $"map simulator event '{eventName}'");
                ThrowIfFailed(
                    SimConnectNative.TransmitClientEvent(handle, SimConnectObjectIdUser, SimEventId, parameter, SimConnectGroupPriorityHighest, SimConnectEventFlag.GroupIdIsPriority),
                    $"transmit simulator event '{eventName}'");
            }
            finally
            {
                // Close errors are swallowed so they don't replace the exception from a failed
                // step.
                if (handle != IntPtr.Zero)
                {
                    try
                    {
                        SimConnectNative.Close(handle);
                    }
                    catch
                    {
                    }
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Cancels the loop and waits up to two seconds; CloseHandle runs in the finally whether or not
    /// the wait finished.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _cts?.Cancel();
            _runTask?.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }
        finally
        {
            CloseHandle();
            _cts?.Dispose();
            _cts = null;
            _runTask = null;
        }
    }

    /// <summary>
    /// Opens a fresh connection per call, maps the control area by name, defines one 8-byte record
    /// at offset 0 sized from PmdgNg3Control, and writes the event and parameter into it.
    /// </summary>
    private static Task SendControlAsync(string clientName, uint eventId, uint parameter, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            IntPtr handle = IntPtr.Zero;
            try
            {
                ThrowIfFailed(SimConnectNative.Open(out handle, clientName, IntPtr.Zero, 0, IntPtr.Zero, 0), "open SimConnect for PMDG control");
                ThrowIfFailed(SimConnectNative.MapClientDataNameToID(handle, "PMDG_NG3_Control", PmdgControlId), "map PMDG control area");
                ThrowIfFailed(
                    SimConnectNative.AddToClientDataDefinition(
                        handle,
                        PmdgControlDefinitionId,
                        0,
                        (uint)Marshal.SizeOf<PmdgNg3Control>(),
                        0.0f,
                        0),
                    "define PMDG control area");

                var control = new PmdgNg3Control
                {
                    Event = eventId,
                    Parameter = parameter
                };

                ThrowIfFailed(
                    SimConnectNative.SetClientData(
                        handle,
                        PmdgControlId,
                        PmdgControlDefinitionId,
                        0,
                        0,
                        (uint)Marshal.SizeOf<PmdgNg3Control>(),
                        ref control),
                    "send PMDG control");
            }
            finally
            {
                if (handle != IntPtr.Zero)
                {
                    try
                    {
                        SimConnectNative.Close(handle);
                    }
                    catch
                    {
                    }
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Runs on the Start task; no exception escapes, every exit sets Status or ends on
    /// cancellation, and the finally closes the handle.
    /// </summary>
    private async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A size of zero or less would give an invalid definition, so the loop stops before
            // opening a connection.
            if (_fieldCatalog.TotalSizeInBytes <= 0)
            {
                Status = "PMDG SDK header did not produce a valid data size.";
                return;
            }

            var openResult = SimConnectNative.Open(out _handle, _clientName, IntPtr.Zero, 0, IntPtr.Zero, 0);
            // A zero handle also ends the loop, even with a success code.
            if (openResult != 0 || _handle == IntPtr.Zero)
            {
                Status = $"PMDG native bridge could not open SimConnect (HRESULT 0x{openResult:X8}).";
                return;
            }

            ThrowIfFailed(SimConnectNative.MapClientDataNameToID(_handle, "PMDG_NG3_Data", PmdgDataId), "map PMDG data area");
            // One datum covering the whole catalog size at offset 0, so each reply holds the full
            // raw structure the decoder expects.
            ThrowIfFailed(
                SimConnectNative.AddToClientDataDefinition(
                    _handle,
                    PmdgDataDefinitionId,
                    0,
                    (uint)_fieldCatalog.TotalSizeInBytes,
                    0.0f,
                    0),
                "define PMDG data block");
            // Period Second with default flags asks for the block every second whether or not it
            // changed.
            ThrowIfFailed(
                SimConnectNative.RequestClientData(
                    _handle,
                    PmdgDataId,
                    PmdgRequestId,
                    PmdgDataDefinitionId,
                    SimConnectClientDataPeriod.Second,
                    SimConnectClientDataRequestFlag.Default,
                    0,
                    0,
                    0),
                "request PMDG data block");

            IsConfigured = true;
            Status = "PMDG native bridge subscribed successfully.";

            while (!cancellationToken.IsCancellationRequested)
            {
                // CallDispatch invokes Dispatch on this thread for each pending message.
                var dispatchResult = SimConnectNative.CallDispatch(_handle, _dispatchProc, IntPtr.Zero);
                // A non-zero result only updates Status; polling continues.
                if (dispatchResult != 0)
                {
                    Status = $"PMDG native bridge dispatch returned HRESULT 0x{dispatchResult:X8}.";
                }

                // Cancellation ends the delay with OperationCanceledException, which the handler
                // below swallows.
                await Task.Delay(50, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Setup failures from ThrowIfFailed land here, and their message becomes Status.
            Status = $"PMDG native bridge failed: {ex.Message}";
        }
        finally
        {
            CloseHandle();
        }
    }

    /// <summary>
    /// Called from native code during CallDispatch, so the payload is copied into a managed array
    /// before returning.
    /// </summary>
    private void Dispatch(IntPtr pData, uint cbData, IntPtr pContext)
    {
        // Every message starts with the 12-byte receive header (size, version, kind); a quit is no
        // longer than that, while a client-data block needs HeaderSize before its payload.
        if (pData == IntPtr.Zero || cbData < 12)
        {
            return;
        }

        var dwID = Marshal.ReadInt32(pData, 8);
        if (dwID == SimConnectRecvQuitId)
        {
            Status = "PMDG native bridge received simulator quit.";
            // The connection is dead: ending the loop closes it and drops what it received.
            _cts?.Cancel();
            return;
        }

        if (dwID == SimConnectRecvExceptionId)
        {
            // The exception code is the int right after the 12-byte header.
            var exceptionCode = Marshal.ReadInt32(pData, 12);
            Status = $"PMDG native bridge received SimConnect exception {exceptionCode}.";
            return;
        }

        if (dwID != SimConnectRecvClientDataId || cbData < HeaderSize)
        {
            return;
        }

        // For client data the request ID sits at offset 12.
        var requestId = Marshal.ReadInt32(pData, 12);
        if (requestId != PmdgRequestId)
        {
            return;
        }

        // Message size less the 40-byte header, capped at the catalog size: a 1040-byte message
        // with a 900-byte catalog copies 900 bytes. The earlier length check keeps the unsigned
        // subtraction from wrapping.
        var payloadSize = (int)Math.Min(cbData - HeaderSize, (uint)_fieldCatalog.TotalSizeInBytes);
        // Reached when the message is exactly header-sized, since the catalog size was checked
        // positive before subscribing.
        if (payloadSize <= 0)
        {
            Status = "PMDG native bridge received an empty data block.";
            return;
        }

        var rawData = new byte[payloadSize];
        Marshal.Copy(IntPtr.Add(pData, HeaderSize), rawData, 0, payloadSize);

        // Decoding happens inside the lock, so TryGetLatestOverlay waits while a block is decoded.
        lock (_sync)
        {
            _latestOverlay = _decoder.Decode(rawData);
        }

        IsReceiving = true;
        // Records the copied byte count, for example raw:900.
        PayloadType = $"raw:{payloadSize}";
        Status = "PMDG native bridge received a raw NG3 data block.";
    }

    /// <summary>
    /// Safe to call twice, because the handle is zeroed and IsConfigured cleared even when Close
    /// throws. What the closed connection received goes with it, so no stale block is served.
    /// </summary>
    private void CloseHandle()
    {
        if (_handle == IntPtr.Zero)
        {
            return;
        }

        try
        {
            SimConnectNative.Close(_handle);
        }
        catch
        {
        }
        finally
        {
            _handle = IntPtr.Zero;
            IsReceiving = false;
            lock (_sync)
            {
                _latestOverlay = null;
            }

            IsConfigured = false;
        }
    }

    /// <summary>
    /// Any non-zero HRESULT counts as failure and is reported as eight hex digits with the step
    /// name.
    /// </summary>
    private static void ThrowIfFailed(int hr, string step)
    {
        if (hr != 0)
        {
            throw new InvalidOperationException($"{step} failed with HRESULT 0x{hr:X8}.");
        }
    }

    /// <summary>
    /// Signature native CallDispatch calls for each received message.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void DispatchProc(IntPtr pData, uint cbData, IntPtr pContext);

    /// <summary>
    /// Values are passed straight to SimConnect, so their numbers must match its constants.
    /// </summary>
    private enum SimConnectClientDataPeriod : uint
    {
        Never = 0,
        Once = 1,
        VisualFrame = 2,
        OnSet = 3,
        Second = 4
    }

    [Flags]
    private enum SimConnectClientDataRequestFlag : uint
    {
        Default = 0x00000000,
        Changed = 0x00000001,
        Tagged = 0x00000002
    }

    [Flags]
    private enum SimConnectEventFlag : uint
    {
        Default = 0x00000000,
        FastRepeatTimer = 0x00000001,
        SlowRepeatTimer = 0x00000002,
        GroupIdIsPriority = 0x00000010
    }

    /// <summary>
    /// Written as the control record: Event then Parameter in sequential layout, 8 bytes.
    /// </summary>
    private struct PmdgNg3Control
    {
        public uint Event;
        public uint Parameter;
    }

    /// <summary>
    /// P/Invoke bindings; each returns an HRESULT where zero means success.
    /// </summary>
    private static class SimConnectNative
    {
        [DllImport("SimConnect.dll", EntryPoint = "SimConnect_Open", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int Open(out IntPtr phSimConnect, string szName, IntPtr hWnd, uint userEventWin32, IntPtr hEventHandle, uint configIndex);

        [DllImport("SimConnect.dll", EntryPoint = "SimConnect_Close", CallingConvention = CallingConvention.StdCall)]
        public static extern int Close(IntPtr hSimConnect);

        [DllImport("SimConnect.dll", EntryPoint = "SimConnect_CallDispatch", CallingConvention = CallingConvention.StdCall)]
        public static extern int CallDispatch(IntPtr hSimConnect, DispatchProc dispatchProc, IntPtr context);

        [DllImport("SimConnect.dll", EntryPoint = "SimConnect_MapClientDataNameToID", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int MapClientDataNameToID(IntPtr hSimConnect, string clientDataName, uint clientDataId);

        [DllImport("SimConnect.dll", EntryPoint = "SimConnect_MapClientEventToSimEvent", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int MapClientEventToSimEvent(IntPtr hSimConnect, uint eventId, string eventName);

        [DllImport("SimConnect.dll", EntryPoint = "SimConnect_AddToClientDataDefinition", CallingConvention = CallingConvention.StdCall)]
        public static extern int AddToClientDataDefinition(
            IntPtr hSimConnect,
            uint defineId,
            uint offset,
            uint sizeOrType,
            float epsilon,
            uint datumId);

        [DllImport("SimConnect.dll", EntryPoint = "SimConnect_RequestClientData", CallingConvention = CallingConvention.StdCall)]
        public static extern int RequestClientData(
            IntPtr hSimConnect,
            uint clientDataId,
            uint requestId,
            uint defineId,
            SimConnectClientDataPeriod period,
            SimConnectClientDataRequestFlag flags,
            uint origin,
            uint interval,
            uint limit);

        [DllImport("SimConnect.dll", EntryPoint = "SimConnect_SetClientData", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetClientData(
            IntPtr hSimConnect,
            uint clientDataId,
            uint defineId,
            uint flags,
            uint reserved,
            uint cbUnitSize,
            ref PmdgNg3Control dataSet);

        [DllImport("SimConnect.dll", EntryPoint = "SimConnect_TransmitClientEvent", CallingConvention = CallingConvention.StdCall)]
        public static extern int TransmitClientEvent(
            IntPtr hSimConnect,
            uint objectId,
            uint eventId,
            uint data,
            uint groupId,
            SimConnectEventFlag flags);
    }
}
