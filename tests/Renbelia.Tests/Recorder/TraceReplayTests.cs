/*
 * Covers the bus trace file format from both ends. The first test writes three seconds of
 * synthetic J1939 traffic, replays it through ReplayLink, and checks that every frame comes back
 * and the engine's DM1 decodes to the listed faults. The second writes one J1708 frame with
 * BusTraceWriter, reads header and frame back with BusTraceReader, and checks that a file that is
 * not a trace is refused. Each test instance gets its own temp folder, deleted in Dispose.
 */
using Renbelia.Core;
using Renbelia.Protocols.J1939;
using Renbelia.Recorder;
using Renbelia.Simulator;
using Xunit;

namespace Renbelia.Tests.Recorder;

public sealed class TraceReplayTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("renbelia-trace-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void SyntheticTraceReplaysAndDecodesTheEngineDm1()
    {
        var path = Path.Combine(_dir, "demo" + BusTraceFormat.FileExtension);
        // The first tuple item is the number of frames written; it is checked against the number
        // read back.
        var (frames, _) = SyntheticTrace.Write(path, new SyntheticJ1939Bus(), TimeSpan.FromSeconds(3));
        Assert.True(frames > 0);

        // The loop below drains the trace with TryRead until it returns false, then checks that
        // the link reports EndOfTrace.
        using var link = new ReplayLink(path, realTime: false);
        link.Connect(VehicleProtocol.J1939, LinkOptions.J1939_Auto);
        DiagnosticMessage? engineDm1 = null;
        long read = 0;
        while (link.TryRead(out var frame))
        {
            read++;
            // Frames are parsed with the echo-byte layout, and only DM1 from the engine address is
            // kept; a later DM1 replaces an earlier one.
            if (J1939Message.TryParse(frame!, J1939Layout.WithEchoByte, out var message)
                && message.Pgn == J1939Pgn.Dm1
                && message.SourceAddress == SyntheticVehicleFacts.J1939EngineAddress
                && DiagnosticMessageDecoder.TryDecode(message, out var decoded))
            {
                engineDm1 = decoded;
            }
        }

        // Equal counts show that no frame was lost or added during replay.
        Assert.Equal(frames, read);
        Assert.True(link.EndOfTrace);
        Assert.NotNull(engineDm1);
        // SPN, FMI and occurrence count must match the facts in order.
        Assert.Equal(
            SyntheticVehicleFacts.EngineActiveFaults.Select(f => (f.Spn, f.Fmi, f.OccurrenceCount)),
            engineDm1!.Codes.Select(c => (c.Spn, c.Fmi, c.OccurrenceCount)));
    }

    [Fact]
    public void ReaderReadsTheHeaderTheWriterWroteAndRefusesOtherFiles()
    {
        var path = Path.Combine(_dir, "one.abt");
        // The writer is disposed before the reader opens the file. Header: J1708, a timestamp
        // weight of 10, and the adapter name.
        using (var writer = new BusTraceWriter(path, VehicleProtocol.J1708, 10, "Bench adapter"))
        {
            // 7 adapter ticks at weight 10 gives the 70 microseconds the reader must return.
            writer.Write(new BusFrame
            {
                Captured = DateTimeOffset.UnixEpoch, AdapterTicks = 7, AdapterMicros = 70,
                Protocol = VehicleProtocol.J1708, Raw = [0, 0, 0, 7, 0, 128, 1],
            });
        }

        using (var reader = new BusTraceReader(path))
        {
            Assert.Equal(BusTraceFormat.FormatVersion, reader.Header.FormatVersion);
            Assert.Equal(VehicleProtocol.J1708, reader.Header.Protocol);
            Assert.Equal(10, reader.Header.TimeStampWeight);
            Assert.Equal("Bench adapter", reader.Header.AdapterName);
            var frame = Assert.Single(reader.ReadFrames());
            Assert.Equal(70, frame.AdapterMicros);
        }

        var other = Path.Combine(_dir, "other.abt");
        File.WriteAllText(other, "not a trace at all");
        // Plain text fails the header check, so the constructor throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => new BusTraceReader(other));
    }
}
