/*
 * Mirrors every decoded live parameter into one row per SPN and exposes a logging toggle whose
 * work is done by a delegate the shell supplies. Apply adds or updates rows, ToggleLogging calls
 * the delegate and copies its result into the page, and Clear resets rows and logging flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Renbelia.Desktop.Services;

namespace Renbelia.Desktop.ViewModels {
    /// <summary>
    /// Shows whatever was last decoded from the bus. It never initiates requests.
    /// </summary>
    public sealed partial class LiveDataPageViewModel : PageViewModel {
        public override NavigationTarget Target => NavigationTarget.LiveData;

        public ObservableCollection<LiveParameterViewModel> Parameters { get; } = new();

        [ObservableProperty]
        private bool isEmpty = true;

        [ObservableProperty]
        private bool isLogging;

        [ObservableProperty]
        private string? logStatus;

        /// <summary>Wired by the shell: starts/stops the session recorder. Returns whether logging is now on, and a status text.</summary>
        public System.Func<(bool logging, string status)>? ToggleLogger { get; set; }

        public void Apply(IReadOnlyList<LiveParameterSnapshot> snapshots) {
            foreach (var snapshot in snapshots) {
                // Unlike the aftertreatment page there is no system filter; an existing SPN row is
                // updated in place.
                var existing = Parameters.FirstOrDefault(x => x.Spn == snapshot.Spn);
                if (existing == null) Parameters.Add(new LiveParameterViewModel(snapshot));
                else existing.Update(snapshot);
            }
            IsEmpty = Parameters.Count == 0;
            // While logging, each update replaces the status text returned by the toggle with this
            // fixed one.
            if (IsLogging) LogStatus = "Recording…";
        }

        [RelayCommand]
        private void ToggleLogging() {
            // With no delegate wired, the command is a no-op.
            if (ToggleLogger == null) return;
            var (logging, status) = ToggleLogger();
            IsLogging = logging;
            LogStatus = status;
        }

        public void Clear() {
            Parameters.Clear();
            IsEmpty = true;
            IsLogging = false;
            LogStatus = null;
        }
    }
}
