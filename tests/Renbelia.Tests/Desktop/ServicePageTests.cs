using System.Collections.Concurrent;
using Renbelia.Core;
using Renbelia.Desktop.Services;
using Renbelia.Desktop.ViewModels;
using Renbelia.Services;
using Xunit;

namespace Renbelia.Tests.Desktop;

/// <summary>
/// The Service page on the demo vehicle, joined to a ScanSession the way MainViewModel joins them:
/// each routine runs through the session (BuildRoutineViewModel) and every conditions push refreshes
/// the page (OnConditionsUpdated, queued here in place of the UI-thread post).
/// </summary>
public sealed class ServicePageTests
{
    private sealed class DemoService : IDisposable
    {
        private readonly ConcurrentQueue<VehicleConditions> _posted = new();

        public ScanSession Session { get; }
        public ServicePageViewModel Page { get; } = new();
        public ServiceRoutineViewModel Clear => Page.Routines[0];
        public ServiceRoutineViewModel Regeneration => Page.Routines[1];

        public DemoService()
        {
            Session = new ScanSession(new VehicleSource
            {
                Name = "Demo vehicle (simulated)", Detail = "", Kind = VehicleSourceKind.Demo, Protocol = VehicleProtocol.J1939,
            });
            Page.SetRoutines([Routine(new ClearFaultCodesRoutine()), Routine(new ForcedRegenerationRoutine())]);
            Session.ConditionsUpdated += _posted.Enqueue;
            Session.Start();
            Page.IsConnected = true;

            // Pumped until every signal both interlocks read has been seen: no row reads "not seen".
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < deadline
                   && Page.Routines.Any(r => r.Preconditions.Count == 0 || r.Preconditions.Any(p => p.Unknown)))
            {
                if (_posted.TryDequeue(out var conditions)) Page.Refresh(conditions);
                else Thread.Sleep(20);
            }
        }

        private ServiceRoutineViewModel Routine(ServiceRoutine routine) =>
            new(routine, (r, confirm) => Session.RunService(r, (_, _, _) => confirm));

        public void Dispose() => Session.Dispose();
    }

    [Fact]
    public void Demo_page_shows_both_routines_live_and_regeneration_refuses_on_the_lit_red_stop_lamp()
    {
        using var demo = new DemoService();

        Assert.True(demo.Clear.IsConnected);
        Assert.Equal(["Vehicle stopped", "Park brake applied"], demo.Clear.Preconditions.Select(p => p.Requirement));
        Assert.Equal(["0.0 km/h", "applied"], demo.Clear.Preconditions.Select(p => p.Observed));
        Assert.True(demo.Clear.AllSatisfied);

        // The demo engine's DM1 lights the red stop lamp (its DM2/DM6 lamp bytes read off and must not
        // clear it); everything else regeneration needs is met.
        var regeneration = demo.Regeneration;
        Assert.Equal(6, regeneration.Preconditions.Count);
        var lamp = Assert.Single(regeneration.Preconditions, p => !p.Satisfied);
        Assert.Equal(("Red stop lamp off", "lit", "✕"), (lamp.Requirement, lamp.Observed, lamp.Glyph));

        regeneration.BeginCommand.Execute(null);
        Assert.False(regeneration.AwaitingConfirmation);
        Assert.Equal("Safety preconditions are not satisfied.", regeneration.Outcome);

        // The session's own interlock, judged on its latest conditions, refuses the same way.
        var refused = demo.Session.RunService(new ForcedRegenerationRoutine(), (_, _, _) => true);
        Assert.Equal(ServiceOutcome.BlockedByInterlock, refused.Outcome);
        Assert.Contains("NOT MET: Red stop lamp off (observed lit)", refused.Message);
        Assert.Equal(["interlock"], demo.Session.Audit.Entries.Select(e => e.Kind));
    }

    [Fact]
    public void Clear_fault_codes_asks_first_then_completes_with_its_frames_in_the_session_audit_log()
    {
        using var demo = new DemoService();
        var clear = demo.Clear;

        clear.BeginCommand.Execute(null);
        Assert.True(clear.AwaitingConfirmation);
        clear.CancelCommand.Execute(null);
        Assert.False(clear.AwaitingConfirmation);
        Assert.Empty(demo.Session.Audit.Entries);

        clear.BeginCommand.Execute(null);
        clear.ConfirmCommand.Execute(null);

        Assert.False(clear.AwaitingConfirmation);
        Assert.StartsWith("Clear requests sent (DM11, DM3).", clear.Outcome);
        var log = demo.Session.Audit.Entries;
        Assert.Equal(["interlock", "operator-confirmed", "transmit", "transmit", "finished"], log.Select(e => e.Kind));
        Assert.Equal(["00EA0006FAFFD3FE00", "00EA0006FAFFCCFE00"],
                     log.Where(e => e.Frame is not null).Select(e => Convert.ToHexString(e.Frame!)));
        // Stamped with the demo bus clock.
        Assert.All(log, e => Assert.True(e.Micros > 0));
    }

    [Fact]
    public void Without_a_connection_the_routine_says_not_connected()
    {
        var shell = new MainViewModel();
        try
        {
            var page = shell.ServicePage;
            Assert.Equal(["Clear fault codes", "Forced regeneration"], page.Routines.Select(r => r.Name));

            // The page as a disconnect leaves it: the last conditions met, no session behind them.
            page.Refresh(new VehicleConditions { VehicleSpeedKph = 0, ParkBrakeApplied = true });
            var clear = page.Routines[0];
            Assert.False(clear.IsConnected);
            clear.BeginCommand.Execute(null);
            clear.ConfirmCommand.Execute(null);

            Assert.Equal("Not connected.", clear.Outcome);
        }
        finally
        {
            shell.Shutdown();
        }
    }
}
