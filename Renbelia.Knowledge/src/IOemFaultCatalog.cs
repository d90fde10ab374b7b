using Renbelia.Protocols.J1939;

namespace Renbelia.Knowledge;

/// <summary>
/// Resolves (SPN, FMI) pairs to OEM-specific fault meanings. This is how a
/// Hino module can report something J1939DA defines one way, with an OEM
/// meaning that differs materially — without either being wrong.
/// Translates a standard J1939-73 fault (SPN + FMI) to OEM-specific codes for multi-OEM taxonomy enrichment.
/// </summary>
public interface IOemFaultCatalog
{
    /// <summary>OEM identifier, e.g. <c>"Hino"</c>.</summary>
    string Make { get; }

    /// <summary>Translates an SPN and FMI into zero or more OEM fault meanings.</summary>
    IReadOnlyList<OemFaultCode> Translate(uint spn, byte fmi);

    /// <summary>
    /// Indicates whether this catalog believes the given ECU NAME belongs to
    /// its OEM's ECUs. Used to decide whether an OEM meaning applies at all
    /// for a given report.
    /// True if this catalog applies to a source address with the given NAME (industry/make).
    /// </summary>
    bool AppliesTo(J1939Name ecuName);
}
