/*
 * Starts the Avalonia desktop app: Initialize loads the XAML paired with App, then, only under the
 * classic desktop lifetime, a MainWindow bound to a new MainViewModel becomes the main window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Renbelia.Desktop.ViewModels;
using Renbelia.Desktop.Views;

namespace Renbelia.Desktop;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow { DataContext = new MainViewModel() };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
