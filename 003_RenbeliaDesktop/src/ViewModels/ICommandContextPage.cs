namespace Renbelia.Desktop.ViewModels;

/// <summary>
/// A page with a command that Enter runs (MainWindow.OnKeyDown): <see cref="Commands"/> is handed the
/// shell's user and vehicle and returns true when it used the key.
/// </summary>
public interface ICommandContextPage
{
    Func<object?, object?, bool> Commands { get; }
}
