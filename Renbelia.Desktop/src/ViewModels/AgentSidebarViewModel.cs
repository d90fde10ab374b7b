/*
 * Runs a chat sidebar: the constructor restores the saved model choice and seeds a greeting, and
 * Send passes the whole transcript plus an optional vehicle-context string to the agent service,
 * then appends its reply. Model changes and saved keys go to the shared config, and each is
 * followed by a re-check of whether the key field should show.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Renbelia.Agent;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Renbelia.Desktop.ViewModels;

/// <summary>Achilles — the agentic AI chatbot sidebar.</summary>
public sealed partial class AgentSidebarViewModel : ViewModelBase
{
    private readonly AgentConfig _config;
    private readonly AgentService _service;

    /// <summary>Provides a vehicle-context summary for grounding.</summary>
    public System.Func<string>? VehicleContextProvider { get; set; }

    public ObservableCollection<AgentMessageViewModel> Messages { get; } = new();
    public ObservableCollection<AgentModel> Models { get; } = new(AgentCatalog.Models);

    [ObservableProperty] private bool isOpen;
    [ObservableProperty] private AgentModel selectedModel;
    [ObservableProperty] private string input = "";
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string apiKeyInput = "";
    [ObservableProperty] private bool showKeyField;
    [ObservableProperty] private string placeholder = "Ask Achilles about this vehicle…";

    public AgentSidebarViewModel()
    {
        _config = AgentConfig.Load();
        _service = new AgentService(_config);
        // Assigning through the generated setter also runs OnSelectedModelChanged, which saves the
        // config again.
        SelectedModel = AgentCatalog.Models.FirstOrDefault(m => m.Id == _config.SelectedModelId)
                        ?? AgentCatalog.Default;
        UpdateKeyState();
        Messages.Add(new AgentMessageViewModel(
            "assistant",
            "I'm Achilles, your diagnostic co-pilot. Connect a vehicle and ask me about its faults, live data, aftertreatment, or a repair plan. Pick a model above; Local works with no key."));
    }

    [RelayCommand]
    private void Toggle() => IsOpen = !IsOpen;

    /// <summary>
    /// The field shows only when the model needs a key and no key is stored for its provider.
    /// </summary>
    private void UpdateKeyState() => ShowKeyField = SelectedModel.NeedsKey && !_config.HasKey(SelectedModel.Provider);

    [RelayCommand]
    private void SaveKey()
    {
        // Blank or whitespace input is ignored, so no empty key is stored.
        if (string.IsNullOrWhiteSpace(ApiKeyInput)) return;
        _config.SetKey(SelectedModel.Provider, ApiKeyInput);
        _config.Save();
        ApiKeyInput = "";
        UpdateKeyState();
    }

    [RelayCommand]
    private async Task Send()
    {
        var text = Input.Trim();
        // The IsBusy check stops a second send while a reply is pending.
        if (text.Length == 0 || IsBusy) return;
        Input = "";
        Messages.Add(new AgentMessageViewModel("user", text));

        // Built after adding the user's text, so the history includes it and the greeting; any
        // non-user entry is sent as "assistant".
        var history = Messages.Select(m => new ChatMessage(m.IsUser ? "user" : "assistant", m.Content)).ToList();
        var context = VehicleContextProvider?.Invoke() ?? "";
        IsBusy = true;
        try
        {
            var reply = await _service.AskAsync(SelectedModel, context, history);
            Messages.Add(new AgentMessageViewModel("assistant", reply));
        }
        finally
        {
            // Runs even if AskAsync throws; then no reply is added and the exception propagates.
            IsBusy = false;
        }
    }

    partial void OnSelectedModelChanged(AgentModel value)
    {
        _config.SelectedModelId = value.Id;
        _config.Save();
        UpdateKeyState();
    }
}
