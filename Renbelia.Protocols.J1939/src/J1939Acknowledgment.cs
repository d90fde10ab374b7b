using System;

namespace Renbelia.Protocols.J1939;

/// <summary>
/// The answer an ECU gives to a J1939 request it acknowledges or refuses — PGN Acknowledgment,
/// SAE J1939‑21, PGN 0xE800 (59392).
/// </summary>
/// <remarks>
/// Eight bytes on the wire: the control byte, a group function value, two reserved bytes,
/// the address of the device that asked (byte 4), and the PGN being answered (bytes 5–7,
/// little‑endian 24 bits). When a request is worth acknowledging but not answerable, this
/// message comes back instead of the data the caller asked for.
/// </remarks>
public readonly record struct J1939Acknowledgment
{
    /// <summary>Builds the acknowledgment from a received message, or refuses when the message isn't a full PGN 59392 frame.</summary>
    public static bool TryDecode(in J1939Message message, out J1939Acknowledgment ack)
    {
        ack = default;
        // All 8 bytes are required even though bytes 2 and 3 are never read. A short frame leaves
        // ack at default and returns false.
        if (message.Pgn != J1939Pgn.Acknowledgment || message.Data.Length < 8)
        {
            return false;
        }

        ReadOnlySpan<byte> data = message.Data;
        // The PGN is a 24‑bit little‑endian value. For example, bytes 0xD4 0xFE 0x00 give 0x00FED4
        // = 65236.
        uint acknowledgedPgn = (uint)data[5] | ((uint)data[6] << 8) | ((uint)data[7] << 16);
        // SourceAddress is taken from the frame header, not from the payload. RequesterAddress is
        // the payload's byte 4.
        ack = new J1939Acknowledgment
        {
            Control = (AcknowledgmentControl)data[0],
            GroupFunction = data[1],
            RequesterAddress = data[4],
            AcknowledgedPgn = acknowledgedPgn,
            SourceAddress = message.SourceAddress,
        };
        // Bytes 2 and 3 are reserved and are not stored.
        return true;
    }

    /// <summary>The control byte. 0 is the one with nothing wrong; the rest say why not.</summary>
    public required AcknowledgmentControl Control { get; init; }

    /// <summary>The group function value, byte 1.</summary>
    public required byte GroupFunction { get; init; }

    /// <summary>The address of the device that asked, byte 4.</summary>
    public required byte RequesterAddress { get; init; }

    /// <summary>The PGN being answered, read from bytes 5–7.</summary>
    public required uint AcknowledgedPgn { get; init; }

    /// <summary>The address of the device that sent the acknowledgment.</summary>
    public required byte SourceAddress { get; init; }

    /// <summary>Whether the control byte is the positive one (0).</summary>
    public bool IsPositive => this.Control == AcknowledgmentControl.Positive;

    /// <summary>
    /// The control byte in words; values without a name are shown as received.
    /// </summary>
    public string Describe()
        => this.Control switch
        {
            AcknowledgmentControl.Positive => "acknowledged",
            AcknowledgmentControl.Negative => "refused (negative acknowledgment)",
            AcknowledgmentControl.AccessDenied => "access denied",
            AcknowledgmentControl.CannotRespond => "cannot respond (busy or wrong state)",
            _ => $"control {(byte)this.Control}",
        };

    /// <summary>For example <c>ACK from SA 0 for PGN 65236: access denied</c>.</summary>
    public override string ToString()
        => $"ACK from SA {this.SourceAddress} for PGN {this.AcknowledgedPgn}: {this.Describe()}";
}
