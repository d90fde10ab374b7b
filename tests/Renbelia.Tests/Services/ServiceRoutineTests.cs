/*
 * Tests how the service routines behave against a fake context whose operator answer is fixed,
 * whose link only records sent frames, and whose audit clock is frozen. The tests check interlock
 * refusal, operator decline and a completed regeneration, including the exact frame sent and the
 * order of audit entries. A final test feeds J1939 messages to VehicleConditionsTracker and checks
 * the snapshot it builds and how an unknown signal reaches a routine's interlock preview.
 */
using Renbelia.Core;
using Renbelia.Protocols.J1939;
using Renbelia.Services;
using Xunit;

namespace Renbelia.Tests.Services;

public class ServiceRoutineTests
{
    /// <summary>
    /// Baseline conditions that the completed-regeneration test shows satisfy
    /// ForcedRegenerationRoutine's interlock; other tests change one field with a with-expression.
    /// </summary>
    private static readonly VehicleConditions Parked = new()
    {
        VehicleSpeedKph = 0, EngineSpeedRpm = 700, CoolantTempC = 85, ParkBrakeApplied = true,
        TransmissionInNeutral = true, RedStopLampActive = false, Age = TimeSpan.FromMilliseconds(200),
    };

    /// <summary>
    /// Only Send records anything: each message is copied with ToArray, so assertions see the bytes
    /// even if the caller reuses its buffer; TryRead never yields a frame.
    /// </summary>
    private sealed class RecordingLink : IVehicleLink
    {
        public List<byte[]> Sent { get; } = new();
        public void Send(ReadOnlySpan<byte> message, bool blocking = false) => Sent.Add(message.ToArray());
        public string AdapterName => "test";
        public VehicleProtocol Protocol => VehicleProtocol.J1939;
        public bool IsConnected => true;
        public int TimeStampWeightMicros => 1;
        public void Connect(VehicleProtocol protocol, LinkOptions options) { }
        public void Disconnect() { }
        public bool TryRead(out BusFrame frame) { frame = default!; return false; }
        public void SendCommand(int commandNumber, ReadOnlySpan<byte> payload) { }
        public void Dispose() { }
    }

    /// <summary>
    /// Every ConfirmWithOperator call increments Prompts and returns the fixed answer; the audit
    /// clock always returns 42,000,000, so every entry carries that timestamp.
    /// </summary>
    private sealed class TestContext(VehicleConditions conditions, bool answer) : IServiceContext
    {
        public int Prompts { get; private set; }
        public RecordingLink Recorder { get; } = new();
        public VehicleConditions CurrentConditions => conditions;
        public IVehicleLink Link => Recorder;
        public ServiceAuditLog Audit { get; } = new(() => 42_000_000);
        public bool ConfirmWithOperator(string routineName, string whatWillHappen, InterlockResult interlock)
        {
            Prompts++;
            return answer;
        }
    }

    [Fact]
    public void AnUnseenSignalRefusesBeforeAnyPromptOrFrame()
    {
        // A null park brake means the signal was never observed, which must block the routine
        // before the operator is asked anything.
        var context = new TestContext(Parked with { ParkBrakeApplied = null }, answer: true);

        var result = new ClearFaultCodesRoutine().Run(context);

        Assert.Equal(ServiceOutcome.BlockedByInterlock, result.Outcome);
        Assert.Contains("UNKNOWN: Park brake applied (observed not seen)", result.Message);
        Assert.Equal(0, context.Prompts);
        Assert.Empty(context.Recorder.Sent);
        // The refusal writes only the interlock entry, with no confirmation, transmit or finished
        // entries.
        Assert.Equal(["interlock"], context.Audit.Entries.Select(e => e.Kind));
    }

    [Fact]
    public void OperatorDeclineSendsNothing()
    {
        var context = new TestContext(Parked, answer: false);

        var result = new ForcedRegenerationRoutine().Run(context);

        Assert.Equal(ServiceOutcome.NotConfirmed, result.Outcome);
        Assert.Equal(1, context.Prompts);
        Assert.Empty(context.Recorder.Sent);
        // A decline is audited after the interlock check, and nothing is transmitted.
        Assert.Equal(["interlock", "operator-declined"], context.Audit.Entries.Select(e => e.Kind));
    }

    [Fact]
    public void CompletedRegenerationAuditsInterlockConfirmationAndFrame()
    {
        var context = new TestContext(Parked, answer: true);
        var routine = new ForcedRegenerationRoutine();
        // CM1 (PGN 57344) from 0xFA to the engine, SPN 3696 (byte 6 bits 3-4) = 01.
        string[] frames = ["00E00006FA00FFFFFFFFFFF7FFFF"];

        var result = routine.Run(context);

        Assert.Equal(ServiceOutcome.Completed, result.Outcome);
        Assert.True(result.Interlock!.AllSatisfied);
        // The sent bytes are compared as hex strings, so the one CM1 frame must match byte for
        // byte.
        Assert.Equal(frames, context.Recorder.Sent.Select(Convert.ToHexString));

        var log = context.Audit.Entries;
        Assert.Equal(["interlock", "operator-confirmed", "transmit", "finished"], log.Select(e => e.Kind));
        Assert.All(log, e => Assert.Equal(routine.Name, e.Routine));
        Assert.All(log, e => Assert.Equal(42_000_000, e.Micros));
        // The first audit entry's detail is exactly the interlock summary the result carries.
        Assert.Equal(result.Interlock.Summarize(), log[0].Detail);
        Assert.Equal(frames, log.Where(e => e.Kind == "transmit").Select(e => Convert.ToHexString(e.Frame!)));
    }

    private static J1939Message Message(uint pgn, long micros, params byte[] data) => new()
    {
        Pgn = pgn, RawPgn = pgn, Priority = 6, SourceAddress = 0, DestinationAddress = 255,
        Data = data, TimestampMicros = micros, IsEcho = false,
    };

    [Fact]
    public void SnapshotAgesFromOldestSampleAndLeavesUnseenSignalsUnknown()
    {
        var tracker = new VehicleConditionsTracker();
        // With no samples, the age is TimeSpan.MaxValue.
        Assert.Equal(TimeSpan.MaxValue, tracker.Snapshot(0).Age);

        // 65265: park brake applied, 0 km/h at t = 1 s; 61444: 0x1900 × 0.125 = 800 rpm at t = 2.5 s.
        tracker.Observe(Message(65265, 1_000_000, 0x04, 0x00, 0x00));
        tracker.Observe(Message(61444, 2_500_000, 0xF0, 0xFF, 0xFF, 0x00, 0x19));
        var snapshot = tracker.Snapshot(4_000_000);

        // Age runs from the oldest sample: 4 s − 1 s = 3 s, not the 1.5 s since the newer
        // engine-speed sample.
        Assert.Equal(TimeSpan.FromSeconds(3), snapshot.Age);
        Assert.Equal(800, snapshot.EngineSpeedRpm);
        Assert.True(snapshot.ParkBrakeApplied);
        // No coolant message was observed, so the value stays null rather than defaulting.
        Assert.Null(snapshot.CoolantTempC);

        // The unknown coolant value carries into the interlock preview as an Unknown check that is
        // also unsatisfied.
        var coolant = new ForcedRegenerationRoutine().PreviewInterlock(snapshot).Checks.Single(c => c.Requirement.StartsWith("Coolant"));
        Assert.True(coolant.Unknown);
        Assert.False(coolant.Satisfied);
    }
}
