/*
 * Immutable record describing one SPN by its number, name, vehicle system, optional units and
 * notes, and provenance, compared by value.
 */
namespace Renbelia.Knowledge;

/// <summary>
/// A single SPN's metadata.
/// </summary>
public sealed record SpnDefinition
{
    public required uint Spn { get; init; }
    public required string Name { get; init; }
    public required VehicleSystem System { get; init; }
    public string? Units { get; init; }
    public string? Notes { get; init; }
    public KnowledgeProvenance Provenance { get; init; }

    /// <summary>
    /// For example, "SPN 70: Parking Brake Switch" has no units, while "SPN 190: Engine Speed
    /// (rpm)" does.
    /// </summary>
    public override string ToString() => Units is null ? $"SPN {Spn}: {Name}" : $"SPN {Spn}: {Name} ({Units})";
}
