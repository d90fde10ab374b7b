using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Renbelia.Core;

namespace Renbelia.Astra;

/// <summary>
/// Reference-side link to an <c>Astra.Host</c> bridge process. It owns only the TCP channel to that
/// process — adapters, opening and configuring it, are the host's business.
/// </summary>
public sealed class AstraClient : IVehicleLink
{
    /// <summary>One outstanding round-trip probe — at most one in flight at a time, matched by nonce.</summary>
    private sealed record Probe(long Nonce, long SentTicks);

    private readonly string _host;
    private readonly int _port;
    private readonly string _adapterHint;
    private readonly string _token;
    private readonly ConcurrentQueue<BusFrame> _frames = new();
    private readonly object _writeLock = new();

    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private Thread? _reader;
    private volatile bool _stop;
    private volatile int _rttMicros = -1;
    private volatile string? _faultMessage;
    private bool _disposed;

    /// <summary>
    /// The probe currently awaiting its echo, or <see langword="null"/>. Lock-free so the reader
    /// thread can match echoes without ever touching the write lock. Only one probe is ever in
    /// flight — a new <see cref="Ping"/> simply overwrites an unanswered one.
    /// </summary>
    private Probe? _probe;

    public AstraClient(string host, int port = AstraProtocol.DefaultPort, string adapterHint = "", string token = "")
    {
        _host = host; _port = port; _adapterHint = adapterHint; _token = token;
        AdapterName = $"Astra @ {host}";
    }

    public string AdapterName { get; private set; }
    public VehicleProtocol Protocol { get; private set; }
    public bool IsConnected { get; private set; }
    public int TimeStampWeightMicros => 1;

    /// <summary>The reader-loop fault, if the bridge connection was lost — distinguishes a broken
    /// host from a quiet bus.</summary>
    public string? FaultMessage => _faultMessage;

    /// <summary>
    /// Round-trip time of the last answered <see cref="Ping"/>, in milliseconds — or
    /// <see langword="null"/> if no probe has been answered yet.
    /// </summary>
    public double? RttMs => _rttMicros >= 0 ? _rttMicros / 1000.0 : null;

    /// <summary>
    /// Sends one liveness probe. The echo is picked up on the reader thread and timed there with
    /// <see cref="Stopwatch.GetTimestamp"/>. Harmless to call from a timer, and a no-op while
    /// disconnected.
    /// </summary>
    public void Ping()
    {
        if (!IsConnected || _stream is null) return;
        long nonce = RandomNumberGenerator.GetInt32(int.MaxValue);
        byte[] payload = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(payload, nonce);
        Volatile.Write(ref _probe, new Probe(nonce, Stopwatch.GetTimestamp()));
        try { lock (_writeLock) AstraProtocol.Write(_stream, AstraProtocol.Ping, payload); }
        catch { /* a dead link surfaces through the reader thread's fault */ }
    }

