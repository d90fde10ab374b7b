/*
 * Serves one vehicle adapter to TCP clients over the Astra message protocol. Start or
 * StartOnAllInterfaces binds a listener and starts an accept thread, which starts one ServeClient
 * thread per connection. That loop reads framed messages, makes non-loopback clients prove the
 * pairing token in Hello, and dispatches requests. An Open claims the host-wide InUse flag under
 * _sessionLock, builds and connects a link from the factory, and starts a PumpFrames thread that
 * streams adapter frames back through the same per-session write lock as the replies. When the
 * connection ends, the finally block stops the pump, disposes the link and frees the adapter for
 * the next client.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Renbelia.Core;

namespace Renbelia.Astra;

public sealed class AstraHost : IDisposable
{
    /// <summary>
    /// Called once per successful Open, so each session connects its own link and disposes it when
    /// the session ends.
    /// </summary>
    private readonly Func<IVehicleLink> _linkFactory;
    private readonly int _port;
    private readonly string _hostName;
    private readonly string _adapterSummary;
    private readonly AstraIdentity _identity;
    private TcpListener? _listener;
    private Thread? _acceptThread;
    /// <summary>
    /// Volatile because Stop writes it on the caller's thread while AcceptLoop polls it on the
    /// accept thread.
    /// </summary>
    private volatile bool _stop;
    private bool _disposed;
    /// <summary>
    /// Live connection count, changed with Interlocked from session threads and reported through
    /// ClientCountChanged.
    /// </summary>
    private int _clients;

    public event Action<string>? Log;
    public event Action<int>? ClientCountChanged;

    /// <summary>
    /// A live session owns one adapter. The hardware behind it keeps continuous
    /// state, such as a diagnostic session or a logic channel, that cannot be
    /// interleaved between unrelated clients without corrupting it.
    ///
    /// Other clients are therefore refused while a session is open.
    /// </summary>
    public bool InUse { get; private set; }
    /// <summary>
    /// Guards InUse, which concurrent session threads check and set during Open and clear on
    /// failure or at session end.
    /// </summary>
    private readonly object _sessionLock = new();

    public AstraIdentity Identity => _identity;

    public AstraHost(Func<IVehicleLink> linkFactory, int port = AstraProtocol.DefaultPort,
        string? hostName = null, string adapterSummary = "", AstraIdentity? identity = null)
    {
        _linkFactory = linkFactory;
        _port = port;
        _hostName = hostName ?? Environment.MachineName;
        _adapterSummary = adapterSummary;
        // Without an explicit identity, the token comes from the persisted file or is generated
        // and saved there.
        _identity = identity ?? AstraIdentity.LoadOrCreate();
    }

    public int BoundPort { get; private set; }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Binds loopback only, so every client is local and skips the token check in ServeClient.
        _listener = new TcpListener(IPAddress.Loopback, _port);
        _listener.Start();
        // With port 0 the OS picks a free port; reading LocalEndpoint back gives the port actually
        // bound.
        BoundPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Reset so the host can be started again after a Stop.
        _stop = false;
        _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "Astra host accept" };
        _acceptThread.Start();
        Log?.Invoke($"Astra host listening on 127.0.0.1:{BoundPort}");
    }

    public void StartOnAllInterfaces()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Binds every interface; remote clients then must present the pairing token in Hello
        // before anything else.
        _listener = new TcpListener(IPAddress.Any, _port);
        _listener.Start();
        BoundPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _stop = false;
        _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "Astra host accept" };
        _acceptThread.Start();
        Log?.Invoke($"Astra host listening on 0.0.0.0:{BoundPort}");
    }

    private void AcceptLoop()
    {
        while (!_stop)
        {
            TcpClient client;
            // Stop closes the listener, which makes AcceptTcpClient throw; the when filter turns
            // that into a clean exit, while other failures are logged and accepting continues.
            try { client = _listener!.AcceptTcpClient(); }
            catch when (_stop) { break; }
            catch (Exception ex) { Log?.Invoke("Accept failed: " + ex.Message); continue; }

            // Session threads are independent of the accept loop, so they keep running after Stop.
            var th = new Thread(() => ServeClient(client))
                { IsBackground = true, Name = "Astra host session" };
            th.Start();
        }
    }

    private void ServeClient(TcpClient client)
    {
        // Serialises every write to this stream between replies here and the pump thread, so two
        // messages never interleave mid-frame.
        object writeLock;
        IVehicleLink? link = null;
        Thread? pump = null;
        // A shared mutable box the pump thread polls; the finally block sets it to make the pump
        // exit.
        var pumpStop = new StrongBox<bool>(false);
        try
        {
            using (client)
            {
                // Disables Nagle batching so small replies and frames go out immediately.
                client.NoDelay = true;
                using var stream = client.GetStream();
                writeLock = new object();

                // Loopback connections start authenticated; others stay unauthenticated until a
                // Hello carries a matching token.
                bool loopback = IsLoopback(client);
                bool authed = loopback; // a local client needs no token
                Interlocked.Increment(ref _clients);
                ClientCountChanged?.Invoke(_clients);

                while (true)
                {
                    // A false read ends the loop as a closed connection, and the finally block
                    // releases everything.
                    if (!AstraProtocol.TryRead(stream, out var type, out var payload)) break;

                    // Before authentication only Hello is accepted; anything else gets one Error
                    // and the session closes.
                    if (!authed && type != AstraProtocol.Hello)
                    {
                        lock (writeLock) AstraProtocol.WriteText(stream, AstraProtocol.Error,
                            "Not authenticated.");
                        return;
                    }

                    switch (type)
                    {
                        case AstraProtocol.Close:
                            return;

                        case AstraProtocol.Hello:
                        {
                            // The payload is newline-separated and the second line is the token:
                            // "x\nABC" offers "ABC", while a single-line payload offers "", which
                            // Matches rejects.
                            string[] h = Encoding.UTF8.GetString(payload).Split('\n');
                            string offered = h.Length > 1 ? h[1].Trim() : "";
                            if (!loopback && !_identity.Matches(offered))
                            {
                                Log?.Invoke("Rejected " + Describe(client) + ": bad or missing pairing token.");
                                lock (writeLock) AstraProtocol.WriteText(stream, AstraProtocol.Error,
                                    "This Astra host requires a pairing token. Enter the token shown on the host.");
                                return;
                            }
                            authed = true;
                            // Welcome is three lines: protocol version, host name and adapter
                            // summary.
                            lock (writeLock) AstraProtocol.WriteText(stream, AstraProtocol.Welcome,
                                $"{AstraProtocol.Version}\n{_hostName}\n{_adapterSummary}");
                            break;
                        }

                        case AstraProtocol.ListAdapters:
                            lock (writeLock) AstraProtocol.WriteText(stream, AstraProtocol.AdapterList,
                                _adapterSummary);
                            break;

                        case AstraProtocol.Open:
                        {
                            // One link per session; a second Open on the same connection is
                            // refused without touching InUse.
                            if (link != null)
                            { lock (writeLock) AstraProtocol.WriteText(stream, AstraProtocol.Error, "Already open on this session."); break; }

                            // Check and set happen under one lock, so two sessions racing to Open
                            // cannot both claim the adapter.
                            lock (_sessionLock)
                            {
                                if (InUse)
                                {
                                    lock (writeLock) AstraProtocol.WriteText(stream, AstraProtocol.Error,
                                        "The adapter on this host is already in use by another client.");
                                    continue;
                                }
                                InUse = true;
                            }
                            try
                            {
                                // ParseOpen, the factory or Connect may throw; the catch clears
                                // the InUse claim and disposes any created link so the adapter is
                                // free again.
                                var (proto, kbps, channel) = ParseOpen(payload);
                                link = _linkFactory();
                                link.Connect(proto, new LinkOptions { BaudKbps = kbps, Channel = channel });
                                // The Ok reply is written before the pump exists, so it always
                                // precedes the first Frame message.
                                lock (writeLock) AstraProtocol.WriteText(stream, AstraProtocol.Ok, link.AdapterName);

                                pump = new Thread(() => PumpFrames(link, stream, writeLock, pumpStop))
                                    { IsBackground = true, Name = "Astra host pump" };
                                pump.Start();
                                Log?.Invoke($"Client opened {link.AdapterName} ({proto} @ {kbps}k)");
                            }
                            catch (Exception ex)
                            {
                                lock (_sessionLock) InUse = false;
                                link?.Dispose();
                                link = null;
                                lock (writeLock) AstraProtocol.WriteText(stream, AstraProtocol.Error, ex.Message);
                            }
                            break;
                        }

                        case AstraProtocol.Send:
                            // Before an Open the link is null and the payload is dropped without a
                            // reply.
                            try { link?.Send(payload); }
                            catch (Exception ex) { lock (writeLock) AstraProtocol.WriteText(stream, AstraProtocol.Error, ex.Message); }
                            break;

                        case AstraProtocol.ClaimAddress:
                            try
                            {
                                if (link is IJ1939AddressClaiming claim && payload.Length >= 9)
                                {
                                    // Byte 0 is the source address and bytes 1 to 8 a
                                    // little-endian 64-bit name; shorter payloads, or links
                                    // without claiming support, skip the claim but still get Ok.
                                    byte source = payload[0];
                                    ulong name = BinaryPrimitives.ReadUInt64LittleEndian(payload.AsSpan(1, 8));

                                    // Wait for the claim's back-off to play out.
                                    claim.ClaimAddress(source, name, blockUntilComplete: true);
                                }
                                // The arbitrated outcome comes back through the frame stream.
                                // Acknowledge so the client knows its claim has finished transmitting.
                                lock (writeLock) AstraProtocol.Write(stream, AstraProtocol.Ok);
                            }
                            catch (Exception ex)
                            {
                                lock (writeLock) AstraProtocol.WriteText(stream, AstraProtocol.Error, ex.Message);
                            }
                            break;

                        case AstraProtocol.Ping:
                            // Answer immediately. Never queued behind the frame pump,
                            // or the measurement reports the congestion it should reveal.
                            lock (writeLock) AstraProtocol.Write(stream, AstraProtocol.Pong, payload);
                            break;

                        default:
                            // Unknown types are skipped by length, so a newer client degrades gracefully.
                            break;
                    }
                }
            }
        }
        catch (Exception ex) { Log?.Invoke("Session ended: " + ex.Message); }
        finally
        {
            // The pump is told to stop and given up to 500 ms to finish before its link is
            // disposed; InUse is cleared only when this session held a link.
            pumpStop.Value = true;
            try { pump?.Join(500); } catch { }
            if (link != null)
            {
                link.Dispose();
                lock (_sessionLock) InUse = false;
                Log?.Invoke("Client released the adapter.");
            }
            // Runs for every session, including those ended by Close, a failed token or an
            // exception.
            Interlocked.Decrement(ref _clients);
            ClientCountChanged?.Invoke(_clients);
        }
    }

    private static bool IsLoopback(TcpClient client)
    {
        try
        {
            // If reading the endpoint throws, the client counts as remote, so a token is required.
            return client.Client.RemoteEndPoint is IPEndPoint ep && IPAddress.IsLoopback(ep.Address);
        }
        catch { return false; }
    }

    private static string Describe(TcpClient client)
    {
        // Used only in log lines; any failure reads as "unknown".
        try { return client.Client.RemoteEndPoint?.ToString() ?? "unknown"; } catch { return "unknown"; }
    }

    /// <summary>
    /// Pushes adapter frames to the client until the session stops; a host Stop leaves running
    /// sessions to their clients. Writes share the session's writeLock with replies.
    /// </summary>
    private void PumpFrames(IVehicleLink link, Stream stream, object writeLock, StrongBox<bool> stop)
    {
        // Counts consecutive empty reads to pace polling.
        int idle = 0;
        try
        {
            while (!stop.Value)
            {
                if (!link.TryRead(out var f) || f is null)
                {
                    // The first 64 misses spin without sleeping, then the sleep grows 1 ms per 64
                    // misses: idle 65 sleeps 1 ms, idle 128 sleeps 2 ms, and from idle 512 it
                    // stays at 8 ms.
                    if (++idle > 64) Thread.Sleep(Math.Min(8, 1 + (idle - 64) / 64));
                    continue;
                }
                idle = 0;
                // The adapter timestamp is cast to 32 bits, so it wraps after 2^32 microseconds,
                // about 71.6 minutes.
                var payload = AstraProtocol.PackFrame((uint)f.AdapterMicros, f.Raw);
                lock (writeLock) AstraProtocol.Write(stream, AstraProtocol.Frame, payload);
            }
        }
        catch (Exception ex) { Log?.Invoke("Frame pump stopped: " + ex.Message); }
    }

    /// <summary>
    /// Open payload lines are channel at index 1 (default 1), protocol name at index 2 (default 0),
    /// and kbps at index 3 (default 250). Each falls back on its own, so "\n2\n\n500" gives channel
    /// 2, the default protocol and 500 kbps.
    /// </summary>
    private static (VehicleProtocol, int, int) ParseOpen(byte[] payload)
    {
        string[] p = Encoding.UTF8.GetString(payload).Split('\n');
        VehicleProtocol proto = p.Length > 2 && Enum.TryParse<VehicleProtocol>(p[2], out var pr) ? pr : 0;
        int kbps = p.Length > 3 && int.TryParse(p[3], out var k) ? k : 250;
        int channel = p.Length > 1 && int.TryParse(p[1], out var c) ? c : 1;
        return (proto, kbps, channel);
    }

    public void Stop()
    {
        // Set before closing the listener so the resulting accept exception is recognised as
        // shutdown.
        _stop = true;
        try { _listener?.Stop(); } catch { }
        _listener = null;
    }

    public void Dispose()
    {
        // Repeat calls do nothing; after the first, Start and StartOnAllInterfaces throw
        // ObjectDisposedException.
        if (_disposed) return;
        _disposed = true;
        Stop();
    }
}
