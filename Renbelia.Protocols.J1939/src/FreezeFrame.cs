using System;

namespace Renbelia.Protocols.J1939;

/// <summary>
/// One freeze‑frame snapshot: the engine parameters recorded when a diagnostic trouble
/// code was set, tagged with that fault. This is what you look at to answer "what was the
/// engine doing when it failed?".
/// </summary>
/// <remarks>
/// <para>
/// On the wire a freeze frame is a length byte, the four DTC bytes, then as many bytes of
/// snapshot data as the length byte says. It arrives on PGN 64951 (0xFDB7) from the
/// recorder or on PGN 65229 (0xFECD) from a live read; both decode through
/// <see cref="FreezeFrameDecoder"/>.
/// </para>
/// <para>
/// What each snapshot byte means depends on the engine and its software. Treat
/// <see cref="SnapshotData"/> as opaque unless a definition for the specific ECU calibration
/// is available; <see cref="ToString"/> shows it as hex precisely so nobody gets tempted
/// to label bytes that haven't been verified.
/// </para>
/// </remarks>
public sealed record FreezeFrame
{
    /// <summary>The DTC the snapshot was taken for.</summary>
    public required DiagnosticTroubleCode Code { get; init; }

    /// <summary>The recorded parameter bytes, in the order the producer sampled them.</summary>
    public required byte[] SnapshotData { get; init; }

    /// <summary>A one‑line hex dump with the owning fault attached, e.g. <c>SPN 190 FMI 0  freeze[8] 00AD009600000045</c>.</summary>
    public override string ToString()
        => $"{this.Code}  freeze[{this.SnapshotData.Length}] {Convert.ToHexString(this.SnapshotData)}";
}
