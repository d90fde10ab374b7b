/*
 * Base for pages, each reporting the NavigationTarget it stands for.
 */
namespace Renbelia.Desktop.ViewModels;

public abstract class PageViewModel : ViewModelBase
{
    public abstract NavigationTarget Target { get; }
}
