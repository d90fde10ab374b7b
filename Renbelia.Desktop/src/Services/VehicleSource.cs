using Renbelia.Astra;
using Renbelia.Core;
using Renbelia.Transport.J2534;

namespace Renbelia.Desktop.Services;

/// <summary>
/// One entry in the device list: where scan data should come from.
///
/// Hardware adapters appear before they are usable — a grayed-out entry with a clear reason is more
/// honest than an empty list, and tells a fleet user exactly what is missing.
/// </summary>
public sealed record VehicleSource
{
    public required string Name { get; init; }
    public required string Detail { get; init; }
    public required VehicleSourceKind Kind { get; init; }

    /// <summary>RP1210 adapter entry from the registry.</summary>
    public AdapterDescriptor? Adapter { get; init; }

    /// <summary>One device on that adapter.</summary>
    public DeviceDescriptor? Device { get; init; }

    /// <summary>SAE J2534 pass-thru interface entry.</summary>
    public J2534Device? J2534 { get; init; }

    /// <summary>Astra diagnostic service endpoint.</summary>
    public AstraEndpoint? Astra { get; init; }

    /// <summary>Recording file path (recorded trace replay).</summary>
    public string? TracePath { get; init; }

    /// <summary>
    /// Used as the connect protocol for adapter, broker and trace sources; Demo, Astra and J2534
    /// always connect as J1939.
    /// </summary>
    public VehicleProtocol Protocol { get; init; }

    /// <summary>
    /// An adapter entry is usable only with a driver DLL, and in a 64-bit process only if a 64-bit
    /// DLL exists. Every kind not listed here, including Broker, is always usable.
    /// </summary>
    public bool IsUsable => Kind switch
    {
        VehicleSourceKind.Adapter => Adapter?.DllPath is not null
                                     && (!Environment.Is64BitProcess || Adapter.Has64BitDll),
        VehicleSourceKind.J2534   => J2534?.IsLoadableInProcess == true,
        _                         => true,
    };

    /// <summary>True when the source is reached through the RP1210 broker.</summary>
    public bool UsesBroker => Kind == VehicleSourceKind.Broker;

    public override string ToString() => Name;
}
