using Renbelia.Knowledge;

namespace Renbelia.Desktop.Services;

/// <summary>
/// Loads SPN definitions: the compiled seed first, then every JSON file found in a knowledge folder.
/// Returns an explanation of what happened so the reason a definition was declined is visible instead
/// of silently ignored.
/// </summary>
public static class SpnKnowledgeLoader
{
    public static SpnDictionary Load(out IReadOnlyList<string> notes)
    {
        var spns = SpnDictionary.CreateDefault();
        var messages = new List<string> { $"{spns.Count} well-known SPNs (compiled seed)." };

        // The application folder is read first, then the per-user folder, and each file is loaded
        // in its turn on top of the compiled seed.
        foreach (var directory in Directories())
        {
            if (!Directory.Exists(directory)) continue;
            // Files beside the program are the shipped annex; the per-user folder is anyone's to
            // write, so its definitions are community ones, to be verified before relied on.
            var provenance = directory.StartsWith(AppContext.BaseDirectory, StringComparison.Ordinal)
                ? KnowledgeProvenance.LicensedAnnex : KnowledgeProvenance.Community;
            foreach (var file in Directory.EnumerateFiles(directory, "*.json"))
            {
                try
                {
                    int loaded = spns.LoadFromJson(file, provenance);
                    messages.Add($"Loaded {loaded} SPN definition(s) from {Path.GetFileName(file)}.");
                }
                catch (Exception ex)
                {
                    // A bad file is noted and skipped; the files after it still load.
                    messages.Add($"{Path.GetFileName(file)}: skipped - {ex.Message}");
                }
            }
        }

        notes = messages;
        return spns;
    }

    private static IEnumerable<string> Directories()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "knowledge");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renbelia", "knowledge");
    }
}
