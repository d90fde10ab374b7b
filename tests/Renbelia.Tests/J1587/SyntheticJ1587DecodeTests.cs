/*
 * Checks that the diagnostic messages broadcast by the synthetic J1587 and J1708 buses decode to
 * exactly the faults listed in SyntheticVehicleFacts. Facts builds the expected MID and fault
 * pairs for the chosen bus. The theory parses every generated frame, keeps those whose first data
 * byte is the diagnostic PID, decodes the remaining bytes, and compares both sides as sorted sets
 * of text lines.
 */
using Renbelia.Protocols.J1587;
using Renbelia.Simulator;
using Xunit;

namespace Renbelia.Tests.J1587;

public sealed class SyntheticJ1587DecodeTests
{
    /// <summary>
    /// J1587 bus: the engine and brake faults under their own MIDs. J1708 bus: the active faults of
    /// each expected MID, plus the stored faults under the transmission MID.
    /// </summary>
    private static IEnumerable<(byte Mid, (ushort Raw, J1587IdentifierKind Kind, bool IsInactive, byte OccurrenceCount, byte Fmi) Fault)> Facts(bool j1708)
    {
        if (!j1708)
        {
            foreach (var f in SyntheticVehicleFacts.J1587EngineFaults) yield return (SyntheticVehicleFacts.J1587EngineMid, f);
            foreach (var f in SyntheticVehicleFacts.J1587BrakeFaults) yield return (SyntheticVehicleFacts.J1587BrakeMid, f);
            // Ends the J1587 case, so the J1708 facts below are never added to it.
            yield break;
        }
        foreach (byte mid in SyntheticVehicleFacts.ExpectedJ1587Mids)
            foreach (var f in SyntheticVehicleFacts.J1587ActiveFaults[mid]) yield return (mid, f);
        foreach (var f in SyntheticVehicleFacts.J1587Mid130Stored) yield return (SyntheticVehicleFacts.J1587TransmissionMid, f);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void EveryPid194FaultDecodesBackToItsFacts(bool j1708)
    {
        ISyntheticBus bus = j1708 ? new SyntheticJ1708Bus() : new SyntheticJ1587Bus();
        // Two seconds of traffic repeat each broadcast; the set collapses the repeats and sorts
        // the lines, so frame order does not matter.
        var decoded = new SortedSet<string>();
        var midsSeen = new HashSet<byte>();
        foreach (var frame in bus.Generate(TimeSpan.FromSeconds(2)))
        {
            Assert.True(J1587Message.TryParse(frame, out var message));
            // Data[0] is the PID byte, so decoding starts at offset 1.
            if (message.Data.Length == 0 || message.Data[0] != J1587Diagnostics.DiagnosticPid) continue;
            midsSeen.Add(message.Mid);
            Assert.True(J1587Diagnostics.TryDecode(message.Data.AsSpan(1), out var codes));
            foreach (var c in codes)
            {
                Assert.False(c.IsExpansionCode);
                decoded.Add($"{message.Mid} {c.Identifier} {c.Kind} FMI {c.Fmi} x{c.OccurrenceCount} inactive={c.IsInactive}");
            }
        }

        var expected = new SortedSet<string>(Facts(j1708).Select(x =>
            $"{x.Mid} {x.Fault.Raw} {x.Fault.Kind} FMI {x.Fault.Fmi} x{x.Fault.OccurrenceCount} inactive={x.Fault.IsInactive}"));
        // Set equality fails on a missing fault and on an extra one alike.
        Assert.Equal(expected, decoded);
        Assert.Contains(decoded, d => d.EndsWith("inactive=True"));
        // Both buses must send diagnostics from every expected MID and from no other.
        Assert.Equal(SyntheticVehicleFacts.ExpectedJ1587Mids.Order(), midsSeen.Order());
    }
}
