using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Renbelia.Agent;

/// <summary>User API keys + model choice for the Renbelia feature, kept in a JSON file
/// under the local application data folder.</summary>
public sealed class AgentConfig
{
    /// <summary>AgentProviderKind name → API key (plaintext, local-only).</summary>
    public Dictionary<string, string> Keys { get; set; } = new();

    /// <summary>
    /// Holds an AgentModel Id, not a provider ModelId; "gpt" maps to "gpt-4o".
    /// </summary>
    public string SelectedModelId { get; set; } = AgentCatalog.Default.Id;

    /// <summary>
    /// Keys are indexed by the enum name, so renaming an enum member orphans any saved key. A blank
    /// or whitespace entry counts as no key.
    /// </summary>
    public string? KeyFor(AgentProviderKind provider) =>
        Keys.TryGetValue(provider.ToString(), out var k) && !string.IsNullOrWhiteSpace(k) ? k : null;

    public void SetKey(AgentProviderKind provider, string key) =>
        Keys[provider.ToString()] = key.Trim();

    public bool HasKey(AgentProviderKind provider) => KeyFor(provider) is not null;

    private static string Path =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Renbelia", "agent.json");

    /// <summary>
    /// A missing, unreadable or unparsable file, or a JSON null, yields defaults instead of
    /// throwing.
    /// </summary>
    public static AgentConfig Load()
    {
        try
        {
            if (File.Exists(Path))
                return JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(Path)) ?? new AgentConfig();
        }
        catch { /* corrupt file → start clean */ }
        return new AgentConfig();
    }

    public void Save()
    {
        try
        {
            // The folder may not exist on first save.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            // Failures are swallowed, so the caller gets no signal that the file was not written.
            File.WriteAllText(Path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* non-fatal: in-memory state still usable */ }
    }
}
