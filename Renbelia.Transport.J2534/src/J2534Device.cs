namespace Renbelia.Transport.J2534;

/// <summary>A PassThru-capable device described by the SAE J2534 registry layout.</summary>
public sealed record J2534Device {
    public required string Name { get; init; }
    /// <summary>
    /// Not marked required, so it may be left null.
    /// </summary>
    public string Vendor { get; init; }
    public required string FunctionLibrary { get; init; }
    public IReadOnlyList<string> SupportedProtocols { get; init; } = Array.Empty<string>();
    public string RegistryView { get; init; } = "";

    public bool Supports(string protocol)
        => SupportedProtocols.Any(p => p.Equals(protocol, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Either the plain or the _PS protocol name counts; matching is case-insensitive.
    /// </summary>
    public bool SupportsCan => Supports("CAN") || Supports("CAN_PS");
    public bool SupportsNativeJ1939 => Supports("J1939") || Supports("J1939_PS");
    /// <summary>
    /// Null when the DLL could not be read; IsLoadableInProcess is then false.
    /// </summary>
    public PeMachine? DllMachine { get; init; }
    /// <summary>True when the device DLL machine matches Renbelia's own process bitness.</summary>
    public bool IsLoadableInProcess
        => DllMachine == (Environment.Is64BitProcess ? PeMachine.Amd64 : PeMachine.I386);

    public override string ToString()
        => $"{Name} [{string.Join(",", SupportedProtocols)}] ({DllMachine?.ToString() ?? "?"})";
}
