/*
 * Parses an INI file once into a case-insensitive map of sections to case-insensitive key/value
 * maps, then answers typed lookups from memory. Keys that come before any section header land in
 * an unnamed section, which SectionNames leaves out.
 */
namespace Renbelia.Transport.Rp1210;

/// <summary>
/// Minimal INI reader for RP1210 stack files, which are ANSI-encoded with CRLF line
/// endings, "[Section]" headers, and trailing "; comments".
/// </summary>
public sealed class IniFile
{
    public string Path { get; }
    private readonly Dictionary<string, Dictionary<string, string>> _sections =
        new(StringComparer.OrdinalIgnoreCase);

    private IniFile(string path) => Path = path;

    public static IniFile Load(string path)
    {
        var ini = new IniFile(path);
        var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        ini._sections[""] = current;
        // Latin1 maps every byte to one character, so no byte in the file causes a decoding
        // failure.
        foreach (var raw in File.ReadLines(path, System.Text.Encoding.Latin1))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] is ';' or '#') continue;

            if (line[0] == '[')
            {
                var end = line.IndexOf(']');
                // A header with an empty name or no closing bracket is skipped, and the keys after
                // it stay in the previous section; a repeated header reopens the existing section.
                if (end > 1)
                {
                    var name = line[1..end].Trim();
                    if (!ini._sections.TryGetValue(name, out current))
                    {
                        current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        ini._sections[name] = current;
                    }
                }
                continue;
            }

            var eq = line.IndexOf('=');
            // Lines with no '=' or with '=' as the first character are ignored.
            if (eq <= 0) continue;
            var key = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim();

            // Strip trailing comment, but not inside quotes.
            if (!value.StartsWith('"'))
            {
                // Unquoted values lose everything from the first ';', e.g. 'Name=Foo ; note' gives
                // 'Foo'; quoted values keep any ';' and only lose their surrounding quotes.
                var comment = value.IndexOf(';');
                if (comment >= 0) value = value[..comment].TrimEnd();
            }
            else
            {
                value = value.Trim('"');
            }

            // TryAdd keeps the first value when a key repeats within a section.
            current.TryAdd(key, value);
        }
        return ini;
    }

    public bool HasSection(string section) => _sections.ContainsKey(section);
    public IEnumerable<string> SectionNames => _sections.Keys.Where(s => s.Length > 0);

    public string? Get(string section, string key)
    {
        return _sections.TryGetValue(section, out var s) && s.TryGetValue(key, out var v)
            ? v
            : null;
    }

    public string Get(string section, string key, string fallback) => Get(section, key) ?? fallback;

    /// <summary>
    /// Missing and unparsable values both give the fallback.
    /// </summary>
    public int GetInt(string section, string key, int fallback)
        => int.TryParse(Get(section, key), out var v) ? v : fallback;

    public bool GetBool(string section, string key, bool fallback)
    {
        var v = Get(section, key);
        if (v is null) return fallback;
        // Unrecognized text such as 'maybe' also gives the fallback.
        return v.Trim().ToUpperInvariant() switch
        {
            "YES" or "TRUE" or "1" or "Y" => true,
            "NO" or "FALSE" or "0" or "N" => false,
            _ => fallback,
        };
    }

    /// <summary>Comma-separated list, e.g. DeviceIDs=1,2,3.</summary>
    public IReadOnlyList<string> GetList(string section, string key)
    {
        var v = Get(section, key);
        if (string.IsNullOrWhiteSpace(v)) return [];
        // Entries are trimmed and blank ones dropped, e.g. '1, ,2' gives '1' and '2'.
        return v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Entries that don't parse are skipped, e.g. '1,x,3' gives 1 and 3.
    /// </summary>
    public IReadOnlyList<int> GetIntList(string section, string key)
        => GetList(section, key).Select(s => int.TryParse(s, out var v) ? v : (int?)null)
            .Where(v => v.HasValue).Select(v => v!.Value).ToList();
}
