/*
 * Common observable base for view models, supplying property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Renbelia.Desktop.ViewModels {
    public abstract class ViewModelBase : ObservableObject {
    }
}
