using CommunityToolkit.Mvvm.ComponentModel;

namespace Renbelia.Desktop.ViewModels;

/// <summary>One workspace tab: a rail page, headed by its title. While the tab is active the rail moves it.</summary>
public sealed partial class WorkspaceTab : ObservableObject
{
    public WorkspaceTab(NavigationItem page) => Page = page;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Header))]
    public partial NavigationItem Page { get; set; }

    public string Header => Page.Title;
}
