/*
 * Keeps a named list of map definitions in their given order, together with a byte order and
 * import notes, and builds a name index once at construction; Find looks maps up through that
 * index.
 */
namespace Renbelia.Calibration;

/// <summary>A named set of maps with shared formatting hints.</summary>
public sealed class CalibrationDefinition
{
    private readonly List<MapDefinition> _maps;
    private readonly Dictionary<string, MapDefinition> _byName;

    public string Name { get; }
    public ByteOrder ByteOrder { get; }

    public CalibrationDefinition(string name, ByteOrder byteOrder,
        IEnumerable<MapDefinition> maps, IReadOnlyList<string>? importNotes = null)
    {
        Name = name;
        ByteOrder = byteOrder;
        _maps = maps.ToList();
        // When names repeat, only the first map with that name is indexed, so Find returns it
        // while Maps keeps every duplicate; matching is case-sensitive.
        _byName = _maps.GroupBy(m => m.Name).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        ImportNotes = importNotes ?? Array.Empty<string>();
    }

    public IReadOnlyList<MapDefinition> Maps => _maps;
    public IReadOnlyList<string> ImportNotes { get; }

    public MapDefinition? Find(string name) => _byName.GetValueOrDefault(name);

    /// <summary>Groups maps by the free-form Category string (unset → "Ungrouped").</summary>
    public IEnumerable<IGrouping<string, MapDefinition>> ByCategory() =>
        _maps.GroupBy(m => m.Category ?? "Ungrouped");
}
