using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Renbelia.Protocols.J1939;

namespace Renbelia.Knowledge;

/// <summary>
/// An OEM's fault-code translation table, loaded from a JSON vehicle profile — the
/// code→code mappings between J1939 SPN/FMI pairs and a manufacturer's own fault codes.
/// </summary>
/// <remarks>
/// A profile entry looks like:
/// <code>{ "oemCode": "B1201", "spn": 110, "fmi": 0, "description": "Coolant Temperature High" }</code>
/// </remarks>
public sealed class JsonOemFaultCatalog : IOemFaultCatalog
{
    /// <summary>
    /// Keyed by the SPN/FMI pair, with a list per key because several OEM codes can map to the same
    /// pair.
    /// </summary>
    private readonly Dictionary<(uint Spn, byte Fmi), List<OemFaultCode>> _byCode = [];
    private readonly HashSet<ushort> _manufacturerCodes;

    /// <summary>The make this catalog is for (a display label, not used for matching).</summary>
    public string Make { get; }

    private JsonOemFaultCatalog(string make, IEnumerable<ushort> manufacturerCodes)
    {
        Make = make;
        // Copied into a set so a duplicated manufacturer code in the profile counts once and
        // lookups stay constant-time.
        _manufacturerCodes = [.. manufacturerCodes];
    }

    /// <summary>
    /// Whether this catalog applies to the given ECU. Matches on manufacturer code alone; a
    /// profile without manufacturer codes applies only to the engine controller function.
    /// </summary>
    public bool AppliesTo(J1939Name ecuName) =>
        _manufacturerCodes.Count == 0
            ? ecuName.Function == 0 // unmapped profiles stay scoped to the engine ECU
            : _manufacturerCodes.Contains(ecuName.ManufacturerCode);

    /// <summary>The OEM codes for an SPN/FMI pair, or an empty list when none are known.</summary>
    public IReadOnlyList<OemFaultCode> Translate(uint spn, byte fmi) =>
        _byCode.TryGetValue((spn, fmi), out List<OemFaultCode>? codes) ? codes : new List<OemFaultCode>();

    /// <summary>Number of OEM codes in this catalog — for logging/diagnostics only.</summary>
    public int Count => _byCode.Values.Sum(v => v.Count);

    /// <summary>
    /// Loads a profile from a JSON file path.
    /// </summary>
    /// <exception cref="IOException">The file can't be read.</exception>
    public static JsonOemFaultCatalog LoadFromJson(string path) =>
        LoadFromJsonText(File.ReadAllText(path));

    /// <summary>
    /// Loads a profile from JSON text — the parsing half of <see cref="LoadFromJson"/>,
    /// factored out so tests can exercise format/validation logic without touching disk.
    /// </summary>
    /// <exception cref="InvalidDataException">The JSON is malformed or fails validation (no make).</exception>
    public static JsonOemFaultCatalog LoadFromJsonText(string json)
    {
        // Lenient parsing lets hand-edited profiles keep comments, trailing commas and any casing
        // of property names.
        JsonSerializerOptions options = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        // A JSON literal null deserializes to null and is reported the same way as malformed text,
        // which the serializer's JsonException is turned into.
        OemFile file;
        try
        {
            file = JsonSerializer.Deserialize<OemFile>(json, options)
                ?? throw new InvalidDataException("Empty or invalid OEM catalog file.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Malformed OEM catalog file: " + ex.Message, ex);
        }
        if (string.IsNullOrWhiteSpace(file.Make))
        {
            throw new InvalidDataException("OEM catalog file has no 'make'.");
        }

        // A missing manufacturer-code array becomes empty, which scopes the catalog to the engine
        // controller function only.
        JsonOemFaultCatalog catalog = new(file.Make, file.ManufacturerCodes ?? []);
        // A profile without a codes array loads as an empty catalog rather than failing.
        foreach (OemCodeEntry entry in file.Codes ?? [])
        {
            // Entries without an OEM code are skipped silently, so one incomplete entry does not
            // reject the whole profile.
            if (string.IsNullOrWhiteSpace(entry.OemCode))
            {
                continue;
            }

            OemFaultCode oemCode = new()
            {
                OemCode = entry.OemCode,
                Spn = entry.Spn,
                Fmi = entry.Fmi,
                Description = entry.Description,
                Make = file.Make,
            };

            // Duplicate SPN/FMI entries are appended to the existing list rather than replacing
            // it, so every mapped code is kept.
            if (!catalog._byCode.TryGetValue((entry.Spn, entry.Fmi), out List<OemFaultCode>? list))
            {
                catalog._byCode[(entry.Spn, entry.Fmi)] = list = [];
            }
            list.Add(oemCode);
        }
        return catalog;
    }

    /// <summary>The on-disk shape of a vehicle profile — intentionally tiny, one concern.</summary>
    private sealed record OemFile
    {
        public string? Make { get; init; }

        /// <summary>
        /// Manufacturer codes from the J1939 NAME this profile applies to. A single make can
        /// have several. When empty, the profile matches only the engine controller function,
        /// so an OEM catalog never fires on unrelated ECUs.
        /// </summary>
        public ushort[]? ManufacturerCodes { get; init; }

        public OemCodeEntry[]? Codes { get; init; }
    }

    private sealed record OemCodeEntry
    {
        public string? OemCode { get; init; }
        /// <summary>
        /// A missing spn or fmi in an entry deserializes to zero, which files the entry under SPN 0
        /// or FMI 0.
        /// </summary>
        public uint Spn { get; init; }
        public byte Fmi { get; init; }
        public string? Description { get; init; }
    }
}
