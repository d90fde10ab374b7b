using System.Net.Sockets;
using System.Text;

namespace Renbelia.Astra;

/// <summary>
/// A discovered <c>Astra.Host</c> bridge on the network.
/// </summary>
public sealed record AstraEndpoint(string Host, int Port, string HostName, string AdapterSummary, int Version)
{
    /// <summary>
    /// Only these three literal strings count as local; any other address that reaches this machine
    /// is shown as remote.
    /// </summary>
    public bool IsLocal => Host is "127.0.0.1" or "localhost" or "::1";
    public override string ToString() => IsLocal ? $"Astra (local) — {HostName}" : $"Astra @ {Host} — {HostName}";
}

/// <summary>
/// Finds bridges by asking them who they are: connect, send <c>HELLO</c>, read the reply.
/// HELLO/HELLO-reply is pre-handshake traffic — it opens no adapter.
/// </summary>
public static class AstraDiscovery
{
    /// <summary>How long a loopback probe waits — loopback is instant, so "not running" must fail
    /// fast instead of stalling on the full network timeout.</summary>
    public static TimeSpan LocalTimeout { get; set; } = TimeSpan.FromMilliseconds(250);

    /// <summary>Probes the local machine's well-known bridge port.</summary>
    public static AstraEndpoint? FindLocal(int port = AstraProtocol.DefaultPort) =>
        Probe("127.0.0.1", port, LocalTimeout);

    /// <summary>Asks a specific host:port who it is, with its bridge token (empty for none).
    /// Returns null when the host is unreachable or is not speaking Astra.</summary>
    public static AstraEndpoint? Probe(string host, int port = AstraProtocol.DefaultPort,
        TimeSpan? timeout = null, string token = "")
    {
        TimeSpan wait = timeout ?? TimeSpan.FromSeconds(2);
        try
        {
            using var tcp = new TcpClient();
            // Waiting on the connect task enforces the timeout; on expiry the pending attempt is
            // dropped when the using block disposes the client.
            if (!tcp.ConnectAsync(host, port).Wait(wait)) return null;
            tcp.NoDelay = true;
            using var stream = tcp.GetStream();
            // Read and write timeouts reuse the same wait, so a host that accepts the connection
            // but never replies also fails within the timeout.
            stream.ReadTimeout = (int)wait.TotalMilliseconds;
            stream.WriteTimeout = (int)wait.TotalMilliseconds;
            // The "discovery" greeting tells the bridge to send only the hello reply and open no
            // adapter.
            AstraProtocol.WriteText(stream, AstraProtocol.Hello, token.Length > 0
                ? $"Renbelia discovery\n{token}" : "Renbelia discovery");
            if (!AstraProtocol.TryRead(stream, out byte type, out byte[] payload)) return null;
            if (type != AstraProtocol.Welcome) return null;     // not Astra — or not past its token judge
            // version\nHostName\nAdapterSummary — tolerate missing lines rather than refusing such a host.
            string[] lines = Encoding.UTF8.GetString(payload).Split('\n');
            // A missing or unparsable version is reported as 0 instead of rejecting the host.
            int version = lines.Length > 0 && int.TryParse(lines[0], out int v) ? v : 0;
            // If the reply carries no host name, the probed address is used in its place.
            string hostName = lines.Length > 1 ? lines[1] : host;
            string summary = lines.Length > 2 ? lines[2] : "";
            return new AstraEndpoint(host, port, hostName, summary, version);
        }
        catch { return null; }
    }
}
