using System.Collections.Generic;

namespace Renbelia.Knowledge;

/// <summary>
/// Aggregates <see cref="IOemFaultCatalog"/> providers for multi-OEM taxonomy enrichment.
/// </summary>
public sealed class OemFaultRegistry
{
    /// <summary>
    /// Catalogs are kept in registration order, and results come out in that order. Nothing removes
    /// duplicates, so a catalog registered twice contributes its codes twice.
    /// </summary>
    private readonly List<IOemFaultCatalog> _catalogs = new();

    /// <summary>
    /// A catalog registered here is consulted by every later Translate call.
    /// </summary>
    public void Register(IOemFaultCatalog catalog) => _catalogs.Add(catalog);

    /// <summary>
    /// This exposes the live list, not a snapshot, so later registrations show up through it.
    /// </summary>
    public IReadOnlyList<IOemFaultCatalog> Catalogs => _catalogs;

    /// <summary>
    /// Returns the OEM codes shadowing a standard fault. When the source address's advertised NAME is given, only
    /// catalogs that apply to it contribute; a null name consults every registered catalog.
    /// </summary>
    public IReadOnlyList<OemFaultCode> Translate(uint spn, byte fmi, Renbelia.Protocols.J1939.J1939Name? ecuName)
    {
        var found = new List<OemFaultCode>();
        foreach (var c in _catalogs)
        {
            // When no name is given, AppliesTo is never called and every catalog contributes.
            if (ecuName is { } name && !c.AppliesTo(name)) continue;
            // Codes from several catalogs are concatenated as returned, with no merging by
            // OemCode.
            found.AddRange(c.Translate(spn, fmi));
        }
        // Always a new list. It is empty when no catalog applies or none has a code.
        return found;
    }
}
