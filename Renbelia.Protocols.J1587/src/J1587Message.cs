using Renbelia.Core;

namespace Renbelia.Protocols.J1587;

/// <summary>
/// One J1587 message: message ID (MID) and data, carrying a mod 256 checksum
/// that makes the whole message sum to zero.
/// </summary>
public readonly record struct J1587Message
{
    public required byte Mid { get; init; }
    /// <summary>
    /// Every byte after the MID to the end of the frame. Any trailing checksum byte stays in here,
    /// because TryParse neither strips nor checks it.
    /// </summary>
    public required byte[] Data { get; init; }
    public required long TimestampMicros { get; init; }
    public required bool IsEcho { get; init; }

    /// <summary>Maximum message length in bytes.</summary>
    public const int MaxMessageLength = 21;
    /// <summary>
    /// Priorities run 1-8, giving BusAccessTimeBits of 12 through 26. Neither that method nor
    /// BuildForTransmit checks the range.
    /// </summary>
    public const byte HighestPriority = 1;
    public const byte LowestPriority = 8;

    /// <summary>
    /// Bit times a bus device waits before contending: 10 plus twice the
    /// message's transmit priority, where 1=highest and 8=lowest.
    /// </summary>
    public static int BusAccessTimeBits(byte priority) => 10 + 2 * priority;

    /// <summary>
    /// Parses a received frame, discarding the interface's per-message prefix
    /// (4 bytes with <see cref="J1587Layout.WithoutEchoByte"/>, 5 bytes with
    /// <see cref="J1587Layout.WithEchoByte"/>).
    /// </summary>
    public static bool TryParse(BusFrame frame, J1587Layout layout, out J1587Message message)
    {
        message = default;
        // At least one byte past the prefix is needed for the MID. A frame exactly MidOffset + 1
        // long yields empty Data.
        if (frame.Protocol != VehicleProtocol.J1708 || frame.Raw.Length <= layout.MidOffset) return false;

        ReadOnlySpan<byte> raw = frame.Raw;
        var data = new byte[raw.Length - layout.MidOffset - 1];
        raw.Slice(layout.MidOffset + 1).CopyTo(data);

        message = new J1587Message
        {
            Mid = raw[layout.MidOffset],
            Data = data,
            TimestampMicros = frame.AdapterMicros,
            IsEcho = layout.HasEchoByte && raw[4] != 0,
        };
        return true;
    }

    /// <summary>Convenience overload defaulting to <see cref="J1587Layout.WithEchoByte"/>.</summary>
    public static bool TryParse(BusFrame frame, out J1587Message message) =>
        TryParse(frame, J1587Layout.WithEchoByte, out message);

    /// <summary>
    /// Builds the transmit frame body - priority, MID, data, no checksum - from
    /// MID/data/priority.
    /// </summary>
    public static byte[] BuildForTransmit(byte mid, ReadOnlySpan<byte> data, byte priority = LowestPriority)
    {
        // Mid 128, data [0x5C, 0x10], priority 8 gives [8, 128, 0x5C, 0x10]. No checksum byte is
        // appended here.
        var body = new byte[2 + data.Length];
        body[0] = priority;
        body[1] = mid;
        data.CopyTo(body.AsSpan(2));
        return body;
    }

    /// <summary>
    /// Computes the single mod-256 checksum byte - the two's complement of the
    /// sum of all previous bytes, i.e. <c>256 - (sum mod 256)</c>, or 0 when the
    /// sum is already a multiple of 256 - that makes the whole message sum to zero.
    /// </summary>
    public static byte ComputeChecksum(ReadOnlySpan<byte> messageWithoutChecksum)
    {
        var sum = 0;
        foreach (var b in messageWithoutChecksum) sum += b;
        // A sum of 0x1D0 gives 0x30, and 0x1D0 + 0x30 = 0x200 ≡ 0. A sum that is already a
        // multiple of 256 gives 0.
        return (byte)(-sum & 0xFF);
    }

    /// <summary>
    /// True when the message has at least two bytes and they sum (mod 256) to
    /// zero - the definition of a checksum-valid J1587 message.
    /// </summary>
    public static bool ValidateChecksum(ReadOnlySpan<byte> completeMessage)
    {
        // Rejects empty and one-byte input, which would otherwise pass: an empty sum is 0, and so
        // is a lone 0x00.
        if (completeMessage.Length < 2) return false;
        var sum = 0;
        foreach (var b in completeMessage) sum += b;
        return (sum & 0xFF) == 0;
    }

    /// <summary>
    /// The name is padded to 28 characters so that columns line up across messages.
    /// </summary>
    public override string ToString() =>
        $"MID {Mid,3} {J1587Mid.Describe(Mid),-28} [{Data.Length,2}] {Convert.ToHexString(Data)}";
}
