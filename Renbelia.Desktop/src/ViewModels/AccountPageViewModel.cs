using System.Threading.Tasks;
using Renbelia.Cloud;
using Renbelia.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Renbelia.Desktop.ViewModels;

/// <summary>The Account tab — the licence card and the link to the Renbelia account.</summary>
public sealed partial class AccountPageViewModel : PageViewModel, ICommandContextPage
{
    private readonly LicenseClient _client = new("renbelia");

    /// <summary>
    /// Loads the stored licence state at construction, so the card is filled before any network
    /// call.
    /// </summary>
    public AccountPageViewModel() => Refresh();

    public override NavigationTarget Target => NavigationTarget.Account;

    /// <summary>Enter activates the key typed into the box; with the box empty the key is not used.</summary>
    public Func<AccountSession?, VehicleSource?, bool> Commands => (_, _) =>
    {
        if (string.IsNullOrWhiteSpace(LicenseKeyInput)) return false;
        ActivateCommand.Execute(null);
        return true;
    };

    /// <summary>A short fingerprint of this machine, shown so it can be matched to a seat.</summary>
    public string Fingerprint =>
        DeviceFingerprint.Current[..12].ToUpperInvariant();

    [ObservableProperty]
    private string licenseKeyInput = "";

    [ObservableProperty]
    private string statusLine = "";

    [ObservableProperty]
    private string message = "";

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isActivated;

    [ObservableProperty]
    private string tier = "";

    [ObservableProperty]
    private string offlineUntil = "";

    [ObservableProperty]
    private string hoursLine = "";

    private void Refresh()
    {
        var state = _client.State;
        IsActivated = state.IsActivated;
        Tier = state.Tier ?? "";
        StatusLine = _client.StatusText;
        OfflineUntil = state.OfflineUntil is { } until
            ? $"Works offline until {until:d MMM yyyy}" : "";
        HoursLine = state.HoursIncluded is { } hours
            ? $"{state.HoursRemaining:0.#} of {hours:0.#} hours remaining this month" : "";
    }

    [RelayCommand]
    private async Task Activate()
    {
        // IsBusy guards against a second activation while one is in progress. An exception from
        // the client leaves IsBusy set.
        if (IsBusy) return;
        IsBusy = true;
        Message = "";
        var result = await _client.ActivateAsync(LicenseKeyInput);
        Message = result.Message;
        // The key is cleared only on success, so a failed key stays in the box for correction.
        if (result.Ok) LicenseKeyInput = "";
        Refresh();
        IsBusy = false;
    }

    /// <summary>Proves the seat is still valid without activating again.</summary>
    [RelayCommand]
    private async Task Validate()
    {
        // There is nothing to validate until this machine holds a licence.
        if (IsBusy || !IsActivated) return;
        IsBusy = true;
        Message = "";
        var result = await _client.ValidateAsync();
        Message = result.Message;
        Refresh();
        IsBusy = false;
    }

    /// <summary>Drops the local licence so the tool can be used on another machine.</summary>
    [RelayCommand]
    private void SignOutOfLicence()
    {
        // This is local only: no request is sent, and the seat stays assigned on the server.
        _client.Deactivate();
        Message = "This machine no longer holds the licence locally. The seat is still "
                + "assigned to it — release it from the dashboard to move it.";
        Refresh();
    }
}
