/*
 * Runs as a child process that joins a named pipe as a client, reads typed request frames in a
 * loop and hands each to a handler that lists RP1210 adapters, opens a link, claims an address or
 * sends data. After a connect, a background thread polls the link and forwards each received frame
 * over the same pipe, so both threads write only through the shared lock. The static link, reader
 * thread and stop flag are ended by Shutdown, which runs before the pipe is disposed and before a
 * new link replaces an old one.
 */
using System.IO.Pipes;
using System.Text;
using Renbelia.Core;
using Renbelia.Transport.Rp1210;

namespace Renbelia.Broker;

/// <summary>
/// Broker process. Owns one RP1210 link and serves <see cref="BrokerProtocol"/>
/// requests over a named pipe.
///
/// Usage: renbelia-broker.exe &lt;pipe-name&gt;
/// </summary>
internal static class Program
{
    /// <summary>Serializes every write to the pipe; the request thread and the
    /// receive thread would otherwise be able to interleave frames.</summary>
    private static readonly object _writeLock = new();

    /// <summary>
    /// Null before the first connect and after Shutdown; the claim and send handlers check it to
    /// answer "not connected".
    /// </summary>
    private static Rp1210Link? _link;
    private static Thread? _reader;
    /// <summary>
    /// Volatile so the reader thread sees a stop set from the request thread.
    /// </summary>
    private static volatile bool _stop;
    private static Stream? _pipe;

    private static int Main(string[] args)
    {
        // Prints the process bitness and each adapter to the console, then exits with 0 without
        // opening a pipe.
        if (args.Length == 1 && args[0] == "--list")
        {
            Console.WriteLine((Environment.Is64BitProcess ? "x64" : "x86") + " broker");
            foreach (var a in Rp1210Registry.Enumerate())
                Console.WriteLine($"  {a.ApiName}  {a.VendorName}  RP1210{a.RpVersion}  {(a.Has64BitDll ? "x64" : "x86-only")}");
            return 0;
        }
        // Exit codes are 1 for bad usage, 2 for any exception while connecting or serving, and 0
        // on a normal end.
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: renbelia-broker <pipe-name>");
            return 1;
        }

