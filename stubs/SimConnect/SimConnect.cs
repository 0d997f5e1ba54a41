// Stand-in for the SimConnect managed API (Microsoft.FlightSimulator.SimConnect.dll of the MSFS SDK), with only the
// members MsfsSimConnectAdapter calls. The "simulator" is a CSV flight script named by SIMCONNECT_STANDIN_SCRIPT: a
// header row of simulation variable names as the adapter registers them (plus TITLE and ATC MODEL), then one row a
// second from the open on; after the last row the simulator quits. Without a script it fails as the real API does
// when no simulator runs.
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.FlightSimulator.SimConnect;

public delegate void SimConnectRecvHandler<T>(SimConnect sender, T data);

public sealed class SimConnect : IDisposable
{
    public const uint SIMCONNECT_OBJECT_ID_USER = 0;
    public const uint SIMCONNECT_UNUSED = uint.MaxValue;

    // A script played to its end means the simulator has quit; it stays closed for this process so a reconnect fails
    // instead of replaying the flight.
    private static readonly ConcurrentDictionary<string, bool> FinishedScripts = new();

    private readonly string _scriptPath;
    private readonly string[] _columns;
    private readonly string[][] _rows;
    private readonly EventWaitHandle _messageEvent;
    private readonly ConcurrentQueue<Action> _messages = new();
    private readonly Dictionary<uint, List<(string Name, SIMCONNECT_DATATYPE Type)>> _definitions = [];
    private readonly Dictionary<uint, Type> _structs = [];
    private readonly Dictionary<uint, uint> _definitionBySecondRequest = [];
    private readonly Timer _clock;
    private readonly object _sync = new();
    private int _row;
    private bool _disposed;

