namespace Renbelia.Transport.J2534;

/// <summary>A decoded 29-bit J1939 (SAE J1939-21) identifier.</summary>
public readonly record struct J1939Identity(
    byte Priority,
    uint Pgn,
    byte SourceAddress,
    byte PduFormat,
    byte PduSpecific) {
    /// <summary>True for PDU1 (peer-to-peer) messages whose PDU Specific field is a destination address.</summary>
    public bool IsPeerToPeer => PduFormat < 240;
    /// <summary>
    /// For PDU2 (PF 240 and above) the PS byte is part of the PGN, so there is no destination.
    /// </summary>
    public byte? DestinationAddress => IsPeerToPeer ? PduSpecific : (byte?)null;
}

/// <summary>29-bit J1939 CAN ID (PF/PS/SA) codec.</summary>
public static class J1939CanId {
    /// <summary>
    /// 0x1FFFFFFF; bits above 28 are dropped.
    /// </summary>
    private const uint Mask29 = unchecked((uint)((1 << 29) - 1));

    /// <summary>Decodes a 29-bit J1939 identifier into its priority/PGN/source parts.</summary>
    public static J1939Identity Decode(uint id) {
        id &= Mask29;
        var priority = (byte)((id >> 26) & 0x7);
        var dp = (byte)((id >> 24) & 0x1);
        var pf = (byte)((id >> 16) & 0xFF);
        var ps = (byte)((id >> 8) & 0xFF);
        var sa = (byte)(id & 0xFF);
        // For PDU1 the PS byte is a destination address and is left out of the PGN; e.g. PF 0xEA
        // with DP 0 gives PGN 0xEA00 whatever PS holds.
        var pgn = pf < 240 ? (uint)((dp << 16) | (pf << 8)) : (uint)((dp << 16) | (pf << 8) | ps);
        return new J1939Identity(priority, pgn, sa, pf, ps);
    }

    /// <summary>Encodes PGN + priority + source (+ destination for PDU1) into a 29-bit CAN ID.</summary>
    public static uint Encode(byte priority, uint pgn, byte sourceAddress, byte destinationAddress = 0xFF) {
        var dp = (byte)((pgn >> 16) & 0x1);
        var pf = (byte)((pgn >> 8) & 0xFF);
        // For PDU1 the low PGN byte is ignored and the destination takes its place; for PDU2 the
        // destination argument is ignored.
        var ps = pf < 240 ? destinationAddress : (byte)(pgn & 0xFF);
        // Layout: priority in bits 26-28, DP in bit 24, PF in 16-23, PS in 8-15, SA in 0-7.
        return ((uint)(priority & 0x7) << 26) | ((uint)dp << 24) | ((uint)pf << 16) | ((uint)ps << 8) | sourceAddress;
    }

    /// <summary>Reads a 4-byte big-endian CAN ID field and masks it to 29 bits.</summary>
    public static uint ReadIdBigEndian(ReadOnlySpan<byte> data)
        => ((uint)data[0] << 24 | (uint)data[1] << 16 | (uint)data[2] << 8 | data[3]) & Mask29;

    /// <summary>
    /// Writes the ID big-endian into the first 4 bytes of dst, masked to 29 bits.
    /// </summary>
    public static void WriteIdBigEndian(uint id, Span<byte> dst) {
        id &= Mask29;
        dst[0] = (byte)(id >> 24);
        dst[1] = (byte)(id >> 16);
        dst[2] = (byte)(id >> 8);
        dst[3] = (byte)id;
    }
}
