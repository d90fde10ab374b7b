/*
 * Runs Rp1210Registry, Rp1210Link and BrokerLink against the RENSTUB adapter files in the folder
 * that the StandInFolder fixture provides. Each test works inside StandInFolder.In, so the
 * registry reads that folder. The tests cover reading the master and vendor INI files, recovering
 * from a vendor file that cannot be read, sending and receiving with adapter timestamps, echo
 * handling, a refused connect, and the broker process path.
 */
using System.Diagnostics;
using Renbelia.Core;
using Renbelia.Protocols.J1939;
using Renbelia.Transport.Rp1210;
using Xunit;

namespace Renbelia.Tests.Rp1210;

/// <summary>
/// The collection keeps these tests from running in parallel with others in it.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class Rp1210StandInTests(StandInFolder folder)
{
    /// <summary>
    /// Source address the link claims and sends its requests from.
    /// </summary>
    private const byte Tool = 0xF9;
    /// <summary>
    /// The 64-bit J1939 NAME sent with the address claim.
    /// </summary>
    private static readonly ulong ToolName = J1939Name.BuildForDiagnosticTool(705559u);
    /// <summary>
    /// The broker executable is expected beside the test assembly, with .exe only on Windows.
    /// </summary>
    private static readonly string Broker = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "renbelia-broker.exe" : "renbelia-broker");

    [Fact]
    public void Registry_reads_master_and_vendor_ini()
    {
        // Set to empty first so the lambda can assign both results.
        IReadOnlyList<AdapterDescriptor> adapters = [];
        IReadOnlyList<string> warnings = [];
        StandInFolder.In(folder.Path, () => adapters = Rp1210Registry.Enumerate(out warnings));

        Assert.Empty(warnings);
        var adapter = Assert.Single(adapters);
        Assert.Equal("RENSTUB", adapter.ApiName);
        Assert.Equal("Renbelia stand-in adapter", adapter.VendorName);
        Assert.Equal("C", adapter.RpVersion);
        Assert.Equal(100, adapter.TimeStampWeight);
        // The vendor file's DLL path is relative and uses the platform's separator.
        Assert.Equal(Path.Combine("System32", "RENSTUB.dll"), adapter.DllPath);
        var device = Assert.Single(adapter.Devices);
        Assert.Equal((1, "Stand-in J1939 device", "RENSTUB1"), (device.DeviceId, device.Description, device.Name));
        var protocol = Assert.Single(adapter.Protocols);
        Assert.Equal(VehicleProtocol.J1939, protocol.Known);
        Assert.Equal(["250", "500", "Auto"], protocol.Speeds);
    }

    [Fact]
    public void Registry_reports_a_broken_vendor_file_and_keeps_the_others()
    {
        var dir = Directory.CreateTempSubdirectory("rp1210-broken-").FullName;
        try
        {
            // The master file lists BROKEN before RENSTUB, so enumeration has to carry on past the
            // unreadable entry.
            File.WriteAllText(Path.Combine(dir, "RP121032.INI"), "[RP1210Support]\nAPIImplementations=BROKEN,RENSTUB\n");
            File.Copy(Path.Combine(folder.Path, "RENSTUB.INI"), Path.Combine(dir, "RENSTUB.INI"));
            // A vendor file that is there but cannot be read: a link to a file that is gone.
            File.CreateSymbolicLink(Path.Combine(dir, "BROKEN.INI"), Path.Combine(dir, "gone.ini"));

            IReadOnlyList<AdapterDescriptor> adapters = [];
            IReadOnlyList<string> warnings = [];
            StandInFolder.In(dir, () => adapters = Rp1210Registry.Enumerate(out warnings));

            // The broken entry yields one warning starting with its API name, and RENSTUB is still
            // listed.
            Assert.Equal("RENSTUB", Assert.Single(adapters).ApiName);
            Assert.StartsWith("BROKEN: ", Assert.Single(warnings));
        }
        finally { Directory.Delete(dir, recursive: true); }
    }

    [Fact]
    public void Link_connects_sends_and_reads_frames_with_the_adapter_timestamp()
    {
        StandInFolder.In(folder.Path, () =>
        {
            var adapter = Assert.Single(Rp1210Registry.Enumerate());
            using var link = new Rp1210Link(adapter, adapter.Devices[0]);
            link.Connect(VehicleProtocol.J1939, LinkOptions.J1939_250k);
            link.ClaimAddress(Tool, ToolName);

            var request = J1939Message.BuildRequest(J1939Pgn.AddressClaimed, Tool);
            // The outer watch spans both sends and the inner one only the sleep, so the real gap
            // between the sends lies between the two readings.
            var outer = Stopwatch.StartNew();
            link.Send(request);
            var inner = Stopwatch.StartNew();
            Thread.Sleep(100);
            inner.Stop();
            link.Send(request);
            outer.Stop();

            var frames = new List<BusFrame>();
            while (link.TryRead(out var frame)) frames.Add(frame);
            // An echo carries the echo flag in the first byte after the timestamp, followed by the
            // bytes that were sent.
            var echoes = frames.Where(f => f.IsEcho && f.AfterTimestamp[1..].SequenceEqual(request)).ToList();
            Assert.Equal(2, echoes.Count);
            // 100 us ticks: the two echoes lie as far apart as the two sends, to the tick.
            var apart = echoes[1].AdapterMicros - echoes[0].AdapterMicros;
            // The window is widened by 100 microseconds on each side: one tick at this adapter's
            // timestamp weight of 100.
            Assert.InRange(apart, inner.Elapsed.TotalMicroseconds - 100, outer.Elapsed.TotalMicroseconds + 100);

            var answers = frames.Select(f => J1939Message.TryParse(f, out var m) ? m : default)
                .Where(m => !m.IsEcho && m.Pgn == J1939Pgn.AddressClaimed).ToList();
            // One address-claimed reply per request; the first comes from address 0 and carries
            // the 8-byte NAME.
            Assert.Equal(2, answers.Count);
            Assert.Equal(0, answers[0].SourceAddress);
            Assert.Equal(8, answers[0].Data.Length);

            link.Disconnect();
            Assert.False(link.IsConnected);
        });
    }

    [Fact]
    public void Without_echo_a_received_frame_whose_first_byte_is_1_is_not_an_echo()
    {
        StandInFolder.In(folder.Path, () =>
        {
            var adapter = Assert.Single(Rp1210Registry.Enumerate());
            using var quiet = new Rp1210Link(adapter, adapter.Devices[0]);
            using var sender = new Rp1210Link(adapter, adapter.Devices[0]);
            // Two links open the same device; only the receiving one has echo turned off.
            quiet.Connect(VehicleProtocol.J1939, LinkOptions.J1939_250k with { EchoTransmitted = false });
            sender.Connect(VehicleProtocol.J1939, LinkOptions.J1939_250k);

            // PGN 0xFF01 puts 0x01 first, where an echo byte would stand.
            var message = J1939Message.BuildForTransmit(0xFF01, 6, Tool, 0xFF, [1, 2, 3]);
            sender.Send(message);

            Assert.True(quiet.TryRead(out var frame));
            Assert.False(frame.IsEcho);
            // With echo off, nothing is stripped, so the bytes after the timestamp are the whole
            // message.
            Assert.Equal(message, frame.AfterTimestamp.ToArray());
        });
    }

    [Fact]
    public void Link_reports_a_refused_connect_with_the_driver_text_and_can_retry()
    {
        StandInFolder.In(folder.Path, () =>
        {
            var adapter = Assert.Single(Rp1210Registry.Enumerate());
            using var link = new Rp1210Link(adapter, adapter.Devices[0]);

            // The device refuses J1708 with code 136, and the driver's error name is part of the
            // message.
            var ex = Assert.Throws<Rp1210Exception>(() => link.Connect(VehicleProtocol.J1708, LinkOptions.J1708Default));
            Assert.Equal(136, ex.ErrorCode);
            Assert.Contains("ERR_INVALID_PROTOCOL", ex.Message);
            Assert.False(link.IsConnected);

            // The same link object connects after the refused attempt.
            link.Connect(VehicleProtocol.J1939, LinkOptions.J1939_250k);
            Assert.True(link.IsConnected);
        });
    }

    [Fact]
    public void BrokerLink_connects_through_the_broker_and_receives_a_frame()
    {
        StandInFolder.In(folder.Path, () =>
        {
            // The adapter is opened by the broker process at Broker, by API name and device id 1.
            using var link = new BrokerLink("RENSTUB", 1, Broker);
            link.Connect(VehicleProtocol.J1939, LinkOptions.J1939_250k);
            link.ClaimAddress(Tool, ToolName);
            link.Send(J1939Message.BuildRequest(J1939Pgn.AddressClaimed, Tool));

            J1939Message answer = default;
            var wait = Stopwatch.StartNew();
            // Replies cross a process boundary, so the loop polls for up to 10 seconds until it
            // gets the first non-echo frame; if none arrives, answer stays default and the PGN
            // check fails.
            while (wait.Elapsed < TimeSpan.FromSeconds(10))
            {
                if (link.TryRead(out var frame) && J1939Message.TryParse(frame, out answer) && !answer.IsEcho) break;
                Thread.Sleep(5);
            }
            Assert.Equal(J1939Pgn.AddressClaimed, answer.Pgn);
            Assert.Equal(0, answer.SourceAddress);
            // The stand-in refuses a message shorter than its 6-byte header; the broker's error reply reaches the caller.
            Assert.Throws<InvalidOperationException>(() => link.Send(new byte[3]));
            // Disconnect after the failed send still leaves the link disconnected.
            link.Disconnect();
            Assert.False(link.IsConnected);
        });
    }

    [Fact]
    public void BrokerLink_ends_the_broker_when_the_connect_is_refused()
    {
        StandInFolder.In(folder.Path, () =>
        {
            using var link = new BrokerLink("NOPE", 1, Broker);
            // No adapter is registered as NOPE, so the broker's refusal comes back as an
            // InvalidOperationException.
            var ex = Assert.Throws<InvalidOperationException>(() => link.Connect(VehicleProtocol.J1939, LinkOptions.J1939_250k));
            Assert.Contains("no adapter 'NOPE'", ex.Message);
            // After the refusal, no broker process may be left running.
            Assert.Empty(Process.GetProcessesByName("renbelia-broker"));
        });
    }
}
