using Renbelia.Cloud;
using Renbelia.Desktop.Services;

namespace Renbelia.Desktop.ViewModels;

/// <summary>
/// A page with a command that Enter runs (MainWindow.OnKeyDown): <see cref="Commands"/> is handed the
/// shell's user (the signed-in account) and vehicle (the selected source) and returns true when it used the key.
/// </summary>
public interface ICommandContextPage
{
    Func<AccountSession?, VehicleSource?, bool> Commands { get; }
}
