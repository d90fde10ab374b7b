using Renbelia.Knowledge;

namespace Renbelia.Desktop.Services;

/// <summary>
/// Loads the OEM fault maps Renbelia installs with — any <c>*.oem.json</c> module found in
/// either the module folder that ships beside the app or the engineer's own folder under
/// <c>%LocalAppData%\Renbelia</c> — into one registry.
///
/// Drop a module in and restart, and its codes appear in the faults screen with no code
/// change and no rebuild.
/// </summary>
public static class OemModuleLoader
{
    public static OemFaultRegistry LoadAll(out IReadOnlyList<string> notes)
    {
        OemFaultRegistry registry = new();
        List<string> found = [];

        foreach (string directory in ModuleDirectories())
        {
            if (!Directory.Exists(directory))
            {
                continue;
            }

            foreach (string file in Directory.EnumerateFiles(directory, "*.oem.json"))
            {
                try
                {
                    JsonOemFaultCatalog catalog = JsonOemFaultCatalog.LoadFromJson(file);
                    // A module with an "EXAMPLE" row is the shipped template, not a brand
                    // map — registering it would turn "code not in map" into a false "EXAMPLE".
                    if (catalog.Count == 0 || IsTemplateOnly(catalog))
                    {
                        found.Add($"{Path.GetFileName(file)}: {catalog.Make} module present but has no usable mappings (template).");
                        continue;
                    }
                    registry.Register(catalog);
                    found.Add($"Loaded {catalog.Make} OEM module: {catalog.Count} code(s).");
                }
                catch (Exception ex)
                {
                    found.Add($"{Path.GetFileName(file)}: skipped - {ex.Message}");
                }
            }
        }

        notes = found;
        return registry;
    }

    private static bool IsTemplateOnly(JsonOemFaultCatalog catalog) =>
        // The shipped template's example rows read "EXAMPLE".
        catalog.Translate(0, 0).Any(c => c.OemCode == "EXAMPLE");

    private static IEnumerable<string> ModuleDirectories()
    {
        // The shipped folder comes first, so the engineer's own folder is registered after it;
        // folders that don't exist are skipped by the caller.
        yield return Path.Combine(AppContext.BaseDirectory, "oem-modules");
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Renbelia", "oem-modules");
    }
}
