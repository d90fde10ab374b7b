namespace Renbelia.Protocols.J1587;

/// <summary>
/// How to strip a received frame's transport prefix to find its message ID and
/// payload. Application-decided state - not auto-detected from the frame itself.
/// </summary>
public sealed record J1587Layout
{
    /// <summary>True when an echo byte sits between the 4-byte timestamp and the
    /// MID.</summary>
    public required bool HasEchoByte { get; init; }

    /// <summary>Number of prefix bytes before the MID (4 without an echo byte,
    /// 5 when an echo byte is present).</summary>
    public int MidOffset => 4 + (HasEchoByte ? 1 : 0);

    /// <summary>
    /// Shared instances. Their only property is init-only, so they cannot be altered after
    /// creation.
    /// </summary>
    public static readonly J1587Layout WithEchoByte = new() { HasEchoByte = true };
    public static readonly J1587Layout WithoutEchoByte = new() { HasEchoByte = false };

    /// <summary>
    /// Display text only. MidOffset is the value used when parsing.
    /// </summary>
    public override string ToString() => HasEchoByte
        ? "timestamp + echo + MID (5-byte prefix)"
        : "timestamp + MID (4-byte prefix)";
}
