namespace Renbelia.Desktop.Views;

/// <summary>
/// The design tokens: one hex colour per key. <see cref="Brushes"/> turns them into the shell's brushes;
/// an unknown key throws, so a misspelt token fails at start rather than drawing the wrong colour.
/// </summary>
public static class Tokens
{
    private static readonly Dictionary<string, string> Colors = new()
    {
        ["void"] = "#FF0A0C10",
        ["veil"] = "#B3000000",
        ["glass.fill"] = "#0AFFFFFF",
        ["glass.fillStrong"] = "#14FFFFFF",
        ["glass.border"] = "#1AFFFFFF",
        ["glass.borderHi"] = "#33FFFFFF",
        ["ink"] = "#FF0E1116",
        ["ok"] = "#FF3FE0CE",
        ["warn"] = "#FFE6A123",
        ["crit"] = "#FFE53E3E",
        ["info"] = "#FF5BA3D0",
        ["text.hi"] = "#FFE2E8EE",
        ["text.mid"] = "#FF9AA4AE",
        ["text.lo"] = "#FF66727D",
        ["accent.cyan"] = "#FF3FE0CE",
        ["accent.cyanDark"] = "#FF1F8F84",
        ["surface.base"] = "#FF0E1116",
        ["surface.tile"] = "#FF171C22",
        ["surface.rail"] = "#FF0F1318",
        ["border.dim"] = "#FF26303C",
        ["border.strong"] = "#FF33424E",
    };

    public static string Color(string key) => Colors[key];
}
