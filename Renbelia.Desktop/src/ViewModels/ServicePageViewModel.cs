/*
 * Presents each service routine with its safety preconditions and a two-step start. The page's
 * Refresh copies the connection flag into every routine and rebuilds its precondition rows from
 * the current vehicle conditions; Begin only arms confirmation when all are satisfied, and Confirm
 * then hands the routine to the run delegate supplied at construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Renbelia.Services;

namespace Renbelia.Desktop.ViewModels {
    /// <summary>One safety precondition, as a row a human can read against the vehicle.</summary>
    public sealed class InterlockRowViewModel {
        private readonly InterlockCheck _check;

        public InterlockRowViewModel(InterlockCheck check) { _check = check; }

        public string Requirement => _check.Requirement;
        public string Observed => _check.Observed;
        public bool Satisfied => _check.Satisfied;
        public bool Unknown => _check.Unknown;

        /// <summary>
        /// Satisfied wins over Unknown: a check that is unsatisfied and unknown shows "?", and only
        /// one that is neither shows "✕".
        /// </summary>
        public string Glyph => _check.Satisfied ? "✓" : _check.Unknown ? "?" : "✕";
    }

    public sealed partial class ServiceRoutineViewModel : ViewModelBase {
        private readonly ServiceRoutine _routine;
        private readonly Func<ServiceRoutine, bool, ServiceResult> _run;

        public ServiceRoutineViewModel(ServiceRoutine routine, Func<ServiceRoutine, bool, ServiceResult> run) {
            _routine = routine;
            _run = run;
        }

        public string Name => _routine.Name;
        public string Description => _routine.Description;

        public ObservableCollection<InterlockRowViewModel> Preconditions { get; } = new();

        [ObservableProperty]
        private bool allSatisfied;

        [ObservableProperty]
        private bool awaitingConfirmation;

        [ObservableProperty]
        private string? outcome;

        [ObservableProperty]
        private bool isConnected;

        public void RefreshPreconditions(VehicleConditions conditions) {
            var result = _routine.PreviewInterlock(conditions);
            Preconditions.Clear();
            foreach (var check in result.Checks) Preconditions.Add(new InterlockRowViewModel(check));
            AllSatisfied = result.AllSatisfied;
            // Dropping a pending confirmation here means a check that fails after Begin hides the
            // confirm step.
            if (!AllSatisfied) AwaitingConfirmation = false;
        }

        [RelayCommand]
        private void Begin() {
            // The previous outcome is cleared first so a fresh attempt never shows an older run's
            // message.
            Outcome = null;
            if (!AllSatisfied) {
                Outcome = "Safety preconditions are not satisfied.";
                AwaitingConfirmation = false;
                return;
            }
            AwaitingConfirmation = true;
        }

        [RelayCommand]
        private void Confirm() {
            // Preconditions are not rechecked here; this relies on Begin and RefreshPreconditions
            // having controlled AwaitingConfirmation.
            var result = _run(_routine, true);
            Outcome = result.Message;
            AwaitingConfirmation = false;
        }

        [RelayCommand]
        private void Cancel() {
            AwaitingConfirmation = false;
            Outcome = null;
        }
    }

    public sealed partial class ServicePageViewModel : PageViewModel {
        public override NavigationTarget Target => NavigationTarget.Service;

        public ObservableCollection<ServiceRoutineViewModel> Routines { get; } = new();

        [ObservableProperty]
        private bool isConnected;

        /// <summary>
        /// Replaces the whole list; existing routine view models are dropped, not merged.
        /// </summary>
        public void SetRoutines(IEnumerable<ServiceRoutineViewModel> routines) {
            Routines.Clear();
            foreach (var routine in routines) Routines.Add(routine);
        }

        public void Refresh(VehicleConditions conditions) {
            foreach (var routine in Routines) {
                // The flag is copied before the rebuild so each routine sees the page's current
                // connection state.
                routine.IsConnected = IsConnected;
                routine.RefreshPreconditions(conditions);
            }
        }
    }
}
