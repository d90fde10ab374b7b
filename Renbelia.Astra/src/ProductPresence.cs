namespace Renbelia.Astra;

/// <summary>One product's presence as seen by whoever asked.</summary>
public sealed record ProductPresence(string Name, string Detail, bool Present);

/// <summary>
/// How a product learns which siblings are around it.
///
/// Installed means the product's executable exists in its install location. It needs nothing running.
/// Running means a local Astra peer answers on the published port. The asking product is left out of
/// its own survey.
/// </summary>
public static class ProductDetection
{
    // The per-user install location: LocalApplicationData\<product>\current\<product>.exe.
    static string InstallPath(string product) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        product, "current", product + ".exe");

    /// <summary>Whether the product's executable exists in the install root.</summary>
    public static bool IsInstalled(string product)
    {
        // Any failure to resolve or check the path is reported as not installed, never as an
        // exception.
        try { return File.Exists(InstallPath(product)); }
        catch { return false; }
    }

    /// <summary>A local Astra peer, if one is running here.</summary>
    public static AstraEndpoint? LocalAstra()
    {
        // Any discovery failure counts as not running.
        try { return AstraDiscovery.FindLocal(AstraProtocol.DefaultPort); }
        catch { return null; }
    }

    /// <summary>The sibling products' presence as seen by the asking product.</summary>
    public static IReadOnlyList<ProductPresence> Survey(string asking)
    {
        var all = new List<ProductPresence>();
        // The asking product is matched case-insensitively, so "astra" also skips the Astra entry.
        // An unknown name gets all three entries.
        if (!asking.Equals("Renbelia", StringComparison.OrdinalIgnoreCase))
        {
            var present = IsInstalled("Renbelia");
            all.Add(new ProductPresence("Renbelia", present ? "Installed — diagnostics available" : "Not installed", present));
        }
        if (!asking.Equals("Astra", StringComparison.OrdinalIgnoreCase))
        {
            var astra = LocalAstra();
            // Present means running here. An Astra that is installed but not running is listed
            // with Present false.
            all.Add(new ProductPresence("Astra", astra != null ? $"Running here — {astra.AdapterSummary}" :
                IsInstalled("Astra") ? "Installed, not running" : "Not installed", astra != null));
        }
        if (!asking.Equals("Achilles", StringComparison.OrdinalIgnoreCase))
        {
            var present = IsInstalled("Achilles");
            all.Add(new ProductPresence("Achilles", present ? "Installed — ask questions in plain language" : "Not installed", present));
        }
        return all;
    }
}
