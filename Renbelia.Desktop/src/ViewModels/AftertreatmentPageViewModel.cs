/*
 * Keeps the aftertreatment page's parameter list in step with decoded live data, showing only
 * snapshots whose system is Aftertreatment, alongside a regeneration status text that falls back
 * to a default when none is given.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Renbelia.Desktop.Services;

namespace Renbelia.Desktop.ViewModels {
    public sealed partial class AftertreatmentPageViewModel : PageViewModel {
        public override NavigationTarget Target => NavigationTarget.Aftertreatment;

        public ObservableCollection<LiveParameterViewModel> Parameters { get; } = new();

        [ObservableProperty]
        private string regenStatus = "Regeneration status not reported";

        [ObservableProperty]
        private bool isEmpty = true;

        public void Apply(IReadOnlyList<LiveParameterSnapshot> snapshots) {
            foreach (var snapshot in snapshots) {
                // The match ignores case, so "AFTERTREATMENT" passes too.
                if (!snapshot.System.Equals("Aftertreatment", StringComparison.OrdinalIgnoreCase)) continue;
                // Rows are matched by SPN, so a repeat snapshot updates its row in place; rows are
                // only removed by Clear.
                var existing = Parameters.FirstOrDefault(x => x.Spn == snapshot.Spn);
                if (existing == null) Parameters.Add(new LiveParameterViewModel(snapshot));
                else existing.Update(snapshot);
            }
            IsEmpty = Parameters.Count == 0;
        }

        public void SetRegenStatus(string? status) {
            // Null, empty or whitespace-only input restores the default.
            RegenStatus = string.IsNullOrWhiteSpace(status) ? "Regeneration status not reported" : status;
        }

        public void Clear() {
            Parameters.Clear();
            RegenStatus = "Regeneration status not reported";
            IsEmpty = true;
        }
    }
}
