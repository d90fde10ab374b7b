/*
 * Drives MainViewModel's commands the way the window's keys reach them: opening, cycling and
 * closing tabs, Ctrl+digit page slots, Escape, the J jump view, and saving and restoring the
 * window placement. The Ctrl+digit test calls MainWindow's two private static key helpers through
 * reflection and sends their result to NavigateCommand, so the key-to-page mapping is checked
 * without opening a window. Each test works on the one shell held in the field and shuts it down
 * in Dispose.
 */
using System.Reflection;
using Avalonia.Input;
using Renbelia.Desktop.ViewModels;
using Renbelia.Desktop.Views;
using Xunit;

namespace Renbelia.Tests.Desktop;

/// <summary>The window's keys as MainWindow.OnKeyDown hands them to the shell view model.</summary>
public sealed class ShellTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test starts from a fresh shell
    /// with no tabs open.
    /// </summary>
    private readonly MainViewModel _shell = new();

    public void Dispose() => _shell.Shutdown();

    [Fact]
    public void Tabs_open_beside_the_current_page_step_round_and_close()
    {
        var close = _shell.CloseCurrentTabCommand;
        Assert.False(close.CanExecute(null)); // no tab: Ctrl+W closes the window instead

        // With no tab open, Navigate leaves a single "Fault Codes" tab; NewTab then adds "Live
        // Data" after it and makes it current.
        _shell.NavigateCommand.Execute(NavigationTarget.FaultCodes);
        _shell.NewTabCommand.Execute(NavigationTarget.LiveData);
        Assert.Equal(["Fault Codes", "Live Data"], _shell.Workspaces.Select(t => t.Header));
        Assert.Same(_shell.LivePage, _shell.CurrentPage);
        Assert.True(close.CanExecute(null));

        _shell.ActivateNextTabCommand.Execute(null); // past the last comes the first
        Assert.Same(_shell.FaultsPage, _shell.CurrentPage);
        _shell.NavigateCommand.Execute(NavigationTarget.Service); // the rail moves the active tab
        Assert.Equal("Service", _shell.ActiveWorkspace!.Header);
        // The tabs now read Service, Live Data with Service active, so stepping back from the
        // first wraps round to Live Data.
        _shell.ActivatePreviousTabCommand.Execute(null);
        Assert.Same(_shell.LivePage, _shell.CurrentPage);

        // Closing the active Live Data tab makes Service current; the second close empties
        // Workspaces and disables the command again.
        close.Execute(null);
        Assert.Same(_shell.ServicePage, _shell.CurrentPage);
        close.Execute(null);
        Assert.Empty(_shell.Workspaces);
        Assert.False(close.CanExecute(null));
    }

    [Fact]
    public void Ctrl_number_goes_to_the_rail_page_in_that_slot()
    {
        var tryPageTarget = typeof(MainWindow).GetMethod("TryPageTarget", BindingFlags.NonPublic | BindingFlags.Static)!;
        var targetForSlot = typeof(MainWindow).GetMethod("TargetForSlot", BindingFlags.NonPublic | BindingFlags.Static)!;
        for (var slot = 1; slot <= 8; slot++)
        {
            // The second element is the out parameter: Invoke writes TryPageTarget's result back
            // into args[1]. Key.D0 + slot gives D1 to D8.
            object?[] args = [Key.D0 + slot, null];
            Assert.True((bool)tryPageTarget.Invoke(null, args)!);
            // The out value is passed to TargetForSlot as an int, so slot 1 must select
            // Navigation[0], the first rail entry.
            _shell.NavigateCommand.Execute(targetForSlot.Invoke(null, [(int)(NavigationTarget)args[1]!]));
            Assert.Same(_shell.Navigation[slot - 1], _shell.SelectedNavigation);
            Assert.Equal(_shell.Navigation[slot - 1].Target, _shell.CurrentPage!.Target);
        }
        // The key after the eighth slot maps to no page.
        Assert.False((bool)tryPageTarget.Invoke(null, [Key.D9, null])!);
    }

    [Fact]
    public void Escape_closes_the_agent_sidebar_and_is_left_unused_when_it_is_shut()
    {
        _shell.Agent.IsOpen = true;
        // True means Escape was used up; the second call returns false because the sidebar is
        // already shut, leaving the key for other handlers.
        Assert.True(_shell.HandleEscape());
        Assert.False(_shell.Agent.IsOpen);
        Assert.False(_shell.HandleEscape());
    }

    [Fact]
    public void J_opens_the_jump_view_a_chosen_page_is_shown_and_Escape_closes_it_before_the_sidebar()
    {
        _shell.ToggleJumpCommand.Execute(null);
        Assert.True(_shell.IsJumpOpen);
        _shell.JumpCommand.Execute(_shell.Navigation[2]);
        Assert.Same(_shell.FaultsPage, _shell.CurrentPage);
        Assert.False(_shell.IsJumpOpen);

        _shell.Agent.IsOpen = true;
        _shell.ToggleJumpCommand.Execute(null);
        // With both open, one Escape closes only the jump view and leaves the sidebar as it was.
        Assert.True(_shell.HandleEscape());
        Assert.False(_shell.IsJumpOpen);
        Assert.True(_shell.Agent.IsOpen);
    }

    [Fact]
    public void Window_placement_saved_on_close_comes_back_at_the_next_start()
    {
        var dir = Directory.CreateTempSubdirectory("renbelia-shell-").FullName;
        try
        {
            // The sub folder does not exist yet, so the round trip also covers a missing parent
            // folder.
            _shell.WindowStatePath = Path.Combine(dir, "sub", "window.json");
            Assert.Null(_shell.RestoreWindowState()); // first start: the window stays centred
            // The negative position and the Maximized state must come back exactly as saved.
            var placement = new WindowPlacement(1300, 760, 120, -8, "Maximized");
            _shell.SaveWindowState(placement);
            Assert.Equal(placement, _shell.RestoreWindowState());
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
