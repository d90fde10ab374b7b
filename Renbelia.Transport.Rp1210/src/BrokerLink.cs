/*
 * Runs vehicle-link operations in a separate broker executable and talks to it over a freshly
 * named pipe using BrokerProtocol messages. Connect creates the pipe server, starts the broker
 * with the pipe name as its argument, waits for it to attach, starts a background reader and then
 * sends the Connect command. The reader thread splits incoming messages: Frame notifications go
 * onto a queue that TryRead drains, and every other message is stored as the reply to the one
 * outstanding command. Commands are serialized so that reply slot is never shared, and Dispose
 * tears down in the order disconnect, reader, pipe, process.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using Renbelia.Core;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;

namespace Renbelia.Transport.Rp1210;

/// <summary>
/// An <see cref="IVehicleLink"/> that proxies every operation to a 32-bit broker process.
/// Lets a 64-bit Renbelia use drivers (e.g. Vocom II) whose shipping DLLs are 32-bit only.
/// </summary>
public sealed class BrokerLink : IVehicleLink, IJ1939AddressClaiming
{
    public string AdapterName { get; private set; }
    public VehicleProtocol Protocol { get; private set; }
    public bool IsConnected { get; private set; }
    /// <summary>Native DLLs stamp receive timestamps in units of 0.1 ms.</summary>
    public int TimeStampWeightMicros { get; private set; } = 100;

    private readonly string _apiName;
    private readonly int _deviceId;
    private readonly string _brokerPath;
    /// <summary>
    /// Filled by the reader thread and drained by TryRead; ConcurrentQueue lets those run on
    /// different threads without a lock.
    /// </summary>
    private readonly ConcurrentQueue<BusFrame> _frames = new();
    /// <summary>
    /// Held for a whole command round trip, so at most one command waits for a reply at a time.
    /// </summary>
    private readonly object _commandLock = new();

    private Process? _process;
    private NamedPipeServerStream? _pipe;
    private Thread? _reader;
    private readonly ManualResetEventSlim _responseReady = new(false);
    /// <summary>
    /// Reply slot written by the reader thread just before it sets _responseReady, and read by
    /// Command only after that signal.
    /// </summary>
    private (byte Type, byte[] Payload) _response;
    /// <summary>
    /// Checked by the reader loop between messages; volatile so a write from Connect or Dispose is
    /// seen by that thread.
    /// </summary>
    private volatile bool _stop;

    public BrokerLink(string apiName, int deviceId, string? brokerPath = null)
    {
        _apiName = apiName;
        _deviceId = deviceId;
        // Resolving the broker here means a missing executable throws FileNotFoundException from
        // the constructor, before any Connect.
        _brokerPath = brokerPath ?? DiscoverBroker();
        AdapterName = apiName + " (via broker)";
    }

    private static string DiscoverBroker()
    {
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "renbelia-broker.exe"),
            Path.Combine(AppContext.BaseDirectory, "broker", "renbelia-broker.exe"),
        };
        // The application folder is checked before the 'broker' subfolder, and the first existing
        // file wins.
        foreach (var c in candidates)
            if (File.Exists(c)) return c;
        throw new FileNotFoundException(
            "renbelia-broker.exe was not found next to the application. The 32-bit broker must be " +
            "deployed alongside Renbelia (in the application folder or a 'broker' subfolder) to use a Vocom II.");
    }

    public void Connect(VehicleProtocol protocol, LinkOptions options)
    {
        if (IsConnected) throw new InvalidOperationException("Already connected.");

        // A new GUID per connect gives each broker its own pipe name, so a retry after a failed
        // connect never meets an older pipe.
        var pipeName = "renbelia-broker-" + Guid.NewGuid().ToString("N");
        // One server instance only, opened asynchronously so WaitForConnection can bound the wait.
        _pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        _process = Process.Start(new ProcessStartInfo(_brokerPath, pipeName)
        {
            UseShellExecute = false,
        }) ?? throw new InvalidOperationException("Failed to start the broker process.");

        try
        {
            // Wait for the broker to connect, but don't hang forever if it dies early.
            if (!WaitForConnection(_pipe, TimeSpan.FromSeconds(10)))
                throw new TimeoutException("The broker did not connect.");

            _stop = false;
            // The reader must be running before the Connect command is sent, because Command only
            // returns once ReadLoop has stored the broker's reply.
            _reader = new Thread(ReadLoop) { IsBackground = true, Priority = ThreadPriority.AboveNormal };
            _reader.Start();

            // An unset baud sends an empty fourth line; the broker receives the four fields
            // separated by newlines.
            var baud = options.BaudKbps?.ToString() ?? "";
            var payload = $"{_apiName}\n{_deviceId}\n{protocol}\n{baud}";
            var (type, resp) = Command(BrokerProtocol.Connect, Encoding.UTF8.GetBytes(payload));
            // Any reply type other than Error counts as success.
            if (type == BrokerProtocol.Error)
                throw new InvalidOperationException("Broker connect failed: " + Encoding.UTF8.GetString(resp));
        }
        catch
        {
            // A failed connect ends this broker, its pipe and the reader, so a retry starts clean.
            _stop = true;
            _pipe.Dispose();
            _reader?.Join(TimeSpan.FromSeconds(2));
            if (!_process.WaitForExit(2000))
            {
                try { _process.Kill(); } catch (InvalidOperationException) { }
            }
            _process.Dispose();
            _process = null;
            throw;
        }

        Protocol = protocol;
        IsConnected = true;
    }

    private static bool WaitForConnection(NamedPipeServerStream pipe, TimeSpan timeout)
    {
        // Waiting on the async handle rather than a blocking call lets this give up after the
        // timeout; EndWaitForConnection is reached only once the wait has signalled.
        var async = pipe.BeginWaitForConnection(null, null);
        if (!async.AsyncWaitHandle.WaitOne(timeout))
            return false;
        pipe.EndWaitForConnection(async);
        return true;
    }

    public void ClaimAddress(byte sourceAddress, ulong name, bool blockUntilComplete = true)
    {
        var payload = new byte[9];
        payload[0] = sourceAddress;
        // BitConverter writes the NAME in the machine's byte order after the one-byte source
        // address, filling the 9-byte payload.
        BitConverter.GetBytes(name).CopyTo(payload, 1);
        var (type, resp) = Command(BrokerProtocol.ClaimAddress, payload);
        if (type == BrokerProtocol.Error)
            throw new InvalidOperationException("Broker claim failed: " + Encoding.UTF8.GetString(resp));
    }

    public void ReleaseAddress(byte sourceAddress) { }

    public void Send(ReadOnlySpan<byte> message, bool blocking = false)
    {
        var (type, resp) = Command(BrokerProtocol.Send, message.ToArray());
        if (type == BrokerProtocol.Error)
            throw new InvalidOperationException("Broker send failed: " + Encoding.UTF8.GetString(resp));
    }

    public bool TryRead(out BusFrame frame)
    {
        // Never blocks: returns false as soon as the queue is empty.
        if (_frames.TryDequeue(out var f))
        {
            frame = f;
            return true;
        }
        frame = null!;
        return false;
    }

    public void SendCommand(int commandNumber, ReadOnlySpan<byte> payload)
        => throw new NotSupportedException("Raw RP1210 commands are not relayed through the broker.");

    // ---------------------------------------------------------------

    private void ReadLoop()
    {
        var pipe = _pipe!;
        while (!_stop)
        {
            try
            {
                // A false result means the broker closed the pipe or sent a length outside 0 to 16
                // MiB; either ends the loop.
                if (!BrokerProtocol.TryRead(pipe, out var type, out var payload)) break;

                if (type == BrokerProtocol.Frame)
                {
                    _frames.Enqueue(WrapFrame(payload));
                }
                else
                {
                    // Any non-Frame message, including an unexpected one, is taken as the reply to
                    // the pending command.
                    _response = (type, payload);
                    _responseReady.Set();
                }
            }
            catch (IOException) { break; }
            catch (ObjectDisposedException) { break; }
        }
    }

    private BusFrame WrapFrame(byte[] raw)
    {
        // The first four bytes are a big-endian tick count, e.g. 00 00 01 00 gives 256 ticks and,
        // at the default weight of 100, 25600 microseconds; payloads shorter than four bytes get
        // zero.
        var ticks = raw.Length >= 4 ? (uint)(raw[0] << 24 | raw[1] << 16 | raw[2] << 8 | raw[3]) : 0u;
        // The fifth byte is read as the echo flag when present, and Raw keeps the whole payload
        // with its timestamp.
        return new BusFrame
        {
            Captured = DateTimeOffset.UtcNow,
            AdapterTicks = ticks,
            AdapterMicros = ticks * TimeStampWeightMicros,
            Protocol = Protocol,
            IsEcho = raw.Length > 4 && raw[4] == 1,
            Raw = raw,
        };
    }

    private (byte Type, byte[] Payload) Command(byte type, byte[] payload)
    {
        lock (_commandLock)
        {
            // Reset before writing so a signal left from an earlier reply cannot satisfy this
            // wait.
            _responseReady.Reset();

            // Locking the pipe keeps this write from interleaving with the Disconnect message,
            // which is written outside _commandLock.
            lock (_pipe!)
                BrokerProtocol.Write(_pipe, type, payload);

            // After five seconds without a reply a TimeoutException is thrown.
            if (!_responseReady.Wait(TimeSpan.FromSeconds(5)))
                throw new TimeoutException($"Broker did not respond to command {type}.");

            return _response;
        }
    }

    public void Disconnect()
    {
        if (_pipe is null) return;
        // The Disconnect message is sent without waiting for a reply; a broken or disposed pipe is
        // ignored, and IsConnected is cleared either way.
        try
        {
            lock (_pipe)
                BrokerProtocol.Write(_pipe, BrokerProtocol.Disconnect, ReadOnlySpan<byte>.Empty);
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        IsConnected = false;
    }

    public void Dispose()
    {
        // Setting _stop first lets the reader exit after its current message; disposing the pipe
        // after the join also ends a reader still blocked on a read.
        _stop = true;
        Disconnect();
        _reader?.Join(TimeSpan.FromSeconds(2));
        try { _pipe?.Dispose(); } catch (IOException) { }

        // The broker gets two seconds to exit on its own after the Disconnect message before it is
        // killed.
        if (_process is { HasExited: false } && !_process.WaitForExit(2000))
        {
            try { _process.Kill(); } catch (InvalidOperationException) { }
        }
        _process?.Dispose();
        _responseReady.Dispose();
    }
}
