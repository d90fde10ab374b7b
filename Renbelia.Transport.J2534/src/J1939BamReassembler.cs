namespace Renbelia.Transport.J2534;

/// <summary>Reassembles J1939 BAM (Broadcast Announce Message, TP.CM PGN 0xEC00) multi-packet transfers.</summary>
public sealed class J1939BamReassembler {
    private const uint TpCmPf = 0xEC; // TP.CM PDU format (PGN 0xEC00)
    private const uint TpDtPf = 0xEB; // TP.DT PDU format (PGN 0xEB00)
    private const byte BamControl = 0x20;
    private readonly Dictionary<byte, Session> _sessions = new();

    /// <summary>Returns a reassembled J1939 message when the BAM transfer is complete.
    /// The output <paramref name="wasTransport"/> is true when the frame was a BAM TP.CM or TP.DT frame.</summary>
    public ReassembledMessage? Accept(uint canId, ReadOnlySpan<byte> payload, out bool wasTransport) {
        wasTransport = false;
        var pdu = (byte)((canId >> 16) & 0xFF);
        var sa = (byte)(canId & 0xFF);

        // A BAM announce from a source address replaces any session still open for that address,
        // discarding its partial data.
        if (pdu == TpCmPf && payload.Length >= 8 && payload[0] == BamControl) {
            wasTransport = true;
            var size = payload[1] | (payload[2] << 8);
            var packets = payload[3];
            var dataPgn = (uint)(payload[5] | (payload[6] << 8) | (payload[7] << 16));
            // Rejects announces whose size cannot fit in the announced packet count; e.g. 20 bytes
            // needs at least 3 packets (3 * 7 = 21).
            if (size > 0 && packets > 0 && size <= packets * 7) {
                _sessions[sa] = new Session {
                    DataPgn = dataPgn,
                    TotalSize = size,
                    TotalPackets = packets,
                    Buffer = new byte[packets * 7],
                    Seen = new bool[packets]
                };
            }
            return null;
        }

        if (pdu == TpDtPf && payload.Length >= 1) {
            wasTransport = true;
            if (!_sessions.TryGetValue(sa, out var s))
                return null;
            var seq = payload[0];
            if (seq < 1 || seq > s.TotalPackets)
                return null;
            // Sequence numbers are 1-based and each packet carries 7 data bytes, so packet 3 lands
            // at offset 14.
            var offset = (seq - 1) * 7;
            // A short TP.DT frame copies only the bytes it has; the rest of that slot stays zero.
            var dataBytes = Math.Min(7, payload.Length - 1);
            payload.Slice(1, dataBytes).CopyTo(s.Buffer.AsSpan(offset, dataBytes));
            if (!s.Seen[seq - 1]) {
                s.Seen[seq - 1] = true;
                s.Received++;
            }
            // Complete once every packet has arrived, in any order. A transfer that lost a packet
            // never completes; the next announce from that address replaces it.
            if (s.Received == s.TotalPackets) {
                _sessions.Remove(sa);
                // The buffer is padded to whole packets; only the announced size is returned,
                // dropping the padding of the last packet.
                var data = s.Buffer.AsSpan(0, s.TotalSize).ToArray();
                return new ReassembledMessage(s.DataPgn, sa, data);
            }
        }
        return null;
    }

    public void Reset() => _sessions.Clear();

    /// <summary>
    /// One session per source address; holds the announced size, packet count, the buffer that
    /// packets are written into and which packets have arrived.
    /// </summary>
    private sealed class Session {
        public required uint DataPgn;
        public required int TotalSize;
        public required int TotalPackets;
        public required byte[] Buffer;
        public required bool[] Seen;
        public int Received;
    }
}

/// <summary>A completely reassembled J1939 message (after BAM multi-packet transfer).</summary>
public readonly record struct ReassembledMessage(uint Pgn, byte SourceAddress, byte[] Data);
