using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Renbelia.Desktop.ViewModels;

namespace Renbelia.Desktop.Views;

public partial class MainWindow : Window
{
}
