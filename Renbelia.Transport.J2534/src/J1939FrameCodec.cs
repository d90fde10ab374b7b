using System.Buffers.Binary;

namespace Renbelia.Transport.J2534;

/// <summary>
/// J1939 normalized (Renbelia) wire-frame format and the J1939 transmit header format.
///
/// Normalized format:
///   [ts_us 4B][echo 1B][pgn 3B][prio 1B][sa 1B][da 1B]  (11-byte header)
/// </summary>
public static class J1939FrameCodec {
    /// <summary>Renbelia normalized header length.</summary>
    public const int HeaderLength = 11;

    /// <summary>Builds a Renbelia normalized frame from a raw 29-bit CAN ID + payload + echo flag.</summary>
    public static byte[] BuildNormalizedFrame(uint canId, ReadOnlySpan<byte> payload, uint timestampMicros, bool echo) {
        // Unlike J1939CanId.Decode, the PS byte is kept even for PDU1, so a peer-to-peer PGN
        // carries the destination in its low byte.
        var pgn = (canId >> 8) & 0x3FFFF; // raw 18-bit field above the source address
        var priority = (byte)((canId >> 26) & 0x7);
        var pf = (byte)((canId >> 16) & 0xFF);
        var ps = (byte)((canId >> 8) & 0xFF);
        var sa = (byte)(canId & 0xFF);
        // 0xFF marks no destination for PDU2 frames.
        var da = pf < 240 ? ps : (byte)0xFF;
        var buf = new byte[HeaderLength + payload.Length];
        BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(0, 4), timestampMicros);
        buf[4] = (byte)(echo ? 1 : 0);
        // PGN is stored little-endian in 3 bytes while the timestamp is big-endian.
        buf[5] = (byte)(pgn & 0xFF);
        buf[6] = (byte)((pgn >> 8) & 0xFF);
        buf[7] = (byte)((pgn >> 16) & 0xFF);
        buf[8] = priority;
        buf[9] = sa;
        buf[10] = da;
        payload.CopyTo(buf.AsSpan(HeaderLength));
        return buf;
    }

    /// <summary>Builds a normalized J1939 frame directly from PGN + addresses.</summary>
    public static byte[] BuildNormalizedFrame(uint pgn, byte priority, byte sourceAddress, byte destination,
                                              ReadOnlySpan<byte> data, uint timestampMicros) {
        // Echo is always 0 here, and the PGN and destination are written as given, without the
        // PDU1/PDU2 split.
        var buf = new byte[HeaderLength + data.Length];
        BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(0, 4), timestampMicros);
        buf[4] = 0;
        buf[5] = (byte)(pgn & 0xFF);
        buf[6] = (byte)((pgn >> 8) & 0xFF);
        buf[7] = (byte)((pgn >> 16) & 0xFF);
        buf[8] = priority;
        buf[9] = sourceAddress;
        buf[10] = destination;
        data.CopyTo(buf.AsSpan(HeaderLength));
        return buf;
    }

    /// <summary>
    /// Parses a client's J1939 transmit payload:
    ///   [pgn 3B (LE)][priority 1B][sourceAddress 1B][destination 1B][data...]
    /// Returns the encoded 29-bit CAN ID (priority/PGN/SA/DA) + payload data.
    /// </summary>
    public static (uint canId, byte[] data) ParseTransmit(ReadOnlySpan<byte> sendBuffer) {
        // Six bytes with no data is accepted and yields an empty payload.
        if (sendBuffer.Length < 6)
            throw new ArgumentException("Transmit buffer is shorter than the 6-byte J1939 header.", nameof(sendBuffer));
        var pgn = sendBuffer[0] | (uint)(sendBuffer[1] << 8) | (uint)(sendBuffer[2] << 16);
        var priority = sendBuffer[3];
        var sa = sendBuffer[4];
        var da = sendBuffer[5];
        var data = sendBuffer[6..].ToArray();
        // Priority is masked to 3 bits, and for PDU1 PGNs the low PGN byte is replaced by the
        // destination.
        return (J1939CanId.Encode(priority, pgn, sa, da), data);
    }
}