        NamedPipeClientStream? pipe = null;
        try
        {
            pipe = new NamedPipeClientStream(".", args[0], PipeDirection.InOut, PipeOptions.Asynchronous);
            // Waits up to 10,000 ms for the pipe server; a timeout throws and gives exit code 2.
            pipe.Connect(10_000);
            _pipe = pipe;
            Serve(pipe);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("broker error: " + ex.Message);
            return 2;
        }
        finally
        {
            // The reader writes to the pipe, so it is stopped before the pipe is disposed.
            Shutdown();
            pipe?.Dispose();
        }
    }

    private static void Serve(Stream pipe)
    {
        // The loop ends when TryRead returns false or a Disconnect arrives; either way Main's
        // finally then runs Shutdown.
        while (BrokerProtocol.TryRead(pipe, out byte type, out byte[] payload))
        {
            try
            {
                switch (type)
                {
                    case BrokerProtocol.List:
                        HandleList(pipe);
                        break;
                    case BrokerProtocol.Connect:
                        HandleConnect(pipe, payload);
                        break;
                    case BrokerProtocol.ClaimAddress:
                        HandleClaim(pipe, payload);
                        break;
                    case BrokerProtocol.Send:
                        HandleSend(pipe, payload);
                        break;
                    case BrokerProtocol.Disconnect:
                        return;
                    default:
                        WriteError(pipe, $"unknown message type {type}");
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failing handler is reported to the peer as an Error frame and serving
                // continues; if this write throws too, it reaches Main.
                WriteError(pipe, ex.Message);
            }
        }
    }

    private static void HandleList(Stream pipe)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var a in Rp1210Registry.Enumerate())
        {
            // Only each adapter's first device is listed; with none, device id 1 and an empty
            // description are sent on that tab-separated line.
            var d = a.Devices.FirstOrDefault();
            sb.AppendLine($"{a.ApiName}\t{a.VendorName}\t{d?.DeviceId ?? 1}\t{d?.Description ?? ""}\tRP1210{a.RpVersion}");
        }
        WriteLocked(pipe, () => BrokerProtocol.WriteText(pipe, BrokerProtocol.AdapterList, sb.ToString()));
    }

    private static void HandleConnect(Stream pipe, byte[] payload)
    {
        // Fields are newline-separated: api name, device id, protocol enum name, optional baud,
        // e.g. "name\n1\n<protocol>\n500" gives baud 500. Too few fields or a bad number throws
        // and becomes an Error reply; an unparsable baud becomes null.
        string[] f = Encoding.UTF8.GetString(payload).Split('\n');
        string apiName = f[0];
        int deviceId = int.Parse(f[1]);
        var protocol = Enum.Parse<VehicleProtocol>(f[2]);
        int? baud = f.Length > 3 && int.TryParse(f[3], out int b) ? b : null;

        var adapter = Rp1210Registry.Enumerate().FirstOrDefault(a => a.ApiName.Equals(apiName, StringComparison.OrdinalIgnoreCase));
        if (adapter is null) { WriteError(pipe, "no adapter '" + apiName + "'"); return; }
        // An unknown device id falls back to the adapter's first device.
        var device = adapter.Devices.FirstOrDefault(d => d.DeviceId == deviceId) ?? adapter.Devices.FirstOrDefault();
        if (device is null) { WriteError(pipe, "adapter '" + apiName + "' has no device"); return; }

        // A second connect in one session replaces the first: its reader and link are ended first.
        Shutdown();
        _link = new Rp1210Link(adapter, device);
        _link.Connect(protocol, new LinkOptions { BaudKbps = baud, EchoTransmitted = true });

        // The receive loop runs above normal priority.
        _stop = false;
        _reader = new Thread(() => ReadLoop(pipe)) { IsBackground = true, Priority = ThreadPriority.AboveNormal };
        _reader.Start();
        WriteLocked(pipe, () => BrokerProtocol.WriteText(pipe, BrokerProtocol.Ok, "connected " + adapter.VendorName));
    }

    private static void HandleClaim(Stream pipe, byte[] payload)
    {
        if (_link is null) { WriteError(pipe, "not connected"); return; }
        // The payload is one source-address byte then an 8-byte name read in machine byte order;
        // bytes past the ninth are ignored.
        if (payload.Length < 9) { WriteError(pipe, "bad claim payload"); return; }
        byte sa = payload[0];
        ulong name = BitConverter.ToUInt64(payload, 1);
        _link.ClaimAddress(sa, name, true);
        WriteLocked(pipe, () => BrokerProtocol.WriteText(pipe, BrokerProtocol.Ok, "claimed"));
    }

    private static void HandleSend(Stream pipe, byte[] payload)
    {
        if (_link is null) { WriteError(pipe, "not connected"); return; }

        // The whole payload goes to the link unchanged, and the reply is an Ok frame with an empty
        // body.
        _link.Send(payload, false);
        WriteLocked(pipe, () => BrokerProtocol.Write(pipe, BrokerProtocol.Ok, ReadOnlySpan<byte>.Empty));
    }

    private static void ReadLoop(Stream pipe)
    {
        int idle = 0;
        while (!_stop && _link is not null)
        {
            if (!_link.TryRead(out var frame) || frame is null)
            {
                // Polls without blocking; after 200 empty reads in a row it sleeps 1 ms and
                // restarts the count.
                if (++idle > 200) { Thread.Sleep(1); idle = 0; }
                continue;
            }
            idle = 0;
            try
            {
                WriteLocked(pipe, () => BrokerProtocol.Write(pipe, BrokerProtocol.Frame, frame.Raw));
            }
            catch (IOException) { break; }     // pipe gone: peer exited
        }
    }

    private static void WriteError(Stream pipe, string message)
        => WriteLocked(pipe, () => BrokerProtocol.WriteText(pipe, BrokerProtocol.Error, message));

    private static void WriteLocked(Stream pipe, Action write)
    {
        lock (_writeLock) write();
    }

    private static void Shutdown()
    {
        _stop = true;
        // Waits at most two seconds for the reader, then disposes the link; with no reader or
        // link, only the stop flag changes.
        _reader?.Join(TimeSpan.FromSeconds(2));
        _link?.Dispose();
        _link = null;
    }
}
