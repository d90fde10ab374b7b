namespace Renbelia.Protocols.J1939;

/// <summary>
/// The byte layout of one logged CAN record. Logged CAN decode must branch
/// here, never re‑detect.
/// </summary>
/// <remarks>
/// <para>
/// A record starts with a four‑byte timestamp, optionally followed by an echo byte.
/// Then come the PGN (low, middle, high), the priority/reserved/data‑page byte, the
/// source address, the destination address, and the data.
/// </para>
/// </remarks>
public sealed record J1939Layout
{
    /// <summary>Records that carry the echo byte after the timestamp.</summary>
    public static readonly J1939Layout WithEchoByte = new() { HasEchoByte = true };

    /// <summary>
    /// Records without the echo byte; every offset moves one byte forward and nothing
    /// else changes.
    /// </summary>
    public static readonly J1939Layout WithoutEchoByte = new() { HasEchoByte = false };

    /// <summary>
    /// Whether the record carries an echo byte after the timestamp.
    /// </summary>
    public required bool HasEchoByte { get; init; }

    /// <summary>
    /// Header length of the layout (7 with echo, 6 without).
    /// </summary>
    public int HeaderLength => this.HasEchoByte ? 7 : 6;

    /// <summary>
    /// Relative offset of the J1939 PGN within one record: 5 with the echo
    /// byte — four timestamp bytes, the echo, then PGN low at byte 5; 4 without.
    /// </summary>
    public int PgnOffset => 4 + (this.HasEchoByte ? 1 : 0);

    /// <summary>
    /// Relative offset of the priority/reserved/data‑page byte, right after the three PGN bytes.
    /// </summary>
    public int PriorityOffset => this.PgnOffset + 3;

    /// <summary>
    /// Relative offset of the source address byte: 9 with the echo byte, 8 without.
    /// </summary>
    public int SourceOffset => this.PgnOffset + 4;

    /// <summary>
    /// Relative offset of the destination address.
    /// </summary>
    public int DestinationOffset => this.PgnOffset + 5;

    /// <summary>
    /// Relative offset of the J1939 data field.
    /// </summary>
    public int DataOffset => this.PgnOffset + 6;

    /// <summary>Human‑readable layout name, for example <c>timestamp + header (10-byte prefix)</c>.</summary>
    public override string ToString() =>
        this.HasEchoByte ? "timestamp + echo + header (11-byte prefix)" : "timestamp + header (10-byte prefix)";
}
