namespace Renbelia.Desktop.Services;

/// <summary>Where a <see cref="VehicleSource"/> gets its frames from.</summary>
public enum VehicleSourceKind
{
    /// <summary>An RP1210 adapter loaded in this process.</summary>
    Adapter,
    /// <summary>An RP1210 adapter with only a 32-bit DLL, reached through the broker.</summary>
    Broker,
    /// <summary>An SAE J2534 pass-thru device.</summary>
    J2534,
    /// <summary>An adapter shared by a local Astra bridge.</summary>
    Astra,
    /// <summary>The in-process synthetic truck.</summary>
    Demo,
    /// <summary>A saved trace, replayed.</summary>
    Trace,
}
