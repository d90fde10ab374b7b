/*
 * Holds one sidebar entry: a fixed title, description and target, an observable badge with its
 * severity, and an icon name derived from the target.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using Renbelia.Desktop.Services;

namespace Renbelia.Desktop.ViewModels;

public sealed partial class NavigationItem : ObservableObject
{
    /// <summary>
    /// No badge by default; the generated Badge property raises change notifications when it is
    /// set.
    /// </summary>
    [ObservableProperty]
    private string? badge;

    [ObservableProperty]
    private FaultSeverity badgeSeverity = FaultSeverity.Warning;

    public NavigationItem(string title, string description, NavigationTarget target)
    {
        Title = title;
        Description = description;
        Target = target;
    }

    public string Title { get; }

    public string Description { get; }

    public NavigationTarget Target { get; }

    /// <summary>
    /// Reading Icon for a target with no case here throws NotSupportedException, so each new
    /// NavigationTarget value needs a case.
    /// </summary>
    public string Icon => Target switch
    {
        NavigationTarget.VehicleScan => "IconScan",
        NavigationTarget.VehicleInfo => "IconVehicle",
        NavigationTarget.FaultCodes => "IconFaults",
        NavigationTarget.LiveData => "IconLive",
        NavigationTarget.Aftertreatment => "IconAftertreatment",
        NavigationTarget.Service => "IconService",
        NavigationTarget.Calibration => "IconCalibration",
        NavigationTarget.Reports => "IconReports",
        NavigationTarget.Account => "IconAccount",
        _ => throw new NotSupportedException($"No icon is defined for {Target}.")
    };
}