    public void Connect(VehicleProtocol protocol, LinkOptions options)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsConnected) throw new InvalidOperationException("Astra link is already connected.");

        _tcp = new TcpClient();
        try
        {
            _tcp.Connect(_host, _port);
            _tcp.NoDelay = true;
            _stream = _tcp.GetStream();

            AstraProtocol.WriteText(_stream, AstraProtocol.Hello,
                _token.Length > 0 ? $"Renbelia\n{_token}" : "Renbelia");
            // Message type 129 is the handshake reply and 131 a refusal; a refusal's payload is shown
            // as the error text, while an empty payload means the stream ended before any answer
            // arrived.
            if (!Expect(AstraProtocol.Welcome, out var reply))
                throw new InvalidOperationException(reply.Length > 0
                    ? Encoding.UTF8.GetString(reply) : "Astra host did not answer the handshake.");
            string[] lines = Encoding.UTF8.GetString(reply).Split('\n');
            // An unparsable first line is let through, and only a version that parses to something
            // other than 1 aborts the connection.
            if (lines.Length > 0 && int.TryParse(lines[0], out int version) && version != AstraProtocol.Version)
                throw new InvalidOperationException(
                    $"Astra host speaks protocol v{version}; this build speaks v1.");
            // The second reply line, when present, replaces the host string given to the constructor
            // in the display name.
            if (lines.Length > 1) AdapterName = $"Astra @ {lines[1]}";

            // Missing options fall back to 250 kbps and channel 1; the open request sends four
            // newline-separated fields in this order: adapter hint, channel, protocol, baud.
            int baudKbps = options.BaudKbps ?? 250;
            AstraProtocol.WriteText(_stream, AstraProtocol.Open,
                $"{_adapterHint}\n{options.Channel ?? 1}\n{protocol}\n{baudKbps}");
            if (!Expect(AstraProtocol.Ok, out byte[] openReply))
                throw new InvalidOperationException(
                    $"Astra host refused to open the adapter: {Encoding.UTF8.GetString(openReply)}");
        }
        catch
        {
            // A refused or cut-short connect closes its socket, so a retry starts with a fresh one.
            Disconnect();
            throw;
        }

        // These are set only after the adapter opened, so a throw above leaves the link
        // disconnected. A fault of an earlier connection is cleared for the new one.
        Protocol = protocol;
        IsConnected = true;
        _stop = false;
        _faultMessage = null;
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "Renbelia Astra reader" };
        _reader.Start();
    }

    private bool Expect(byte wanted, out byte[] payload)
    {
        // Bus frames (type 132) that arrive while waiting for a reply are queued instead of
        // dropped; any other unexpected type is skipped.
        while (AstraProtocol.TryRead(_stream!, out byte type, out payload))
        {
            if (type == wanted) return true;
            if (type == AstraProtocol.Error) return false;
            if (type == AstraProtocol.Frame && AstraProtocol.TryUnpackFrame(payload, out uint ts, out byte[] raw))
                _frames.Enqueue(new BusFrame { Captured = DateTimeOffset.UtcNow, AdapterTicks = ts,
                    AdapterMicros = ts, Protocol = Protocol, IsEcho = false, Raw = raw });
        }
        payload = [];
        return false;
    }

    private void ReadLoop()
    {
        try
        {
            // The stop flag is checked only between reads, so a blocked read ends only when
            // Disconnect disposes the stream, which then lands in the catch below.
            while (!_stop && AstraProtocol.TryRead(_stream!, out byte type, out byte[] payload))
            {
                if (type == AstraProtocol.Pong)
                {
                    RecordRoundTrip(payload);
                    continue;
                }
                if (type != AstraProtocol.Frame) continue;
                if (!AstraProtocol.TryUnpackFrame(payload, out uint ts, out byte[] raw)) continue;
                _frames.Enqueue(new BusFrame { Captured = DateTimeOffset.UtcNow, AdapterTicks = ts,
                    AdapterMicros = ts, Protocol = Protocol, IsEcho = false, Raw = raw });
                while (_frames.Count > 20_000) _frames.TryDequeue(out _);
            }
            // A clean end of stream and an exception both leave a fault only when the link was not
            // stopped on purpose, so a deliberate Disconnect reports no fault.
            if (!_stop) _faultMessage = "The Astra host closed the connection.";
        }
        catch (Exception ex)
        {
            if (!_stop) _faultMessage = $"Astra bridge lost: {ex.Message}";
        }
    }

    /// <summary>
    /// Times the round trip of an incoming echo against the outstanding probe, if its nonce matches.
    /// All on the reader thread, touching only <see cref="_probe"/> and <see cref="_rttMicros"/> —
    /// deliberately lock-free so the reader never waits on the same <see cref="_writeLock"/> a
    /// <see cref="Send"/> might be holding.
    /// </summary>
    private void RecordRoundTrip(byte[] payload)
    {
        if (payload.Length < 8) return;
        long nonce = BinaryPrimitives.ReadInt64BigEndian(payload);
        Probe? outstanding = Volatile.Read(ref _probe);
        if (outstanding is null || outstanding.Nonce != nonce) return;
        long elapsedTicks = Stopwatch.GetTimestamp() - outstanding.SentTicks;
        // The tick difference is scaled to microseconds; for example, 30,000 ticks at a frequency
        // of 10,000,000 gives 3,000 µs, shown as 3.0 ms.
        _rttMicros = (int)(elapsedTicks * 1_000_000 / Stopwatch.Frequency);
        // Clearing the probe means a duplicate echo of the same nonce is not timed a second time.
        Volatile.Write(ref _probe, null);
    }

    public void Send(ReadOnlySpan<byte> message, bool blocking = false)
    {
        EnsureConnected();
        // The span is copied because it cannot be captured inside the lock statement.
        byte[] copy = message.ToArray();
        lock (_writeLock) AstraProtocol.Write(_stream!, AstraProtocol.Send, copy);
    }

    public bool TryRead(out BusFrame? frame)
    {
        // Queued frames are still handed out after a fault, and the IOException is raised only
        // once the queue is empty.
        if (_faultMessage is not null && _frames.IsEmpty) throw new IOException(_faultMessage);
        if (_frames.TryDequeue(out frame)) return true;
        frame = null;
        return false;
    }

    // The bridge does not forward protocol-module commands.
    public void SendCommand(int commandNumber, ReadOnlySpan<byte> payload) { }

    public void ClaimAddress(byte sourceAddress, ulong name)
    {
        EnsureConnected();
        byte[] data = new byte[9];
        data[0] = sourceAddress;
        // The payload is 9 bytes: the source address, then the 64-bit name in little-endian order
        // (unlike the big-endian ping nonce).
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(1, 8), name);
        lock (_writeLock) AstraProtocol.Write(_stream!, AstraProtocol.ClaimAddress, data);
    }

    public void Disconnect()
    {
        _stop = true;
        // The goodbye message (type 6) is sent only while connected, and any failure is ignored
        // because the socket may already be gone.
        try { if (_stream is not null && IsConnected) lock (_writeLock) AstraProtocol.Write(_stream, AstraProtocol.Close); }
        catch { /* already gone */ }
        IsConnected = false;
        try { _stream?.Dispose(); } catch { }
        try { _tcp?.Dispose(); } catch { }
        // The fields are cleared so a later Connect starts with a fresh socket.
        _stream = null; _tcp = null;
    }

    private void EnsureConnected()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!IsConnected || _stream is null) throw new InvalidOperationException("Astra link is not connected.");
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before Disconnect, so a second Dispose returns at once even if the first
        // one threw.
        _disposed = true;
        try { Disconnect(); } catch { }
    }
}
