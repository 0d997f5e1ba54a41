/*
 * Connects to the simulator through SimConnect and turns its aircraft data into an asynchronous
 * stream of SimulatorEvent values. SimConnect callbacks run only inside ReceiveMessage, which this
 * class calls from its own pump methods. Those callbacks store the latest primary snapshot, the
 * aircraft identity and an overlay in shared fields guarded by _sync, and bump a version counter
 * for each primary sample. StreamEventsAsync reads these fields, picks an automation profile, maps
 * a FlightSnapshot, and yields profile, status, snapshot and announcement events.
 * EnsureConnectedAsync must complete first: the open callback registers the data definitions and
 * issues the first requests. DisposeSimConnect clears all shared state, so the stream loop
 * reconnects and starts again from a clean state.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using NorriLix.Desktop.Adapters.Msfs;
using NorriLix.Desktop.Automation;
using NorriLix.Desktop.Domain;
using NorriLix.Desktop.Services;
using Microsoft.FlightSimulator.SimConnect;

namespace NorriLix.Desktop.Adapters;

/// <summary>
/// A single instance owns one SimConnect session at a time, plus one native overlay client that
/// lives as long as the adapter.
/// </summary>
public sealed class MsfsSimConnectAdapter : ISimulatorAdapter
{
    /// <summary>
    /// Size of the fixed array marshalled into PmdgRawClientDataBlock. OnRecvClientData then cuts
    /// the buffer down to the field catalog's TotalSizeInBytes before decoding.
    /// </summary>
    private const int PmdgRawBufferSize = 8192;
    /// <summary>
    /// Time EnsureConnectedAsync waits for OnRecvOpen after creating the session. Past this
    /// deadline it throws a TimeoutException and the half-open session is disposed.
    /// </summary>
    private static readonly TimeSpan SimConnectOpenTimeout = TimeSpan.FromSeconds(20);
    // Re-arm interval for the once-a-second primary snapshot stream. When no fresh primary data arrives, the request
    // is re-issued every few seconds; the separate full reconnect path below waits for a much longer stall, so an
    // aircraft swap on a healthy session does not tear down SimConnect.
    private static readonly TimeSpan PrimarySnapshotRearmInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Stall length after which the stream loop disposes the session and reconnects. At 90 seconds
    /// this is thirty re-arm intervals, so a full reconnect only follows about 29 re-arms that all
    /// failed to bring data.
    /// </summary>
    private static readonly TimeSpan PrimarySnapshotReconnectInterval = TimeSpan.FromSeconds(90);

    private readonly AircraftProfileCatalog _profileCatalog;
    private readonly PmdgNg3SdkFieldCatalog _pmdgFieldCatalog;
    private readonly PmdgNg3DataDecoder _pmdgDecoder;
    private readonly PmdgNativeSimConnectClient _pmdgNativeClient;
    private readonly string? _selectedProfileId;
    /// <summary>
    /// SimConnect signals this event when messages are queued. Both pump methods wait on it before
    /// calling ReceiveMessage, and the auto-reset clears it after each successful wait.
    /// </summary>
    private readonly AutoResetEvent _simConnectMessageEvent = new(false);
    /// <summary>
    /// Guards reads and replacements of _latestSnapshot and _latestPmdgOverlay, and the identity
    /// update in the callback. The status strings and flags are written without it.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// Null means there is no session. The stream loop checks this after every drain and reconnects
    /// when OnRecvQuit or a stall has cleared it.
    /// </summary>
    private SimConnect? _simConnect;
    /// <summary>
    /// Replaced on each connect attempt. OnRecvOpen completes it with a result; a failed open or
    /// OnRecvException completes it with an exception.
    /// </summary>
    private TaskCompletionSource<bool>? _connectTcs;
    private TaskCompletionSource<bool>? _disconnectTcs;
    private MsfsAircraftDataSnapshot? _latestSnapshot;
    private PmdgNg3OverlayData? _latestPmdgOverlay;
    /// <summary>
    /// Incremented once per primary sample by the callback. The stream loop compares it with the
    /// last version it consumed to tell fresh data from a repeat.
    /// </summary>
    private long _latestSnapshotVersion;
    /// <summary>
    /// Title and ICAO stay empty until the first identity reply arrives. They are reset to empty on
    /// dispose.
    /// </summary>
    private string _aircraftTitle = string.Empty;
    private string _aircraftIcao = string.Empty;
    /// <summary>
    /// These four status fields feed CreatePmdgStatusEvent. They are overwritten by the client-data
    /// callback, by the subscription step, or by RefreshPmdgNativeStatus, depending on the profile.
    /// </summary>
    private bool _pmdgClientDataConfigured;
    private bool _pmdgClientDataReceived;
    private string? _pmdgClientDataStatus;
    private string? _pmdgClientDataPayloadType;

    /// <summary>
    /// The profile catalog defaults to a new AircraftAutomationProfile catalog. The field catalog
    /// and decoder are shared with the native client built here.
    /// </summary>
    public MsfsSimConnectAdapter(string simulatorId, string name, AircraftProfileCatalog? profileCatalog = null, string? selectedProfileId = null)
    {
        SimulatorId = simulatorId;
        Name = name;
        _profileCatalog = profileCatalog ?? new AircraftProfileCatalog();
        _pmdgFieldCatalog = new PmdgNg3SdkFieldCatalog();
        _pmdgDecoder = new PmdgNg3DataDecoder(_pmdgFieldCatalog);
        _pmdgNativeClient = new PmdgNativeSimConnectClient("Cabinflow PMDG Native " + name, _pmdgFieldCatalog, _pmdgDecoder);
        // A null, blank or "auto" (in any case) id becomes null, which means automatic matching.
        // Any other id is trimmed, so " msfs-b738 " is stored as "msfs-b738".
        _selectedProfileId = string.IsNullOrWhiteSpace(selectedProfileId) || selectedProfileId.Equals("auto", StringComparison.OrdinalIgnoreCase)
            ? null
            : selectedProfileId.Trim();
    }

    public string SimulatorId { get; }

    public string Name { get; }

    public string Transport => "SimConnect";

    /// <summary>
    /// Probes the simulator by opening a full session and closing it right away. Any failure,
    /// including the open timeout or a cancellation, returns false instead of throwing.
    /// </summary>
    public async Task<bool> CanConnectAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await EnsureConnectedAsync(cancellationToken);
            DisposeSimConnect();
            return true;
        }
        catch
        {
            DisposeSimConnect();
            return false;
        }
    }

    /// <summary>
    /// Runs until cancelled. It sleeps 50 ms after handling a fresh sample and 100 ms while
    /// waiting, and every per-session local is reset whenever the session is rebuilt.
    /// </summary>
    public async IAsyncEnumerable<SimulatorEvent> StreamEventsAsync(
        double? plannedCruiseAltitudeFt = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await EnsureConnectedAsync(cancellationToken);

        // The profile list is read once per stream, so catalog changes made afterwards are not
        // seen by this loop.
        var profiles = _profileCatalog.ForSimulator(SimulatorId);
        FlightSnapshot? previousFlightSnapshot = null;
        AircraftAutomationProfile? currentProfile = null;
        CruiseDetectionMonitor? cruiseMonitor = null;
        // Starting at -1 makes any real version count as fresh. Versions start at 1 after the
        // first sample.
        long lastSeenSnapshotVersion = -1;
        string? lastEventedProfileId = null;
        string? lastEventedStatus = null;
        DateTimeOffset lastPrimarySnapshotRearm = DateTimeOffset.MinValue;
        // Starting the stall clock at stream start stops the 90-second reconnect from firing on
        // the first pass.
        DateTimeOffset lastSuccessfulPrimarySnapshot = DateTimeOffset.UtcNow;
        // MinValue makes the first loop pass request identity again, on top of the request just
        // below.
        DateTimeOffset lastIdentityRefresh = DateTimeOffset.MinValue;
        RequestIdentitySnapshot();

        while (!cancellationToken.IsCancellationRequested)
        {
            // Drains every queued message without blocking, so the callbacks update the shared
            // fields before this pass reads them.
            ProcessPendingSimConnectMessages();
            cancellationToken.ThrowIfCancellationRequested();

            // OnRecvQuit disposes the session from inside a callback. Reconnecting here and
            // clearing the profile, monitor and event keys makes the new session emit a fresh
            // profile event and start with a fresh CruiseDetectionMonitor.
            if (_simConnect is null)
            {
                await EnsureConnectedAsync(cancellationToken);
                previousFlightSnapshot = null;
                currentProfile = null;
                cruiseMonitor = null;
                lastEventedProfileId = null;
                lastEventedStatus = null;
                lastSeenSnapshotVersion = -1;
                lastIdentityRefresh = DateTimeOffset.UtcNow;
                lastSuccessfulPrimarySnapshot = lastIdentityRefresh;
                lastPrimarySnapshotRearm = DateTimeOffset.MinValue;
                RequestIdentitySnapshot();
                await Task.Delay(100, cancellationToken);
                continue;
            }

            // The identity request is one-shot, so it is repeated every 8 seconds. This lets a
            // change of aircraft reach SelectProfile on a live session.
            if (DateTimeOffset.UtcNow - lastIdentityRefresh >= TimeSpan.FromSeconds(8))
            {
                RequestIdentitySnapshot();
                lastIdentityRefresh = DateTimeOffset.UtcNow;
            }

            // The version is read before the snapshot. If a sample lands in between, the newer
            // snapshot is used but the older version is recorded, so the next pass handles that
            // snapshot again. A sample can be handled twice but never skipped.
            long snapshotVersionBeforeRead = Interlocked.Read(ref _latestSnapshotVersion);
            MsfsAircraftDataSnapshot? primarySnapshot;
            lock (_sync)
            {
                primarySnapshot = _latestSnapshot;
            }

            if (primarySnapshot is null || snapshotVersionBeforeRead == lastSeenSnapshotVersion)
            {
                // No fresh primary data. The primary request is re-armed periodically while the link is healthy,
                // and SimConnect is only recycled after a long stall so that an aircraft swap does not restart
                // the session.
                DateTimeOffset now = DateTimeOffset.UtcNow;
                TimeSpan sincePrimary = now - lastSuccessfulPrimarySnapshot;
                // Example: with no samples arriving, the request is re-armed at about 3, 6, 9
                // seconds and so on. Only once 90 seconds have passed since the last good sample
                // is the whole session rebuilt.
                if (sincePrimary >= PrimarySnapshotReconnectInterval)
                {
                    DisposeSimConnect();
                    await EnsureConnectedAsync(cancellationToken);
                    previousFlightSnapshot = null;
                    currentProfile = null;
                    cruiseMonitor = null;
                    lastEventedProfileId = null;
                    lastEventedStatus = null;
                    lastSeenSnapshotVersion = -1;
                    lastIdentityRefresh = DateTimeOffset.UtcNow;
                    lastSuccessfulPrimarySnapshot = lastIdentityRefresh;
                    lastPrimarySnapshotRearm = DateTimeOffset.MinValue;
                    RequestIdentitySnapshot();
                    await Task.Delay(100, cancellationToken);
                    continue;
                }

                // Both gaps must reach 3 seconds: the time since the last sample and the time
                // since the last re-arm. The MinValue start lets the first re-arm happen as soon
                // as the sample gap reaches 3 seconds.
                if (sincePrimary >= PrimarySnapshotRearmInterval && now - lastPrimarySnapshotRearm >= PrimarySnapshotRearmInterval)
                {
                    RequestPrimarySnapshot();
                    lastPrimarySnapshotRearm = now;
                }

                await Task.Delay(100, cancellationToken);
                continue;
            }

            lastSuccessfulPrimarySnapshot = DateTimeOffset.UtcNow;
            // The identity fields are read here without _sync, so they can be newer than the names
            // stored in primarySnapshot.
            SelectedAircraftProfile selectedProfile = SelectProfile(profiles, _selectedProfileId, _aircraftTitle, _aircraftIcao);
            // Example key: "msfs-b738|aircraft|B738|<title>". A change in any part re-emits the
            // profile event, but only a change of profile id below resets the subscription and the
            // monitor.
            string profileEventKey = $"{selectedProfile.Profile.Id}|{selectedProfile.Mode}|{_aircraftIcao}|{_aircraftTitle}";
            // Profile ids are compared case-insensitively. A new id restarts the overlay
            // subscription and builds a new CruiseDetectionMonitor with the planned cruise
            // altitude and the profile's automation settings.
            if (currentProfile is null || !currentProfile.Id.Equals(selectedProfile.Profile.Id, StringComparison.OrdinalIgnoreCase))
            {
                currentProfile = selectedProfile.Profile;
                // This must run before the overlay is read further down, because it clears the
                // previous aircraft's overlay.
                EnsurePmdgClientDataSubscription(currentProfile, _aircraftTitle);
                cruiseMonitor = new CruiseDetectionMonitor(plannedCruiseAltitudeFt, currentProfile.Automation);
                lastEventedProfileId = profileEventKey;
                yield return CreateProfileSelectedEvent(currentProfile, selectedProfile.Mode, _aircraftTitle, _aircraftIcao);
            }
            else if (!string.Equals(lastEventedProfileId, profileEventKey, StringComparison.Ordinal))
            {
                lastEventedProfileId = profileEventKey;
                yield return CreateProfileSelectedEvent(currentProfile, selectedProfile.Mode, _aircraftTitle, _aircraftIcao);
            }

            // Only a PMDG profile with the header runs the bridge; for any other the status set by
            // the subscription or a client-data callback stands.
            if (ShouldUsePmdgSdk(currentProfile) && _pmdgFieldCatalog.HeaderPath is not null)
            {
                RefreshPmdgNativeStatus();
            }

            // Payload type is left out of the key, so a change of payload type alone does not
            // re-emit the status event. An empty or blank status never produces an event.
            string statusKey = $"{_pmdgClientDataConfigured}|{_pmdgClientDataReceived}|{_pmdgClientDataStatus}";
            if (!string.IsNullOrWhiteSpace(_pmdgClientDataStatus) && !string.Equals(lastEventedStatus, statusKey, StringComparison.Ordinal))
            {
                lastEventedStatus = statusKey;
                yield return CreatePmdgStatusEvent();
            }

            PmdgNg3OverlayData? pmdgOverlay;
            lock (_sync)
            {
                pmdgOverlay = _latestPmdgOverlay;
            }

            // pmdgOverlay may be null here, for example after a profile change or before any
            // client data has arrived.
            FlightSnapshot flightSnapshot = MsfsSnapshotMapper.Map(
                SimulatorId,
                DateTimeOffset.UtcNow,
                primarySnapshot,
                currentProfile,
                pmdgOverlay);

            yield return CreateSnapshotEvent(flightSnapshot);

            // previousFlightSnapshot is null on the first pass and after each reconnect.
            // cruiseMonitor is never null here because it is created in the same branch that sets
            // currentProfile.
            TriggeredAnnouncement[] announcements = AnnouncementRuleEngine
                .Evaluate(previousFlightSnapshot, flightSnapshot, currentProfile.Automation)
                .Concat(cruiseMonitor!.Evaluate(flightSnapshot))
                .ToArray();

            foreach (TriggeredAnnouncement announcement in announcements)
            {
                yield return CreateAnnouncementEvent(announcement, flightSnapshot);
            }

            // Below 3 kt on the ground the monitor is reset, so its cruise state does not carry
            // over into the next departure.
            if (flightSnapshot.OnGround && flightSnapshot.GroundSpeedKt < 3)
            {
                cruiseMonitor.Reset();
            }

            previousFlightSnapshot = flightSnapshot;
            // Records the version read before the snapshot, which keeps the double-handling
            // behaviour described where that version is read.
            lastSeenSnapshotVersion = snapshotVersionBeforeRead;
            await Task.Delay(50, cancellationToken);
        }
    }

    /// <summary>
    /// Closes the session first, then the native client, then the wait handle the session was
    /// signalling.
    /// </summary>
    public void Dispose()
    {
        DisposeSimConnect();
        _pmdgNativeClient.Dispose();
        _simConnectMessageEvent.Dispose();
    }

    /// <summary>
    /// Does nothing when a session already exists. Otherwise it creates the session and pumps
    /// messages itself until OnRecvOpen has run.
    /// </summary>
    private async Task EnsureConnectedAsync(CancellationToken cancellationToken)
    {
        if (_simConnect is not null)
        {
            return;
        }

        // RunContinuationsAsynchronously keeps awaiting code from running inline inside a
        // SimConnect callback during ReceiveMessage.
        _connectTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _disconnectTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        try
        {
            // A zero window handle together with the wait handle makes SimConnect signal
            // _simConnectMessageEvent instead of posting window messages.
            _simConnect = new SimConnect(
                "Cabinflow Desktop " + Name,
                IntPtr.Zero,
                0,
                _simConnectMessageEvent,
                0);

            // Handlers are attached before the first pump, so the open reply cannot arrive with no
            // handler in place.
            _simConnect.OnRecvOpen += OnRecvOpen;
            _simConnect.OnRecvQuit += OnRecvQuit;
            _simConnect.OnRecvException += OnRecvException;
            _simConnect.OnRecvSimobjectData += OnRecvSimobjectData;
            _simConnect.OnRecvClientData += OnRecvClientData;

            DateTimeOffset connectionDeadline = DateTimeOffset.UtcNow.Add(SimConnectOpenTimeout);
            // Each pass waits up to 50 ms for a signal. Cancellation and the deadline are checked
            // between waits.
            while (!_connectTcs.Task.IsCompleted)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (DateTimeOffset.UtcNow >= connectionDeadline)
                {
                    throw new TimeoutException($"Unable to connect to {Name} through SimConnect within {SimConnectOpenTimeout.TotalSeconds:F0} seconds.");
                }

                await WaitForSimConnectMessageAsync(cancellationToken);
            }

            // Rethrows an exception stored by OnRecvOpen or OnRecvException, or returns once the
            // open succeeded.
            await _connectTcs.Task.WaitAsync(cancellationToken);
        }
        catch
        {
            // Any failure disposes the half-created session, so the next call starts from null.
            DisposeSimConnect();
            throw;
        }
    }

    /// <summary>
    /// Data definitions must be registered before the first requests that use them. Any exception
    /// is handed to the connect task instead of escaping into ReceiveMessage.
    /// </summary>
    private void OnRecvOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
    {
        try
        {
            ConfigureDefinitions(sender);
            RequestPrimarySnapshot();
            RequestIdentitySnapshot();
            _connectTcs?.TrySetResult(true);
        }
        catch (Exception ex)
        {
            _connectTcs?.TrySetException(ex);
        }
    }

    /// <summary>
    /// Disposes from inside the callback. The stream loop then sees a null session and reconnects.
    /// </summary>
    private void OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data)
    {
        _disconnectTcs?.TrySetResult(true);
        DisposeSimConnect();
    }

    /// <summary>
    /// Only the connect task sees this exception. Once that task has completed, TrySetException
    /// does nothing, so exceptions raised later in the session are not surfaced.
    /// </summary>
    private void OnRecvException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
    {
        InvalidOperationException exception = new($"SimConnect exception: {(SIMCONNECT_EXCEPTION)data.dwException}");
        _connectTcs?.TrySetException(exception);
    }

    /// <summary>
    /// Dispatches on the request id. Each reply's dwData[0] holds the struct registered for that
    /// definition.
    /// </summary>
    private void OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
    {
        switch ((RequestId)data.dwRequestID)
        {
            case RequestId.Primary:
                {
                    PrimaryData raw = (PrimaryData)data.dwData[0];
                    double[] exitOpen = [raw.ExitOpen0, raw.ExitOpen1, raw.ExitOpen2, raw.ExitOpen3];
                    lock (_sync)
                    {
                        // The names come from the current identity fields, so they stay empty
                        // until an identity reply arrives. Speedbrakes count as deployed above a
                        // handle position of 0.5, and reversers when either nozzle exceeds 0.1;
                        // for example, a nozzle at 0.2 gives true.
                        _latestSnapshot = new MsfsAircraftDataSnapshot(
                            _aircraftTitle,
                            _aircraftIcao,
                            OnGround: IsTrue(raw.OnGround),
                            AltitudeFt: raw.AltitudeFt,
                            HeightAboveGroundFt: raw.HeightAboveGroundFt,
                            VerticalSpeedFpm: raw.VerticalSpeedFpm,
                            GroundSpeedKt: raw.GroundSpeedKt,
                            ParkingBrake: IsTrue(raw.ParkingBrake),
                            BeaconLightOn: IsTrue(raw.BeaconLightOn),
                            StrobeLightOn: IsTrue(raw.StrobeLightOn),
                            SeatbeltSignOn: IsTrue(raw.SeatbeltSignOn),
                            ExitOpenPercentages: exitOpen,
                            PushbackAttached: IsTrue(raw.PushbackAttached),
                            FlapsHandlePercent: raw.FlapsHandlePercent,
                            GForce: raw.GForce,
                            Engine1N1Percent: raw.Engine1N1Percent,
                            Engine2N1Percent: raw.Engine2N1Percent,
                            LnavActive: IsTrue(raw.LnavActive),
                            VnavSpeedActive: IsTrue(raw.VnavSpeedActive),
                            SpeedbrakesDeployed: raw.SpeedbrakesPosition > 0.5,
                            ReversesDeployed: raw.ReverseNozzle1 > 0.1 || raw.ReverseNozzle2 > 0.1,
                            null);
                    }
                    // Incremented after the lock is released. Readers read the version first, so
                    // they can never pair a new version with an old snapshot.
                    Interlocked.Increment(ref _latestSnapshotVersion);
                    return;
                }
            case RequestId.Identity:
                {
                    // Null strings become empty and padding is trimmed. An existing snapshot is
                    // patched with the new names so they show up without waiting for a primary
                    // sample, but the version is not bumped for this.
                    IdentityData raw = (IdentityData)data.dwData[0];
                    lock (_sync)
                    {
                        _aircraftTitle = raw.Title?.Trim() ?? string.Empty;
                        _aircraftIcao = raw.AtcModel?.Trim() ?? string.Empty;
                        if (_latestSnapshot is not null)
                        {
                            _latestSnapshot = _latestSnapshot with
                            {
                                AircraftTitle = _aircraftTitle,
                                AircraftIcao = _aircraftIcao
                            };
                        }
                    }
                    return;
                }
        }
    }

    /// <summary>
    /// Ignores every other request id. It tries payload shapes in order: a raw byte block, the
    /// typed subset struct, then an array of at least 19 scalars. Anything else only updates the
    /// status text.
    /// </summary>
    private void OnRecvClientData(SimConnect sender, SIMCONNECT_RECV_CLIENT_DATA data)
    {
        if (data.dwRequestID != (uint)ClientDataRequestId.PmdgData)
        {
            return;
        }

        // An empty payload sets the status text only; the received flag and the overlay stay as
        // they were.
        if (data.dwData.Length == 0)
        {
            _pmdgClientDataStatus = "PMDG client data callback arrived with an empty payload.";
            return;
        }

        object payload = data.dwData[0];
        // The runtime type name is kept for the status event. It reads "null" when the first item
        // is null.
        _pmdgClientDataPayloadType = payload?.GetType().FullName ?? "null";
        if (payload is PmdgRawClientDataBlock rawPayload)
        {
            // Example: with a TotalSizeInBytes of 500, only the first 500 of the 8192 buffer bytes
            // reach Decode.
            byte[] rawBytes = (rawPayload.Data ?? Array.Empty<byte>()).Take(_pmdgFieldCatalog.TotalSizeInBytes).ToArray();
            // An empty byte block falls through to the other shape checks rather than clearing the
            // overlay.
            if (rawBytes.Length > 0)
            {
                _pmdgClientDataReceived = true;
                _pmdgClientDataStatus = $"PMDG SDK raw block received as {_pmdgClientDataPayloadType}.";
                var decoded = _pmdgDecoder.Decode(rawBytes);
                lock (_sync)
                {
                    _latestPmdgOverlay = decoded;
                }
                return;
            }
        }

        if (payload is PmdgClientDataSubset typedPayload)
        {
            _pmdgClientDataReceived = true;
            _pmdgClientDataStatus = $"PMDG SDK packets are being received as {_pmdgClientDataPayloadType}.";
            PmdgNg3OverlayData overlay = MapPmdgOverlay(typedPayload);
            lock (_sync)
            {
                _latestPmdgOverlay = overlay;
            }
            return;
        }

        // Used when the payload arrives as loose values. The first 19 items are read in the same
        // field order as PmdgClientDataSubset.
        if (TryMapPmdgScalarPayload(data.dwData, out PmdgClientDataSubset scalarPayload))
        {
            _pmdgClientDataReceived = true;
            _pmdgClientDataStatus = $"PMDG SDK packets are being received as scalar values ({data.dwData.Length} item(s)).";
            _pmdgClientDataPayloadType = $"{_pmdgClientDataPayloadType}[{data.dwData.Length}]";
            PmdgNg3OverlayData overlay = MapPmdgOverlay(scalarPayload);
            lock (_sync)
            {
                _latestPmdgOverlay = overlay;
            }
            return;
        }

        // All items are integers but the array could not be mapped, which means fewer than 19
        // items or a value out of range.
        if (data.dwData.All(item => item is uint or int or short or ushort or byte))
        {
            _pmdgClientDataStatus = $"PMDG client data callback arrived as scalar values, but shape {data.dwData.Length} could not be mapped.";
            return;
        }

        _pmdgClientDataStatus = $"PMDG client data callback arrived, but payload type was {_pmdgClientDataPayloadType}.";
    }

    /// <summary>
    /// SimConnect packs the values in the order they are added, and PrimaryData is marshalled
    /// sequentially. The 23 FLOAT64 entries must therefore stay in the same order as its 23 double
    /// fields, and a new variable needs a field at the same position.
    /// </summary>
    private void ConfigureDefinitions(SimConnect simConnect)
    {
        simConnect.AddToDataDefinition(DefinitionId.Primary, "SIM ON GROUND", "Bool", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DefinitionId.Primary, "INDICATED ALTITUDE", "Feet", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DefinitionId.Primary, "PLANE ALT ABOVE GROUND", "Feet", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DefinitionId.Primary, "VERTICAL SPEED", "Feet per minute", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DefinitionId.Primary, "GROUND VELOCITY", "Knots", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DefinitionId.Primary, "BRAKE PARKING POSITION", "Bool", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DefinitionId.Primary, "LIGHT BEACON", "Bool", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DefinitionId.Primary, "LIGHT STROBE", "Bool", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DefinitionId.Primary, "CABIN SEATBELTS ALERT SWITCH", "Bool", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DefinitionId.Primary, "EXIT OPEN:0", "Percent Over 100", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DefinitionId.Primary, "EXIT OPEN:1", "Percent Over 100", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DefinitionId.Primary, "EXIT OPEN:2", "Percent Over 100", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DefinitionId.Primary, "EXIT OPEN:3", "Percent Over 100", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DefinitionId.Primary, "PUSHBACK ATTACHED", "Bool", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DefinitionId.Primary, "FLAPS HANDLE PERCENT", "Percent Over 100", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DefinitionId.Primary, "G FORCE", "GForce", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DefinitionId.Primary, "TURB ENG N1:1", "Percent", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DefinitionId.Primary, "TURB ENG N1:2", "Percent", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DefinitionId.Primary, "AUTOPILOT NAV1 LOCK", "Bool", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DefinitionId.Primary, "AUTOPILOT AIRSPEED HOLD", "Bool", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DefinitionId.Primary, "SPOILERS HANDLE POSITION", "Percent Over 100", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DefinitionId.Primary, "TURB ENG REVERSE NOZZLE PERCENT:1", "Percent Over 100", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DefinitionId.Primary, "TURB ENG REVERSE NOZZLE PERCENT:2", "Percent Over 100", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.RegisterDataDefineStruct<PrimaryData>(DefinitionId.Primary);

        // STRING256 and STRING32 match the 256 and 32 character ByValTStr sizes in IdentityData.
        simConnect.AddToDataDefinition(DefinitionId.Identity, "TITLE", null, SIMCONNECT_DATATYPE.STRING256, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DefinitionId.Identity, "ATC MODEL", null, SIMCONNECT_DATATYPE.STRING32, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.RegisterDataDefineStruct<IdentityData>(DefinitionId.Identity);
    }

    /// <summary>
    /// Called only when the profile id changes in the stream loop.
    /// </summary>
    private void EnsurePmdgClientDataSubscription(AircraftAutomationProfile profile, string aircraftTitle)
    {
        // A profile change stops the bridge and drops the previous aircraft's overlay and flags,
        // so none of its data reaches this one. Only the two profile ids in ShouldUsePmdgSdk start
        // the native client again. For every other profile only a status text is set.
        _pmdgNativeClient.Dispose();
        // Cleared without _sync, so an overlay stored by a callback during this step can still
        // replace the null.
        _latestPmdgOverlay = null;
        _pmdgClientDataConfigured = false;
        _pmdgClientDataReceived = false;
        if (!ShouldUsePmdgSdk(profile))
        {
            _pmdgClientDataStatus = "Current aircraft profile does not require PMDG SDK overlay.";
            return;
        }

        if (_pmdgFieldCatalog.HeaderPath is null)
        {
            _pmdgClientDataStatus = "PMDG SDK header was not found on this machine.";
            return;
        }

        // Status is read back right after Start, so the first status event reflects the native
        // client's state.
        _pmdgNativeClient.Start();
        RefreshPmdgNativeStatus();
    }

    /// <summary>
    /// Any nonzero byte counts as open or on. Selector bytes and the model value are passed through
    /// unchanged, and the last two flags are always false on this path.
    /// </summary>
    private static PmdgNg3OverlayData MapPmdgOverlay(PmdgClientDataSubset raw)
    {
        return new PmdgNg3OverlayData(
            AircraftModel: raw.AircraftModel,
            NoSmokingSelector: raw.NoSmokingSelector,
            FastenBeltsSelector: raw.FastenBeltsSelector,
            EngineStartSelector1: raw.EngineStartSelector1,
            EngineStartSelector2: raw.EngineStartSelector2,
            AntiCollisionOn: raw.AntiCollisionSwitch != 0,
            PositionSwitch: raw.PositionSwitch,
            ForwardEntryOpen: raw.DoorFwdEntry != 0,
            ForwardServiceOpen: raw.DoorFwdService != 0,
            AirstairOpen: raw.DoorAirstair != 0,
            LeftFwdOverwingOpen: raw.DoorLeftFwdOverwing != 0,
            RightFwdOverwingOpen: raw.DoorRightFwdOverwing != 0,
            ForwardCargoOpen: raw.DoorFwdCargo != 0,
            EquipmentOpen: raw.DoorEquip != 0,
            LeftAftOverwingOpen: raw.DoorLeftAftOverwing != 0,
            RightAftOverwingOpen: raw.DoorRightAftOverwing != 0,
            AftCargoOpen: raw.DoorAftCargo != 0,
            AftEntryOpen: raw.DoorAftEntry != 0,
            AftServiceOpen: raw.DoorAftService != 0,
            false,
            false);
    }

    /// <summary>
    /// Returns false when fewer than 19 items are given or when any conversion throws, for example
    /// a value over 255 for a byte field. Items past index 18 are ignored.
    /// </summary>
    private static bool TryMapPmdgScalarPayload(object[] payload, out PmdgClientDataSubset raw)
    {
        raw = default;
        if (payload.Length < 19)
        {
            return false;
        }

        try
        {
            raw = new PmdgClientDataSubset
            {
                NoSmokingSelector = ToByte(payload[0]),
                FastenBeltsSelector = ToByte(payload[1]),
                DoorFwdEntry = ToByte(payload[2]),
                DoorFwdService = ToByte(payload[3]),
                DoorAirstair = ToByte(payload[4]),
                DoorLeftFwdOverwing = ToByte(payload[5]),
                DoorRightFwdOverwing = ToByte(payload[6]),
                DoorFwdCargo = ToByte(payload[7]),
                DoorEquip = ToByte(payload[8]),
                DoorLeftAftOverwing = ToByte(payload[9]),
                DoorRightAftOverwing = ToByte(payload[10]),
                DoorAftCargo = ToByte(payload[11]),
                DoorAftEntry = ToByte(payload[12]),
                DoorAftService = ToByte(payload[13]),
                EngineStartSelector1 = ToByte(payload[14]),
                EngineStartSelector2 = ToByte(payload[15]),
                PositionSwitch = ToByte(payload[16]),
                AntiCollisionSwitch = ToByte(payload[17]),
                AircraftModel = ToUInt16(payload[18])
            };
            return true;
        }
        catch
        {
            raw = default;
            return false;
        }
    }

    /// <summary>
    /// Convert throws on out-of-range or non-convertible values. TryMapPmdgScalarPayload catches
    /// this and reports failure.
    /// </summary>
    private static byte ToByte(object value)
    {
        return Convert.ToByte(value);
    }

    private static ushort ToUInt16(object value)
    {
        return Convert.ToUInt16(value);
    }

    /// <summary>
    /// Pack = 1 places the eighteen single-byte fields at offsets 0 to 17 and AircraftModel at
    /// offset 18, for 20 bytes in total.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct PmdgClientDataSubset
    {
        public byte NoSmokingSelector;
        public byte FastenBeltsSelector;
        public byte DoorFwdEntry;
        public byte DoorFwdService;
        public byte DoorAirstair;
        public byte DoorLeftFwdOverwing;
        public byte DoorRightFwdOverwing;
        public byte DoorFwdCargo;
        public byte DoorEquip;
        public byte DoorLeftAftOverwing;
        public byte DoorRightAftOverwing;
        public byte DoorAftCargo;
        public byte DoorAftEntry;
        public byte DoorAftService;
        public byte EngineStartSelector1;
        public byte EngineStartSelector2;
        public byte PositionSwitch;
        public byte AntiCollisionSwitch;
        public ushort AircraftModel;
    }

    /// <summary>
    /// Marshalled as one fixed 8192-byte array whatever the sender's payload length.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct PmdgRawClientDataBlock
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = PmdgRawBufferSize)]
        public byte[] Data;
    }

    /// <summary>
    /// PERIOD.SECOND keeps sending data every simulator second until the request changes. The stall
    /// path re-issues it under the same request id.
    /// </summary>
    private void RequestPrimarySnapshot()
    {
        _simConnect?.RequestDataOnSimObject(
            RequestId.Primary,
            DefinitionId.Primary,
            SimConnect.SIMCONNECT_OBJECT_ID_USER,
            SIMCONNECT_PERIOD.SECOND,
            SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
            0,
            0,
            0);
    }

    /// <summary>
    /// PERIOD.ONCE yields a single reply, which is why the stream loop repeats this request on a
    /// timer.
    /// </summary>
    private void RequestIdentitySnapshot()
    {
        _simConnect?.RequestDataOnSimObject(
            RequestId.Identity,
            DefinitionId.Identity,
            SimConnect.SIMCONNECT_OBJECT_ID_USER,
            SIMCONNECT_PERIOD.ONCE,
            SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
            0,
            0,
            0);
    }

    /// <summary>
    /// Used only while connecting. It handles at most one message per signal and sleeps 50 ms when
    /// there is no session.
    /// </summary>
    private async Task WaitForSimConnectMessageAsync(CancellationToken cancellationToken)
    {
        if (_simConnect is null)
        {
            await Task.Delay(50, cancellationToken);
            return;
        }

        if (_simConnectMessageEvent.WaitOne(50))
        {
            _simConnect.ReceiveMessage();
        }
    }

    /// <summary>
    /// A manual id that matches a profile wins. A manual id with no match falls through to
    /// automatic matching rather than failing.
    /// </summary>
    private static SelectedAircraftProfile SelectProfile(
        IReadOnlyList<AircraftAutomationProfile> profiles,
        string? selectedProfileId,
        string aircraftTitle,
        string aircraftIcao)
    {
        if (!string.IsNullOrWhiteSpace(selectedProfileId))
        {
            AircraftAutomationProfile? selected = profiles.FirstOrDefault(profile => profile.Id.Equals(selectedProfileId, StringComparison.OrdinalIgnoreCase));
            if (selected is not null)
            {
                return new SelectedAircraftProfile(selected, "manual");
            }
        }

        // Example: ICAO "B738" and title "737-800 Sample" give "B738 737-800 Sample". Tokens
        // "B738" and "737-800" would both match it, giving a score of 2.
        string identity = $"{aircraftIcao} {aircraftTitle}".Trim();
        // Highest score wins, and on a tie a non-default profile beats a default one. Remaining
        // ties keep catalog order because LINQ ordering is stable.
        AircraftAutomationProfile? matched = profiles
            .Where(profile => profile.MatchAircraftNames.Length > 0)
            .Select(profile => new
            {
                Profile = profile,
                Score = profile.MatchAircraftNames.Count(token => !string.IsNullOrWhiteSpace(token) &&
                    identity.Contains(token.Trim(), StringComparison.OrdinalIgnoreCase))
            })
            .Where(item => item.Score > 0)
            .OrderByDescending(item => item.Score)
            .ThenByDescending(item => !item.Profile.IsDefault)
            .Select(item => item.Profile)
            .FirstOrDefault();
        if (matched is not null)
        {
            return new SelectedAircraftProfile(matched, "aircraft");
        }

        // Unrecognized aircraft: fall back to the default profile, or a generic one when none is defined.
        AircraftAutomationProfile? fallback = profiles.FirstOrDefault(profile => profile.IsDefault);
        if (fallback is null)
        {
            // A new generic profile is built on each call but always gets the same id, so the
            // stream loop does not treat it as a change. With an empty list the id is
            // "msfs-generic".
            fallback = new AircraftAutomationProfile
            {
                Id = (profiles.FirstOrDefault()?.Simulator ?? "msfs") + "-generic",
                Simulator = profiles.FirstOrDefault()?.Simulator ?? "msfs",
                DisplayName = "MSFS Generic Airliner",
                IsDefault = true
            };
        }

        return new SelectedAircraftProfile(fallback, "default");
    }

    /// <summary>
    /// All values are strings. The selection mode is "manual", "aircraft" or "default", as set by
    /// SelectProfile.
    /// </summary>
    private SimulatorEvent CreateProfileSelectedEvent(AircraftAutomationProfile profile, string mode, string aircraftTitle, string aircraftIcao)
    {
        return new SimulatorEvent(
            "aircraft_profile_selected",
            DateTimeOffset.UtcNow,
            Name,
            new Dictionary<string, string>
            {
                ["profile_id"] = profile.Id,
                ["profile_name"] = profile.DisplayName,
                ["selection_mode"] = mode,
                ["aircraft_name"] = aircraftTitle,
                ["aircraft_icao"] = aircraftIcao
            });
    }

    /// <summary>
    /// Numbers use "F0" or "F1" formatting in the current culture. A missing Starter2Position
    /// becomes "n/a".
    /// </summary>
    private SimulatorEvent CreateSnapshotEvent(FlightSnapshot snapshot)
    {
        return new SimulatorEvent(
            "flight_snapshot",
            snapshot.Timestamp,
            Name,
            new Dictionary<string, string>
            {
                ["simulator"] = snapshot.Simulator,
                ["aircraft_name"] = snapshot.AircraftName,
                ["aircraft_icao"] = snapshot.AircraftIcao,
                ["on_ground"] = snapshot.OnGround.ToString(),
                ["altitude_ft"] = snapshot.AltitudeFt.ToString("F0"),
                ["height_agl_ft"] = snapshot.HeightAboveGroundFt.ToString("F0"),
                ["vertical_speed_fpm"] = snapshot.VerticalSpeedFpm.ToString("F0"),
                ["ground_speed_kt"] = snapshot.GroundSpeedKt.ToString("F0"),
                ["parking_brake"] = snapshot.ParkingBrake.ToString(),
                ["beacon_on"] = snapshot.BeaconLightOn.ToString(),
                ["no_smoking_dn"] = snapshot.NoSmokingState.ToString("F0"),
                ["seatbelt_on"] = snapshot.SeatbeltSignOn.ToString(),
                ["starter2_pos"] = snapshot.Starter2Position?.ToString("F0") ?? "n/a",
                ["door_open"] = snapshot.DoorOpen.ToString(),
                ["doors_closed"] = snapshot.DoorsClosed.ToString(),
                ["pushback_active"] = snapshot.PushbackActive.ToString(),
                ["strobe_on"] = snapshot.StrobeLightOn.ToString(),
                ["flaps_extended"] = snapshot.FlapsExtended.ToString(),
                ["engine_n1_percent"] = snapshot.EngineN1Percent.ToString("F1"),
                ["lnav_active"] = snapshot.LnavActive.ToString(),
                ["vnav_speed_active"] = snapshot.VnavSpeedActive.ToString(),
                ["speedbrakes_deployed"] = snapshot.SpeedbrakesDeployed.ToString(),
                ["reverses_deployed"] = snapshot.ReversesDeployed.ToString(),
                ["turbulence"] = snapshot.TurbulenceLevel
            });
    }

    /// <summary>
    /// Carries a subset of the snapshot fields plus the trigger and reason of the announcement.
    /// </summary>
    private SimulatorEvent CreateAnnouncementEvent(TriggeredAnnouncement triggeredAnnouncement, FlightSnapshot snapshot)
    {
        return new SimulatorEvent(
            "announcement_trigger",
            snapshot.Timestamp,
            Name,
            new Dictionary<string, string>
            {
                ["trigger"] = triggeredAnnouncement.Trigger.ToString(),
                ["reason"] = triggeredAnnouncement.Reason,
                ["aircraft_name"] = snapshot.AircraftName,
                ["aircraft_icao"] = snapshot.AircraftIcao,
                ["altitude_ft"] = snapshot.AltitudeFt.ToString("F0"),
                ["ground_speed_kt"] = snapshot.GroundSpeedKt.ToString("F0"),
                ["parking_brake"] = snapshot.ParkingBrake.ToString(),
                ["beacon_on"] = snapshot.BeaconLightOn.ToString(),
                ["no_smoking_dn"] = snapshot.NoSmokingState.ToString("F0"),
                ["starter2_pos"] = snapshot.Starter2Position?.ToString("F0") ?? "n/a",
                ["strobe_on"] = snapshot.StrobeLightOn.ToString(),
                ["doors_closed"] = snapshot.DoorsClosed.ToString(),
                ["flaps_extended"] = snapshot.FlapsExtended.ToString(),
                ["turbulence"] = snapshot.TurbulenceLevel
            });
    }

    /// <summary>
    /// Reads the status fields directly. Null detail or payload type becomes an empty string.
    /// </summary>
    private SimulatorEvent CreatePmdgStatusEvent()
    {
        return new SimulatorEvent(
            "pmdg_sdk_status",
            DateTimeOffset.UtcNow,
            Name,
            new Dictionary<string, string>
            {
                ["configured"] = _pmdgClientDataConfigured.ToString(),
                ["receiving"] = _pmdgClientDataReceived.ToString(),
                ["detail"] = _pmdgClientDataStatus ?? string.Empty,
                ["payload_type"] = _pmdgClientDataPayloadType ?? string.Empty,
                ["aircraft_name"] = _aircraftTitle,
                ["aircraft_icao"] = _aircraftIcao
            });
    }

    /// <summary>
    /// Any magnitude above 0.0001 counts as true. For example, 1.0 and -1.0 give true, while
    /// 0.00005 gives false.
    /// </summary>
    private static bool IsTrue(double value)
    {
        return Math.Abs(value) > 0.0001;
    }

    /// <summary>
    /// Exactly these two ids, compared case-insensitively, enable the native overlay path.
    /// </summary>
    private static bool ShouldUsePmdgSdk(AircraftAutomationProfile profile)
    {
        return profile.Id.Equals("msfs-b738", StringComparison.OrdinalIgnoreCase) ||
               profile.Id.Equals("msfs2024-b738", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies the native client's flags and text on every call. The overlay is replaced only when
    /// one is available, so otherwise the previous one stays.
    /// </summary>
    private void RefreshPmdgNativeStatus()
    {
        _pmdgClientDataConfigured = _pmdgNativeClient.IsConfigured;
        _pmdgClientDataReceived = _pmdgNativeClient.IsReceiving;
        _pmdgClientDataStatus = _pmdgNativeClient.Status;
        _pmdgClientDataPayloadType = _pmdgNativeClient.PayloadType;

        if (_pmdgNativeClient.TryGetLatestOverlay(out PmdgNg3OverlayData? overlay))
        {
            lock (_sync)
            {
                _latestPmdgOverlay = overlay;
            }
        }
    }

    /// <summary>
    /// A zero timeout never blocks, and the null check stops the drain if a callback such as
    /// OnRecvQuit disposed the session mid-loop.
    /// </summary>
    private void ProcessPendingSimConnectMessages()
    {
        while (_simConnect is not null && _simConnectMessageEvent.WaitOne(0))
        {
            _simConnect.ReceiveMessage();
        }
    }

    private sealed record SelectedAircraftProfile(AircraftAutomationProfile Profile, string Mode);

    /// <summary>
    /// Safe to call repeatedly. Exceptions from unhooking or disposing are swallowed, and the
    /// finally block still resets every per-session field.
    /// </summary>
    private void DisposeSimConnect()
    {
        if (_simConnect is null)
        {
            return;
        }

        try
        {
            _simConnect.OnRecvOpen -= OnRecvOpen;
            _simConnect.OnRecvQuit -= OnRecvQuit;
            _simConnect.OnRecvException -= OnRecvException;
            _simConnect.OnRecvSimobjectData -= OnRecvSimobjectData;
            _simConnect.OnRecvClientData -= OnRecvClientData;
            _simConnect.Dispose();
        }
        catch
        {
        }
        finally
        {
            _simConnect = null;
            _latestSnapshot = null;
            _latestPmdgOverlay = null;
            // Reset to 0 while the stream loop resets its own counter to -1, so the first sample
            // of a new session (version 1) always counts as fresh.
            _latestSnapshotVersion = 0;
            _aircraftTitle = string.Empty;
            _aircraftIcao = string.Empty;
            _pmdgClientDataConfigured = false;
            _pmdgClientDataReceived = false;
            _pmdgClientDataStatus = null;
            _pmdgClientDataPayloadType = null;
        }
    }

    /// <summary>
    /// Ansi fixed-length strings matching the STRING256 and STRING32 entries of the identity
    /// definition.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    private struct IdentityData
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Title;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string AtcModel;
    }

    /// <summary>
    /// Twenty-three doubles in the same order as the primary AddToDataDefinition calls. Boolean
    /// variables arrive as 0 or 1 and are read through IsTrue.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct PrimaryData
    {
        public double OnGround;
        public double AltitudeFt;
        public double HeightAboveGroundFt;
        public double VerticalSpeedFpm;
        public double GroundSpeedKt;
        public double ParkingBrake;
        public double BeaconLightOn;
        public double StrobeLightOn;
        public double SeatbeltSignOn;
        public double ExitOpen0;
        public double ExitOpen1;
        public double ExitOpen2;
        public double ExitOpen3;
        public double PushbackAttached;
        public double FlapsHandlePercent;
        public double GForce;
        public double Engine1N1Percent;
        public double Engine2N1Percent;
        public double LnavActive;
        public double VnavSpeedActive;
        public double SpeedbrakesPosition;
        public double ReverseNozzle1;
        public double ReverseNozzle2;
    }

    /// <summary>
    /// Definition ids and request ids are separate SimConnect id spaces. They share values here,
    /// but each enum is passed only where its kind of id is expected.
    /// </summary>
    private enum DefinitionId
    {
        Primary = 1,
        Identity = 2
    }

    private enum RequestId
    {
        Primary = 1,
        Identity = 2
    }

    private enum ClientDataId
    {
        PmdgData = 0x4E473331
    }

    private enum ClientDataDefinitionId
    {
        PmdgData = 0x4E473332
    }

    /// <summary>
    /// OnRecvClientData compares each reply's dwRequestID with this value and ignores every reply
    /// that does not match.
    /// </summary>
    private enum ClientDataRequestId
    {
        PmdgData = 0x65
    }
}
