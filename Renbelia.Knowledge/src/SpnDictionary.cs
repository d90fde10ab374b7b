using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renbelia.Knowledge;
/// <summary>
/// A catalog of Suspect Parameter Numbers. SPN names and semantics are defined
/// by SAE J1939 and appear in licensed J1939DA annex text. This dictionary
/// starts with a well-known subset and can import licensed annex data from JSON.
/// </summary>
public sealed class SpnDictionary
{
    /// <summary>
    /// Keyed by SPN, so each number holds at most one definition.
    /// </summary>
    private readonly Dictionary<uint, SpnDefinition> _definitions = [];

    /// <summary>Number of SPNs in the dictionary.</summary>
    public int Count => _definitions.Count;

    /// <summary>Creates a dictionary containing the well-known subset.</summary>
    public static SpnDictionary CreateDefault()
    {
        var dictionary = new SpnDictionary();
        // Later duplicates in the well-known set overwrite earlier ones, since AddRange replaces
        // by SPN.
        dictionary.AddRange(SpnCatalog.WellKnown);
        return dictionary;
    }

    /// <summary>Adds or replaces an SPN definition.</summary>
    public void Add(SpnDefinition definition) => _definitions[definition.Spn] = definition;

    /// <summary>Adds or replaces many SPN definitions.</summary>
    public void AddRange(IEnumerable<SpnDefinition> definitions)
    {
        foreach (var definition in definitions)
        {
            Add(definition);
        }
    }

    /// <summary>Tries to resolve an SPN definition.</summary>
    public bool TryGet(uint spn, out SpnDefinition definition) => _definitions.TryGetValue(spn, out definition!);

    /// <summary>Returns an SPN definition or <see langword="null"/> when unknown.</summary>
    public SpnDefinition? Find(uint spn) => _definitions.GetValueOrDefault(spn);

    /// <summary>
    /// Loads SPN entries from JSON. The expected shape is an array of objects
    /// with <c>Spn</c> and <c>Name</c> plus optional metadata properties.
    /// </summary>
    public int LoadFromJson(string path, KnowledgeProvenance defaultProvenance = KnowledgeProvenance.LicensedAnnex)
    {
        var json = File.ReadAllText(path);
        return LoadFromJsonText(json, defaultProvenance);
    }

    /// <summary>Loads SPN entries from a JSON document.</summary>
    public int LoadFromJsonText(string json, KnowledgeProvenance defaultProvenance = KnowledgeProvenance.LicensedAnnex)
    {
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };
        // Lets enum fields be written by name in the file, such as "Cooling" or "Community".
        options.Converters.Add(new JsonStringEnumConverter());

        // Deserialize returns null only for a literal JSON null document; that case loads nothing
        // and returns 0.
        var entries = JsonSerializer.Deserialize<SpnJsonEntry[]>(json, options);
        if (entries is null)
        {
            return 0;
        }

        var loaded = 0;
        foreach (var entry in entries)
        {
            // Entries without a usable name are skipped and not counted, so the return value can
            // be lower than the array length.
            if (string.IsNullOrWhiteSpace(entry.Name))
            {
                continue;
            }

            // Goes through Add, so an imported SPN replaces any existing entry with the same
            // number, including well-known ones.
            Add(new SpnDefinition
            {
                Spn = entry.Spn,
                Name = entry.Name,
                System = entry.System ?? VehicleSystem.Unknown,
                Units = entry.Units,
                Notes = entry.Notes,
                Provenance = entry.Provenance ?? defaultProvenance,
            });
            loaded++;
        }

        return loaded;
    }

    private sealed record SpnJsonEntry
    {
        /// <summary>
        /// A missing Spn property deserializes as 0, so nameless-number entries all land on SPN 0.
        /// </summary>
        public uint Spn { get; init; }
        public string? Name { get; init; }
        public VehicleSystem? System { get; init; }
        public string? Units { get; init; }
        public string? Notes { get; init; }
        public KnowledgeProvenance? Provenance { get; init; }
    }
}
