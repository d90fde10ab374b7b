/*
 * Tests the Astra bridge over loopback TCP in three ways. An AstraHost replays a synthetic J1939
 * trace to AstraClient through discovery, connect, frame streaming, single-client holding, ping
 * and release. A hand-written fake host hangs up so the test can check that a reconnect starts
 * clean. AstraPeer's session codes are checked against an AttemptLimiter driven by an injected
 * clock. Each test instance gets its own temp folder, which Dispose deletes.
 */
using System.Net;
using System.Net.Sockets;
using Renbelia.Astra;
using Renbelia.Core;
using Renbelia.Recorder;
using Renbelia.Simulator;
using Xunit;

namespace Renbelia.Tests.Astra;

public sealed class AstraHostClientTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("renbelia-astra-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Polls every 10 ms and fails the test once 10 s have passed without the condition holding.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(10);
        }
    }

    [Fact]
    public void ClientHelloOpenFramesPingAndCloseAgainstAReplayHost()
    {
        var trace = Path.Combine(_dir, "bus" + BusTraceFormat.FileExtension);
        // Writes a 2-second synthetic trace. The expected frames are its first 50 raw frames, read
        // straight from the file, so the client must deliver the same bytes in the same order.
        SyntheticTrace.Write(trace, new SyntheticJ1939Bus(), TimeSpan.FromSeconds(2));
        List<byte[]> expected;
        using (var reader = new BusTraceReader(trace)) expected = reader.ReadFrames().Take(50).Select(f => f.Raw).ToList();

        var identity = new AstraIdentity { Token = "host-secret" };
        // Port 0 lets the OS choose a free port. The test reads the real one back from BoundPort
        // after Start.
        using var host = new AstraHost(() => new ReplayLink(trace, realTime: false), port: 0,
            hostName: "bench", adapterSummary: "Replay adapter", identity: identity);
        host.Start();

        // Discovery must report the host name and adapter summary passed above, plus the protocol
        // version.
        var found = AstraDiscovery.Probe("127.0.0.1", host.BoundPort, TimeSpan.FromSeconds(5));
        Assert.Equal(new AstraEndpoint("127.0.0.1", host.BoundPort, "bench", "Replay adapter", AstraProtocol.Version), found);

        // A loopback client is admitted whatever token it offers; only a remote peer is held to the token.
        using var client = new AstraClient("127.0.0.1", host.BoundPort, token: "not-the-token");
        client.Connect(VehicleProtocol.J1939, LinkOptions.J1939_250k);
        Assert.Equal("Astra @ bench", client.AdapterName);
        Assert.True(host.InUse);
        // A wrong or empty token must not match, while the pairing string built for this port must
        // round-trip both the port and a token that does match.
        Assert.False(identity.Matches("not-the-token"));
        Assert.False(identity.Matches(""));
        Assert.True(AstraIdentity.TryParsePairing(identity.PairingString(host.BoundPort), out _, out int port, out string token));
        Assert.True(identity.Matches(token));
        Assert.Equal(host.BoundPort, port);

        var received = new List<byte[]>();
        // Frames may still be in flight, so each retry drains whatever TryRead has and stops once
        // it holds as many as expected.
        WaitFor(() =>
        {
            while (received.Count < expected.Count && client.TryRead(out var f)) received.Add(f!.Raw);
            return received.Count == expected.Count;
        });
        // xUnit compares the two lists element by element, down to the bytes of each frame.
        Assert.Equal(expected, received);

        // The adapter is held: a second client is refused with the host's reason.
        using (var second = new AstraClient("127.0.0.1", host.BoundPort))
        {
            var refused = Assert.Throws<InvalidOperationException>(() => second.Connect(VehicleProtocol.J1939, LinkOptions.J1939_250k));
            Assert.Contains("already in use", refused.Message);
        }

        client.Ping();
        // Waits until a round-trip time has been recorded for the ping.
        WaitFor(() => client.RttMs is not null);

        client.Disconnect();
        // The host must release the adapter before a third client connects. Without this wait, the
        // third Connect could race the release and be refused as in use.
        WaitFor(() => !host.InUse);
        using var third = new AstraClient("127.0.0.1", host.BoundPort);
        third.Connect(VehicleProtocol.J1939, LinkOptions.J1939_250k);
        Assert.True(third.IsConnected);
    }

    [Fact]
    public void AReconnectAfterTheHostHungUpReadsWithoutTheOldFault()
    {
        // The listener on a free loopback port stands in for a host, so the test controls exactly
        // when the connection drops.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Two sessions that welcome the client and open the adapter; the first one then hangs up.
        var sessions = Task.Run(() =>
        {
            // Each pass reads the hello, answers Welcome with "1\nbench", reads the open request
            // and answers Ok. Disposing the first peer at the top of the second pass is the
            // hang-up, and the second peer is returned so the test can close it at the end.
            TcpClient? peer = null;
            for (int i = 0; i < 2; i++)
            {
                peer?.Dispose();
                peer = listener.AcceptTcpClient();
                var stream = peer.GetStream();
                AstraProtocol.TryRead(stream, out _, out _);
                AstraProtocol.WriteText(stream, AstraProtocol.Welcome, "1\nbench");
                AstraProtocol.TryRead(stream, out _, out _);
                AstraProtocol.Write(stream, AstraProtocol.Ok);
            }
            return peer!;
        });

        using var client = new AstraClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        client.Connect(VehicleProtocol.J1939, LinkOptions.J1939_250k);
        // The client must notice the first session's hang-up before it disconnects and reconnects.
        WaitFor(() => client.FaultMessage is not null);
        client.Disconnect();
        client.Connect(VehicleProtocol.J1939, LinkOptions.J1939_250k);

        // After the reconnect, TryRead must just return false, so nothing from the first session's
        // fault is left to read.
        Assert.False(client.TryRead(out _));
        // Result waits for the fake host to finish the second session, then closes that
        // connection.
        sessions.Result.Dispose();
    }

    [Fact]
    public void WrongSessionCodesLockTheMachineOutUntilTheLockoutRunsOut()
    {
        // The clock is frozen at the Unix epoch and moved only by hand, so the lockout expires
        // exactly when the test says.
        var now = DateTimeOffset.UnixEpoch;
        // Three failures lock a machine for ten minutes.
        var limiter = new AttemptLimiter(maxFailures: 3, lockout: TimeSpan.FromMinutes(10), now: () => now);
        using var peer = new AstraPeer(new AstraPeerIdentity(new AstraIdentity { Token = "t" }),
            (_, _) => throw new InvalidOperationException(), limiter: limiter);
        string code = peer.ReissueSessionCode();

        // The first two failures get the plain "not correct" message. The third reaches
        // maxFailures and reports the lock instead.
        Assert.False(peer.AuthoriseIncoming("HD-AAAA-BBBB", "WRONG000", out var message));
        Assert.Equal("That connection code is not correct.", message);
        Assert.False(peer.AuthoriseIncoming("HD-AAAA-BBBB", "WRONG000", out _));
        Assert.False(peer.AuthoriseIncoming("HD-AAAA-BBBB", "WRONG000", out message));
        Assert.Contains("temporarily locked", message);

        // Locked: the right code is refused too, and other machines are unaffected.
        Assert.False(peer.AuthoriseIncoming("HD-AAAA-BBBB", code, out message));
        Assert.StartsWith("Too many incorrect codes. Try again in 10 minute(s)", message);
        Assert.True(limiter.IsLockedOut("HD-AAAA-BBBB"));
        Assert.False(limiter.IsLockedOut("HD-CCCC-DDDD"));

        // At exactly ten minutes the lock has run out. The code is also accepted in lower case.
        now += TimeSpan.FromMinutes(10);
        Assert.True(peer.AuthoriseIncoming("HD-AAAA-BBBB", code.ToLowerInvariant(), out _));
        // Success cleared the count: two fresh failures do not lock.
        Assert.False(limiter.RecordFailure("HD-AAAA-BBBB"));
        Assert.False(limiter.RecordFailure("HD-AAAA-BBBB"));
        // With only two failures since the success, no lockout time remains.
        Assert.Equal(TimeSpan.Zero, limiter.RemainingLockout("HD-AAAA-BBBB"));
    }
}
