namespace Renbelia.Desktop.ViewModels;

/// <summary>The pages of the navigation rail, in rail order, numbered by their slot (Ctrl+1 is the first).</summary>
public enum NavigationTarget
{
    VehicleScan = 1,
    VehicleInfo,
    FaultCodes,
    LiveData,
    Aftertreatment,
    Service,
    Calibration,
    Reports,
    Account,
}
