namespace Renbelia.Core;

/// <summary>
/// An RP1210 adapter as discovered from the registry: identity, file locations, and the
/// <see cref="Protocols"/> the vendor's GetProtocolsInfo advertises. Protocol support queries
/// are answered from the vendor's own advertised table — the same account RP1210 itself gives —
/// without loading the driver.
/// </summary>
public sealed record AdapterDescriptor
{
    /// <summary>Registry "ProgId": the name passed to <c>RP1210_ClientConnect</c>.</summary>
    public required string ApiName { get; init; }

    public required string VendorName { get; init; }

    public string? VendorUrl { get; init; }

    /// <summary>RP1210 API version the vendor declares ("A" or "B").</summary>
    public string RpVersion { get; init; } = "A";

    public string? DriverVersion { get; init; }

    /// <summary>TimeStampWeight: microseconds per tick of the <c>nTimeStamp</c> a receive reports.
    /// Defaults to 1000.</summary>
    public int TimeStampWeight { get; init; } = 1000;

    /// <summary>Vendor's AutoDetect-Capable flag.</summary>
    public bool AutoDetectCapable { get; init; }

    /// <summary>Absolute path to the vendor DLL as registered.</summary>
    public string DllPath { get; init; }

    /// <summary>Whether the DLL is 64-bit; <c>false</c> on a 64-bit OS means a 32-bit DLL
    /// (WOW6432Node registration).</summary>
    public bool Has64BitDll { get; init; }

    /// <summary>Devices the driver supports. Each carries its own channel counts.</summary>
    public IReadOnlyList<DeviceDescriptor> Devices { get; init; } = [];

    /// <summary>Protocols the adapter advertises (populated by discovery).</summary>
    public IReadOnlyList<ProtocolDescriptor> Protocols { get; init; } = [];

    /// <summary>True when GetProtocolsInfo showed <paramref name="protocol"/> as supported.</summary>
    public bool Supports(VehicleProtocol protocol) => Protocols.Any(p => p.Known == protocol);

    /// <summary>
    /// ts is the per-tick weight in microseconds, not a time. With the default of 1000 the output
    /// reads "ts=1000us". The device and protocol counts read 0 until discovery fills those lists.
    /// </summary>
    public override string ToString() =>
        $"{ApiName} - {VendorName} (RP1210{RpVersion}, ts={TimeStampWeight}us, {Devices.Count} device(s), {Protocols.Count} protocol(s))";
}