    public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle hEventHandle, uint ConfigIndex)
    {
        string? script = Environment.GetEnvironmentVariable("SIMCONNECT_STANDIN_SCRIPT");
        if (!File.Exists(script))
        {
            throw new COMException("No simulator is running (SIMCONNECT_STANDIN_SCRIPT names no flight script to play).", unchecked((int)0x80004005));
        }

        if (FinishedScripts.ContainsKey(Path.GetFullPath(script)))
        {
            throw new COMException("The simulator has quit (the flight script SIMCONNECT_STANDIN_SCRIPT names has played to its end).", unchecked((int)0x80004005));
        }

        _scriptPath = Path.GetFullPath(script);
        string[] lines = File.ReadAllLines(_scriptPath).Where(line => line.Trim().Length > 0).ToArray();
        _columns = lines[0].Split(',').Select(column => column.Trim()).ToArray();
        _rows = lines.Skip(1).Select(line => line.Split(',')).ToArray();
        _messageEvent = (EventWaitHandle)hEventHandle;
        Enqueue(() => OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN()));
        _clock = new Timer(_ => Tick(), null, 1000, 1000);
    }

    public event SimConnectRecvHandler<SIMCONNECT_RECV_OPEN>? OnRecvOpen;

    public event SimConnectRecvHandler<SIMCONNECT_RECV>? OnRecvQuit;

    public event SimConnectRecvHandler<SIMCONNECT_RECV_SIMOBJECT_DATA>? OnRecvSimobjectData;

    // The script raises no SimConnect exceptions, and the PMDG client data comes through the native stand-in.
    public event SimConnectRecvHandler<SIMCONNECT_RECV_EXCEPTION>? OnRecvException { add { } remove { } }

    public event SimConnectRecvHandler<SIMCONNECT_RECV_CLIENT_DATA>? OnRecvClientData { add { } remove { } }

    public void AddToDataDefinition(Enum DefineID, string DatumName, string? UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
    {
        lock (_sync)
        {
            uint definitionId = Convert.ToUInt32(DefineID);
            if (!_definitions.TryGetValue(definitionId, out var fields))
            {
                _definitions[definitionId] = fields = [];
            }

            fields.Add((DatumName, DatumType));
        }
    }

    public void RegisterDataDefineStruct<T>(Enum dwID)
    {
        lock (_sync)
        {
            _structs[Convert.ToUInt32(dwID)] = typeof(T);
        }
    }

    public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
    {
        uint requestId = Convert.ToUInt32(RequestID);
        uint definitionId = Convert.ToUInt32(DefineID);
        lock (_sync)
        {
            _definitionBySecondRequest.Remove(requestId);
            if (Period == SIMCONNECT_PERIOD.SECOND)
            {
                _definitionBySecondRequest[requestId] = definitionId;
            }

            Enqueue(CreateDataMessage(requestId, definitionId));
        }
    }

    public void ReceiveMessage()
    {
        // A handler may dispose this instance (the quit does), after which nothing more is delivered.
        while (!_disposed && _messages.TryDequeue(out Action? message))
        {
            message();
        }
    }

    public void Dispose()
    {
        // Under the lock, so no tick signals the caller's wait handle after the caller may have disposed it.
        lock (_sync)
        {
            _disposed = true;
        }

        _clock.Dispose();
    }

    private void Tick()
    {
        lock (_sync)
        {
            if (_disposed || _row >= _rows.Length)
            {
                return;
            }

            _row++;
            if (_row == _rows.Length)
            {
                FinishedScripts.TryAdd(_scriptPath, true);
                Enqueue(() => OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV()));
                return;
            }

            foreach ((uint requestId, uint definitionId) in _definitionBySecondRequest)
            {
                Enqueue(CreateDataMessage(requestId, definitionId));
            }
        }
    }

    private void Enqueue(Action message)
    {
        _messages.Enqueue(message);
        _messageEvent.Set();
    }

    /// <summary>
    /// Lays the current row out as the real API would marshal the registered struct: fields in
    /// definition order, FLOAT64 as 8-byte doubles, strings as fixed zero-padded blocks.
    /// </summary>
    private Action CreateDataMessage(uint requestId, uint definitionId)
    {
        using var buffer = new MemoryStream();
        foreach ((string name, SIMCONNECT_DATATYPE type) in _definitions[definitionId])
        {
            string cell = ReadCell(name);
            if (type == SIMCONNECT_DATATYPE.FLOAT64)
            {
                buffer.Write(BitConverter.GetBytes(double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0));
                continue;
            }

            var text = new byte[type == SIMCONNECT_DATATYPE.STRING32 ? 32 : 256];
            byte[] encoded = Encoding.UTF8.GetBytes(cell);
            Array.Copy(encoded, text, Math.Min(encoded.Length, text.Length - 1));
            buffer.Write(text);
        }

        GCHandle pinned = GCHandle.Alloc(buffer.ToArray(), GCHandleType.Pinned);
        object data;
        try
        {
            data = Marshal.PtrToStructure(pinned.AddrOfPinnedObject(), _structs[definitionId])!;
        }
        finally
        {
            pinned.Free();
        }

        return () => OnRecvSimobjectData?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA { dwRequestID = requestId, dwData = [data] });
    }

    private string ReadCell(string column)
    {
        // After the last row (the quit is then on its way) requests still read the last row.
        string[] row = _rows[Math.Min(_row, _rows.Length - 1)];
        int index = Array.IndexOf(_columns, column);
        return index >= 0 && index < row.Length ? row[index].Trim() : string.Empty;
    }
}

public class SIMCONNECT_RECV
{
}

public sealed class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
{
}

public sealed class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
{
    public uint dwException;
}

public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
{
    public uint dwRequestID;
    public object[] dwData = [];
}

public sealed class SIMCONNECT_RECV_CLIENT_DATA : SIMCONNECT_RECV_SIMOBJECT_DATA
{
}

public enum SIMCONNECT_EXCEPTION : uint
{
}

public enum SIMCONNECT_DATATYPE
{
    FLOAT64,
    STRING32,
    STRING256
}

public enum SIMCONNECT_PERIOD
{
    ONCE,
    SECOND
}

public enum SIMCONNECT_DATA_REQUEST_FLAG
{
    DEFAULT
}
