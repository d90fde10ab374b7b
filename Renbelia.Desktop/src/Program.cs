using Avalonia;

namespace Renbelia.Desktop;

internal static class Program
{
    /// <summary>The command line (--demo, --page, --agent) is read by MainViewModel itself.</summary>
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
