namespace Renbelia.Core;

/// <summary>A protocol an adapter advertises — the RP1210 protocol-name string plus parsed speeds.</summary>
public sealed record ProtocolDescriptor
{
    /// <summary>RP1210 protocol name as reported, e.g. "J1939:Baud=Auto".</summary>
    public required string Rp1210String { get; init; }

    /// <summary>Human description from the adapter, e.g. "SAE J1939 (250K)".</summary>
    public required string Description { get; init; }

    /// <summary>Wire protocol the name resolved to; <c>null</c> for non-CAN protocols (J1850, ISO9141…).</summary>
    public VehicleProtocol? Known { get; init; }

    /// <summary>"/"-separated arbitration/CAN speeds from the found string (e.g. ["250K"]).</summary>
    public IReadOnlyList<string> Speeds { get; init; } = [];

    /// <summary>CAN-FD data-phase speeds (e.g. ["2M"]); empty for classic-CAN protocols.</summary>
    public IReadOnlyList<string> DataPhaseSpeeds { get; init; } = [];

    /// <summary>Device IDs this adapter offers this protocol on, in channel order.
    /// <c>[]</c> before the device list has been fetched.</summary>
    public IReadOnlyList<int> DeviceIds { get; init; } = [];

    /// <summary>
    /// Rp1210String is left-aligned and padded to 14 characters, and longer names are not cut. The
    /// speed brackets are left out when Speeds is empty. DataPhaseSpeeds never appears here, so a
    /// CAN-FD entry shows only its arbitration speeds, e.g. "[500K]".
    /// </summary>
    public override string ToString() =>
        $"{Rp1210String,-14} {Description}" + (Speeds.Count > 0 ? "  [" + string.Join('/', Speeds) + "]" : "");
}
