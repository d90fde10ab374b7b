namespace Renbelia.Core;

/// <summary>
/// One frame captured or queued for transmit on the bus: host-relative wall time, the adapter's
/// timestamp (in whatever native unit it uses), and the raw RP1210 receive bytes. The first four
/// bytes of <see cref="Raw"/> are the adapter's timestamp; the rest is the protocol message.
/// </summary>
public sealed record BusFrame
{
    /// <summary>
    /// This is host wall time, kept apart from AdapterTicks, which runs on the adapter's own clock.
    /// </summary>
    public required DateTimeOffset Captured { get; init; }
    /// <summary>Raw 32-bit adapter-local timestamp in the adapter's native units.</summary>
    public required uint AdapterTicks { get; init; }

    /// <summary>The adapter timestamp widened to 64-bit and converted to microseconds.</summary>
    public required long AdapterMicros { get; init; }
    public required VehicleProtocol Protocol { get; init; }

    /// <summary>True for the adapter's own transmit-echo (RP1210 <c>echo=1</c>).</summary>
    public bool IsEcho { get; init; }

    /// <summary>
    /// The first four bytes must be the adapter timestamp. With four bytes or fewer, AfterTimestamp
    /// is empty, so a timestamp-only or truncated frame yields no message bytes.
    /// </summary>
    public required byte[] Raw { get; init; }

    /// <summary>The received message after its 4-byte timestamp.</summary>
    public ReadOnlySpan<byte> AfterTimestamp => Raw.Length > 4 ? Raw.AsSpan(4) : [];

    /// <summary>
    /// AdapterMicros is divided by 1000.0 to give milliseconds, e.g. 1234567 µs prints as "1234.567
    /// ms", right-aligned in 12 characters. The hex dump covers all of Raw, including the four
    /// timestamp bytes.
    /// </summary>
    public override string ToString() =>
        $"[{AdapterMicros / 1000.0,12:F3} ms] {Protocol}{(IsEcho ? " (echo)" : "")} {Convert.ToHexString(Raw)}";
}
