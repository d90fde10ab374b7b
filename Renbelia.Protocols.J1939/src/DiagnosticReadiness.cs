/*
 * Unpacks an 8-byte DM5 payload into two trouble-code counts, an OBD-compliance code, the
 * continuously-monitored byte and two 16-bit words for non-continuous monitor support and status.
 * TryDecode does the parsing, and DescribeCompliance turns the compliance byte into a scheme name,
 * falling back to the raw number, which ToString then uses.
 */
namespace Renbelia.Protocols.J1939;

public readonly record struct DiagnosticReadiness
{
    public required byte ActiveDtcCount { get; init; }

    public required byte PreviouslyActiveDtcCount { get; init; }

    public required byte ObdCompliance { get; init; }

    public required byte ContinuouslyMonitored { get; init; }

    public required ushort NonContinuousSupport { get; init; }

    public required ushort NonContinuousStatus { get; init; }

    public static bool TryDecode(in J1939Message message, out DiagnosticReadiness readiness)
    {
        readiness = default;
        // Any PGN other than DM5, or fewer than 8 bytes, returns false and leaves readiness at
        // default; longer payloads are accepted and bytes past index 7 are ignored.
        if (message.Pgn != J1939Pgn.Dm5 || message.Data.Length < 8)
            return false;

        ReadOnlySpan<byte> d = message.Data;
        // The two 16-bit words are little-endian, so d[4]=0x34 and d[5]=0x12 give 0x1234.
        readiness = new DiagnosticReadiness
        {
            ActiveDtcCount = d[0],
            PreviouslyActiveDtcCount = d[1],
            ObdCompliance = d[2],
            ContinuouslyMonitored = d[3],
            NonContinuousSupport = (ushort)(d[4] | (d[5] << 8)),
            NonContinuousStatus = (ushort)(d[6] | (d[7] << 8)),
        };

        return true;
    }

    /// <summary>Names the OBD-compliance scheme documented for the byte.</summary>
    public string DescribeCompliance() => ObdCompliance switch
    {
        0x00 or 0xFB or 0xFF => "Not OBD compliant / not available",
        0x01 => "OBD II (California ARB)",
        0x02 => "OBD (EPA)",
        0x03 => "OBD and OBD II",
        0x04 => "OBD I",
        0x05 => "Not intended to meet OBD requirements",
        0x06 => "EOBD (Europe)",
        0x0D => "JOBD, EOBD, and OBD II",
        0x13 => "HD OBD-C (heavy-duty)",
        0x14 => "HD OBD (heavy-duty)",
        _ => $"OBD compliance code {ObdCompliance}",
    };

    public override string ToString()
        => $"DM5: {ActiveDtcCount} active, {PreviouslyActiveDtcCount} previous, {DescribeCompliance()}";
}
