/*
 * Runs a ScanSession against the demo vehicle or a short trace built in the test, then checks what
 * the Vehicle Scan, Vehicle Info and Fault Codes pages make of it. ScanPages.Run stands in for the
 * UI thread: session events queue actions that the test thread applies in order until a condition
 * holds. DemoScan connects once, and its pages are shared by the three demo tests. Replay writes a
 * .abt trace from tuples using Frame, Dtc and Wrap, then runs it as a trace source. One theory
 * drives J1939LayoutDetector directly with hand-built records.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using Renbelia.Core;
using Renbelia.Desktop.Services;
using Renbelia.Desktop.ViewModels;
using Renbelia.Knowledge;
using Renbelia.Protocols.J1939;
using Renbelia.Recorder;
using Xunit;

namespace Renbelia.Tests.Desktop;

/// <summary>
/// A scan session feeding the Vehicle Scan, Vehicle Info and Fault Codes pages the way MainViewModel
/// does: each push is queued (MainViewModel posts it to the UI thread) and applied in order.
/// </summary>
public sealed class ScanPages
{
    public VehicleScanPageViewModel Scan { get; } = new();
    public VehicleInfoPageViewModel Info { get; } = new();
    public FaultCodesPageViewModel Faults { get; } = new();

    /// <summary>
    /// done is checked before each step, so the loop ends as soon as it holds or after 20 seconds.
    /// The pages are returned either way, leaving a timeout to show in the caller's assertions; the
    /// session is disposed on return.
    /// </summary>
    public static ScanPages Run(VehicleSource source, FaultResolver resolver, Func<ScanPages, bool> done)
    {
        var pages = new ScanPages();
        // Handlers only enqueue, and the pages change only when this thread dequeues, which keeps
        // pushes in order.
        var posted = new ConcurrentQueue<Action>();
        using var session = new ScanSession(source, resolver);
        session.EcusUpdated += ecus => posted.Enqueue(() =>
        {
            // One ECU list updates all three pages.
            pages.Scan.Apply(ecus);
            pages.Info.Apply(ecus);
            pages.Faults.Apply(ecus);
        });
        session.VinUpdated += vin => posted.Enqueue(() => pages.Info.SetVin(vin));
        session.Start();

        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done(pages) && DateTime.UtcNow < deadline)
        {
            // One action per pass, so done is rechecked after each one; the thread sleeps only
            // when nothing is waiting.
            if (posted.TryDequeue(out var job)) job();
            else Thread.Sleep(20);
        }
        return pages;
    }
}

/// <summary>The demo vehicle, connected once for the three page tests.</summary>
public sealed class DemoScan
{
    public ScanPages Pages { get; }

    public DemoScan()
    {
        var oem = new OemFaultRegistry();
        // The catalog ties Cummins (manufacturer code 682) FC 451 to SPN 157 FMI 3. The fault page
        // later shows this as the rail fault's OEM code.
        oem.Register(JsonOemFaultCatalog.LoadFromJsonText(
            """{ "make": "Cummins", "manufacturerCodes": [682], "codes": [ { "oemCode": "FC 451", "spn": 157, "fmi": 3 } ] }"""));
        var demo = new VehicleSource { Name = "Demo vehicle (simulated)", Detail = "", Kind = VehicleSourceKind.Demo, Protocol = VehicleProtocol.J1939 };
        // Freeze frames go out every two seconds, so the engine's first DM1 after one carries it.
        Pages = ScanPages.Run(demo, new FaultResolver(SpnDictionary.CreateDefault(), oem),
            p => p.Scan.Ecus.Count == 4 && p.Info.Vin != "Not reported"
                 && p.Faults.Active.Any(f => f.HasFreezeFrame) && p.Faults.Stored.Count == 2);
    }
}

/// <summary>
/// IClassFixture shares one DemoScan across these tests, while _dir is per test and holds Replay's
/// trace.
/// </summary>
public sealed class ScanPagesTests : IClassFixture<DemoScan>, IDisposable
{
    private readonly ScanPages _demo;
    private readonly string _dir = Directory.CreateTempSubdirectory("renbelia-scanpages-").FullName;

    public ScanPagesTests(DemoScan demo) => _demo = demo.Pages;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Demo_scan_page_lists_the_four_controllers_with_lamps_and_fault_counts()
    {
        var scan = _demo.Scan;
        // Fault counts of 2, 0, 1 and 0 add up to the 3 active faults in the summary.
        Assert.Equal(new byte[] { 0, 3, 11, 61 }, scan.Ecus.Select(e => e.SourceAddress));
        Assert.Equal(new[] { "Engine #1", "Transmission #1", "Brakes (ABS)", "Aftertreatment" }, scan.Ecus.Select(e => e.Name));
        Assert.Equal(new[] { 2, 0, 1, 0 }, scan.Ecus.Select(e => e.FaultCount));
        Assert.Equal("Engine - mfg 682", scan.Ecus[0].Identity);
        Assert.Equal("RED STOP + AMBER", scan.Ecus[0].LampSummary);
        Assert.Equal("AMBER", scan.Ecus[2].LampSummary);
        Assert.All(scan.Ecus, e => Assert.True(e.MessageCount > 0));
        Assert.Equal("4 controllers · 3 active fault(s)", scan.Summary);
    }

    [Fact]
    public void Demo_info_page_shows_the_vin_and_the_engine_identification()
    {
        var info = _demo.Info;
        Assert.Equal("1XKAD49X0MJ000000", info.Vin);
        Assert.False(info.IsEmpty);
        var engine = info.Controllers[0];
        Assert.Equal("SA 0", engine.Address);
        Assert.Equal("CUMMINS · X15 · 79012345 · UNIT-01", engine.Component);
        Assert.Equal("CM2350 A138 43121977", engine.Software);
        Assert.Equal("CAL ID 'DPF2350B01'  CVN 0x12345678", engine.Calibrations);
        Assert.Equal("DM5: 2 active, 2 previous, HD OBD-C (heavy-duty)", engine.Readiness);
        Assert.False(info.Controllers.Single(c => c.Address == "SA 11").HasAnyDetail);
    }

    [Fact]
    public void Demo_fault_page_fills_the_active_permanent_pending_and_stored_lists()
    {
        var faults = _demo.Faults;
        Assert.Equal(new[] { "SPN 3251 FMI 2", "SPN 157 FMI 3", "SPN 789 FMI 7" }, faults.Active.Select(f => f.Code));
        Assert.Equal(new[] { "STOP", "STOP", "WARN" }, faults.Active.Select(f => f.SeverityLabel));
        var rail = faults.Active[1];
        Assert.Equal("SA 0 · Engine #1", rail.EcuLabel);
        Assert.Equal("Engine Injector Metering Rail 1 Pressure", rail.ComponentName);
        Assert.Equal("Voltage above normal or shorted high", rail.FailureMode);
        Assert.Equal("×12", rail.OccurrenceLabel);
        Assert.Equal("Cummins FC 451", rail.OemCodes);
        Assert.Equal("Freeze frame captured (4 bytes)", faults.Active[0].FreezeFrameLabel);
        // SPN 789 FMI 7 has no entry in the registered catalog, so it gets no OEM codes.
        Assert.False(faults.Active[2].HasOemCodes);

        Assert.Equal("SPN 3251 FMI 2", Assert.Single(faults.Permanent).Code);
        Assert.Equal("SPN 3226 FMI 18", Assert.Single(faults.Pending).Code);
        Assert.Equal(new[] { "SPN 110 FMI 0", "SPN 100 FMI 1" }, faults.Stored.Select(f => f.Code));
        Assert.Equal(("ACTIVE · 3", "STORED · 2"), (faults.ActiveHeader, faults.StoredHeader));
        Assert.True(faults.HasPermanent && faults.HasPending && !faults.HasNoFaults);
    }

    [Fact]
    public void A_hand_edited_oem_profile_with_a_syntax_error_is_refused_as_invalid_data()
        => Assert.Throws<InvalidDataException>(() => JsonOemFaultCatalog.LoadFromJsonText(
            """{ "make": "Cummins", "codes": [ { "oemCode": "FC 451", "spn": 157, "fmi": 3 ] }"""));

    [Fact]
    public void Active_severity_follows_the_dm1_lamps_and_stored_severity_the_failure_category()
    {
        // Each DM1 comes from its own source address, so every lamp byte gets its own ECU. All
        // carry SPN 190 FMI 3, so only the lamps differ.
        var pages = Replay(
            // DM1 per controller: red stop, amber, MIL, protect only, red stop "not available".
            (65226, 0x10, 0x10, [(190, 3)]), (65226, 0x11, 0x04, [(190, 3)]), (65226, 0x12, 0x40, [(190, 3)]),
            (65226, 0x13, 0x01, [(190, 3)]), (65226, 0x14, 0x30, [(190, 3)]),
            // DM2 with the red stop lamp lit: stored codes take no lamp severity and leave the lamps alone.
            (65227, 0x15, 0x10, [(190, 7), (190, 0), (190, 3)]));

        // Active severity follows the lamp byte: red stop gives STOP, amber and MIL give WARN, and
        // protect only or red stop marked not available give INFO.
        Assert.Equal(new[] { "STOP", "WARN", "WARN", "INFO", "INFO" }, pages.Faults.Active.Select(f => f.SeverityLabel));
        // Stored codes with FMI 7, 0 and 3 come out WARN, WARN and INFO, although the DM2 frame
        // has the red stop lamp set. That ECU's lamp summary also stays empty.
        Assert.Equal(new[] { "WARN", "WARN", "INFO" }, pages.Faults.Stored.Select(f => f.SeverityLabel));
        Assert.Equal("", pages.Scan.Ecus.Single(e => e.SourceAddress == 0x15).LampSummary);
    }

    [Fact]
    public void A_freeze_frame_is_attached_to_its_own_code_only()
    {
        // The DM4 and DM2 share source 0, and the stored list has SPN 110 with both FMI 0 and FMI
        // 1, so matching must use both SPN and FMI.
        var pages = Replay(
            (65229, 0x00, 0, [(110, 0)]),   // DM4: freeze frame for SPN 110 FMI 0
            (65227, 0x00, 0, [(110, 0), (100, 1), (110, 1)]));

        Assert.Equal(new[] { true, false, false }, pages.Faults.Stored.Select(f => f.HasFreezeFrame));
        // The three bytes are the 0x11, 0x22 and 0x33 that Replay appends after the DM4's code.
        Assert.Equal("Freeze frame captured (3 bytes)", pages.Faults.Stored[0].FreezeFrameLabel);
    }

    [Theory]
    [InlineData(false, 39, false)]
    [InlineData(true, 40, true)]
    [InlineData(false, 40, true)]
    public void Layout_detector_decides_from_forty_frames(bool echoByte, int frames, bool decided)
    {
        // Every record carries the same PGN 61444 data. The cases differ only in whether byte 4,
        // the echo byte, is kept; without it, bytes 0 to 3 are joined directly to bytes 5 onward.
        var detector = new J1939LayoutDetector();
        for (var i = 0; i < frames; i++)
        {
            var raw = Frame(i, 61444, 0, [0xF0, 0xFF, 0xFF, 0x40, 0x1F, 0xFF, 0xFF, 0xFF]);
            detector.Observe(new BusFrame
            {
                Captured = DateTimeOffset.UnixEpoch, AdapterTicks = (uint)i, AdapterMicros = i, Protocol = VehicleProtocol.J1939,
                Raw = echoByte ? raw : [.. raw[..4], .. raw[5..]],
            });
        }

        var expected = echoByte ? J1939Layout.WithEchoByte : J1939Layout.WithoutEchoByte;
        // Below 40 frames nothing is resolved and Current falls back to WithEchoByte. At 40 frames
        // either layout is resolved, as the case without the echo byte shows.
        Assert.Equal(decided ? expected : null, detector.Resolved);
        Assert.Equal(decided ? expected : J1939Layout.WithEchoByte, detector.Current);
    }

    /// <summary>Replays a short recorded trace through ScanSession: one frame per entry, then a later frame that triggers the push.</summary>
    private ScanPages Replay(params (uint Pgn, byte Source, byte Lamps, (uint Spn, byte Fmi)[] Codes)[] messages)
    {
        // Each call writes the same file under the test's own folder.
        var path = Path.Combine(_dir, "bench.abt");
        using (var writer = new BusTraceWriter(path, VehicleProtocol.J1939, 1, "Bench"))
        {
            var micros = 0L;
            foreach (var (pgn, source, lamps, codes) in messages)
            {
                // A DM4 entry becomes a leading 3, its one code and three freeze-frame bytes. Any
                // other PGN gets the lamp byte, 0xFF and each code's four bytes.
                byte[] data = pgn == 65229
                    ? [3, .. Dtc(codes[0]), 0x11, 0x22, 0x33]
                    : [lamps, 0xFF, .. codes.SelectMany(Dtc)];
                // micros counts 1, 2, 3 and so on, so frames are one microsecond apart and in
                // order.
                writer.Write(Wrap(++micros, Frame(micros, pgn, source, data)));
            }
            // The closing frame comes 300 000 µs after the start, from the first entry's source,
            // so it lands on an ECU the replay already created.
            writer.Write(Wrap(300_000, Frame(300_000, 65262, messages[0].Source, [120, 100, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF])));
        }

        var trace = new VehicleSource { Name = "bench", Detail = "", Kind = VehicleSourceKind.Trace, TracePath = path, Protocol = VehicleProtocol.J1939 };
        // Only the last frame is far enough on to be pushed, so one push carries everything.
        return ScanPages.Run(trace, new FaultResolver(), p => p.Scan.Ecus.Count > 0);
    }

    /// <summary>
    /// Four bytes per code: the SPN's low byte, its next byte, the SPN's top three bits above a
    /// 5-bit FMI, then an occurrence count of 1. For SPN 157 FMI 3 that gives 157, 0, 3, 1.
    /// </summary>
    private static byte[] Dtc((uint Spn, byte Fmi) code) =>
        [(byte)code.Spn, (byte)(code.Spn >> 8), (byte)(((code.Spn >> 16) << 5) | code.Fmi), 1];

    /// <summary>A logged record: timestamp, echo byte, PGN (little-endian), priority, source, destination, data.</summary>
    private static byte[] Frame(long micros, uint pgn, byte source, byte[] data)
    {
        // Bytes 0 to 3 hold the timestamp, filled in next. For PGN 65226 (0xFECA) the PGN bytes
        // are 0xCA, 0xFE and 0x00; 6 is the priority and 0xFF the destination.
        byte[] raw = [0, 0, 0, 0, 0, (byte)pgn, (byte)(pgn >> 8), (byte)(pgn >> 16), 6, source, 0xFF, .. data];
        // Only the low 32 bits of micros fit, written big-endian over the first four bytes.
        BinaryPrimitives.WriteUInt32BigEndian(raw, (uint)micros);
        return raw;
    }

    /// <summary>
    /// A DateTimeOffset tick is 100 ns, so micros × 10 ticks puts Captured the same number of
    /// microseconds after the epoch.
    /// </summary>
    private static BusFrame Wrap(long micros, byte[] raw) => new()
    {
        Captured = DateTimeOffset.UnixEpoch.AddTicks(micros * 10), AdapterTicks = (uint)micros, AdapterMicros = micros,
        Protocol = VehicleProtocol.J1939, Raw = raw,
    };
}
