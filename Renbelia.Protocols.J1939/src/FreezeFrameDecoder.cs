using System;
using System.Collections.Generic;

namespace Renbelia.Protocols.J1939;

/// <summary>
/// Splits a freeze‑frame payload — as carried by PGN 65229 (0xFECD) on the live
/// link and PGN 64951 (0xFDB7) in the recorder — into
/// its fault codes and their snapshot bytes.
/// </summary>
/// <remarks>
/// The layout is TLV: each fault is a length byte counting the snapshot bytes that follow,
/// then <see cref="DiagnosticTroubleCode.SizeInBytes"/> of DTC, then the snapshot itself.
/// A payload that ends inside a fault yields a shortened last snapshot, or no entry when
/// even the DTC is cut off.
/// </remarks>
public static class FreezeFrameDecoder
{
    /// <summary>
    /// Decodes a freeze‑frame payload, skipping "no fault" records that carry no
    /// snapshot bytes.
    /// </summary>
    /// <param name="message">A PGN 64951 or 65229 message.</param>
    /// <param name="frames">The decoded frames in transmission order, empty when none were present.</param>
    /// <returns><see langword="true"/> when the message was a freeze‑frame PGN and at least one frame was decoded; otherwise <see langword="false"/>.</returns>
    public static bool TryDecode(in J1939Message message, out IReadOnlyList<FreezeFrame> frames)
    {
        frames = Array.Empty<FreezeFrame>();
        // Any other PGN returns false with frames set to an empty array, so callers never get a
        // null list.
        if (message.Pgn != J1939Pgn.Dm25 && message.Pgn != J1939Pgn.Dm4)
        {
            return false;
        }

        ReadOnlySpan<byte> data = message.Data;
        List<FreezeFrame> decoded = new List<FreezeFrame>();
        int offset = 0;
        while (offset < data.Length)
        {
            // The length byte counts only the snapshot bytes, not itself and not the four DTC
            // bytes.
            int snapshotLength = data[offset];
            offset++;

            // A fault header needs the four DTC bytes; anything shorter is a partial
            // record at the end of the payload — stop rather than read past it.
            if (offset + DiagnosticTroubleCode.SizeInBytes > data.Length)
            {
                break;
            }

            DiagnosticTroubleCode code = DiagnosticTroubleCode.Decode(data.Slice(offset, DiagnosticTroubleCode.SizeInBytes));
            offset += DiagnosticTroubleCode.SizeInBytes;

            // A length byte that claims more than the remaining data is cut to what is there. For
            // example, a length of 10 with 3 bytes left gives a 3‑byte snapshot and ends the loop.
            int available = Math.Min(snapshotLength, data.Length - offset);
            byte[] snapshot = new byte[available];
            data.Slice(offset, available).CopyTo(snapshot);
            offset += available;

            // The "no fault" placeholder — keep it only if it carried real snapshot
            // bytes, otherwise it is just noise.
            if (code.IsNoFaultPlaceholder && available == 0)
            {
                // A placeholder that does carry snapshot bytes is kept, so callers may still see
                // no‑fault codes in the list.
                continue;
            }

            decoded.Add(new FreezeFrame
            {
                Code = code,
                SnapshotData = snapshot,
            });
        }

        frames = decoded;
        // false can also mean the PGN matched but every record was a cut‑off DTC or an empty
        // placeholder. frames is then an empty list, not null.
        return decoded.Count > 0;
    }
}
