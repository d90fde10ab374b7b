using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Renbelia.Agent;
using Renbelia.Desktop.ViewModels;
using QuestPDF.Infrastructure;

namespace Renbelia.Desktop.Views;

/// <summary>The application window. All content is hosted by <see cref="MainViewModel"/>.</summary>
public partial class MainWindow : Window
{
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Claim the taskbar/alt-tab presence explicitly.
        WindowState = WindowState.Normal;
        Activate();
        // Runs after centring so a saved position overrides the centred one; with no saved state
        // the centred position stays. It waits for the opening: the shell view model is set after
        // the constructor, and the start-up centring comes with the showing.
        TryRestorePlacement();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Saved while the window is still on screen: once closed it has no position to read.
        ViewModel?.SaveWindowState(new WindowPlacement(ClientSize.Width, ClientSize.Height, Position.X, Position.Y, WindowState.ToString()));
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        try
        {
            // Stop every background process, including a running flash.
            ViewModel?.Shutdown();
        }
        catch { /* Closing never blocks on simulator shutdown. */ }
        // The base call stays outside the try, so it runs even if shutting down throws.
        base.OnClosed(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // A key already handled by a child control skips every shortcut here.
        if (e.Handled)
        {
            base.OnKeyDown(e);
            return;
        }

        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        // Escape is marked handled only when the shell uses it; otherwise it falls through to the
        // other shortcuts and the base handler.
        if (e.Key is Key.Escape && ViewModel is MainViewModel s && s.HandleEscape())
        {
            e.Handled = true;
            base.OnKeyDown(e);
            return;
        }

        // J toggles the jump view with or without modifiers, and it does not reach the base
        // handler. In a text box it stays a letter: marked handled here it would never be typed.
        if (e.Key == Key.J && e.Source is not TextBox && ViewModel is MainViewModel js)
        {
            js.ToggleJumpCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Ctrl+W closes the current tab, or the window if none is open.
        if (e.Key == Key.W
            && e.KeyModifiers.HasFlag(KeyModifiers.Control)
            && ViewModel is MainViewModel sw)
        {
            // With no closable tab, Ctrl+W closes the window, which runs the shutdown in OnClosed.
            if (sw.CloseCurrentTabCommand.CanExecute(null))
            {
                sw.CloseCurrentTabCommand.Execute(null);
                e.Handled = true;
                return;
            }
            Close();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.H
            && e.KeyModifiers.HasFlag(KeyModifiers.Control)
            && ViewModel is MainViewModel ss)
        {
            ss.NavigateCommand.Execute(NavigationTarget.Reports);
            e.Handled = true;
            return;
        }

        // Alt+Left / Alt+Right step through the tabs. Ctrl+Tab / Ctrl+Shift+Tab
        // are reserved by the platform, so Achilles uses Alt instead.
        if ((e.Key == Key.Left || e.Key == Key.Right)
            && e.KeyModifiers.HasFlag(KeyModifiers.Alt)
            && ViewModel is MainViewModel st)
        {
            if (e.Key == Key.Left) st.ActivatePreviousTabCommand.Execute(null);
            else st.ActivateNextTabCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Ctrl+number focuses a tab; Ctrl+Shift+number opens a new one. Two
        // shortcuts for a tab otherwise means "the same shortcut does something else".
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && ViewModel is MainViewModel sn
            && TryPageTarget(e.Key, out var target))
        {
            // Shift was read before any branch, so Ctrl+Shift+number reaches this point with the
            // same key as Ctrl+number.
            if (shift) sn.NewTabCommand.Execute(target);
            else sn.NavigateCommand.Execute(TargetForSlot((int)target));
            e.Handled = true;
            return;
        }

        // Enter is handled only if the current page's commands report that they used it; otherwise
        // the base handler gets the key.
        if (e.Key == Key.Enter && ViewModel is MainViewModel ctx && ctx.CurrentPage is ICommandContextPage page)
        {
            if (page.Commands.Invoke(ctx.User, ctx.SelectedSource))
            {
                e.Handled = true;
                return;
            }
        }

        base.OnKeyDown(e);
    }

    /// <summary>The numbered tabs, mirrored on screen and on the keyboard.</summary>
    private static NavigationTarget? TargetForSlot(int slot) => slot switch
    {
        1 => NavigationTarget.VehicleScan,
        2 => NavigationTarget.VehicleInfo,
        3 => NavigationTarget.FaultCodes,
        4 => NavigationTarget.LiveData,
        5 => NavigationTarget.Aftertreatment,
        6 => NavigationTarget.Service,
        7 => NavigationTarget.Calibration,
        8 => NavigationTarget.Reports,
        _ => null
    };

    private static bool TryPageTarget(Key key, out NavigationTarget target)
    {
        target = key switch
        {
            Key.D1 => NavigationTarget.VehicleScan,
            Key.D2 => NavigationTarget.VehicleInfo,
            Key.D3 => NavigationTarget.FaultCodes,
            Key.D4 => NavigationTarget.LiveData,
            Key.D5 => NavigationTarget.Aftertreatment,
            Key.D6 => NavigationTarget.Service,
            Key.D7 => NavigationTarget.Calibration,
            Key.D8 => NavigationTarget.Reports,
            _ => default
        };
        // Only D1 through D8 count as page keys; for any other key the target is the default value
        // and must not be used.
        return key >= Key.D1 && key <= Key.D8;
    }

    /// <summary>Center the window on the primary screen if no saved placement exists.</summary>
    private void TryCenterOnScreen()
    {
        try
        {
            var screens = Screens;
            if (screens?.Primary is null) return;

            var area = screens.Primary.WorkingArea;
            var size = ClientSize;

            var x = area.X + (area.Width - size.Width) / 2;
            var y = area.Y + (area.Height - size.Height) / 2;
            // Centring uses the client size known at construction, before any saved size is
            // applied. Example: a 1920×1040 working area at 0,0 with a 1200×800 window gives
            // 360,120.
            Position = new PixelPoint((int)x, (int)y);
        }
        catch { /* Graceful baseline. */ }
    }

    /// <summary>
    /// Restore the user's last window placement. Looks up the persisted state via shell view model and
    /// applies <see cref="WindowState"/>, <see cref="Width"/>, <see cref="Height"/>, and position
    /// when the machine's screens still contain the saved coordinate.
    /// </summary>
    private void TryRestorePlacement()
    {
        try
        {
            if (ViewModel is not MainViewModel shell)
            {
                return;
            }

            var state = shell.RestoreWindowState();
            if (state is null)
            {
                return;
            }

            // A missing saved dimension keeps the size from the XAML.
            Width = state.Width ?? Width;
            Height = state.Height ?? Height;

            var screens = Screens;
            if (screens is null)
            {
                return;
            }

            // Without both coordinates the primary screen's working area is used, and only the
            // size is restored.
            var targetScreen = state.X.HasValue && state.Y.HasValue
                ? screens.ScreenFromPoint(new PixelPoint(state.X.Value, state.Y.Value))
                : screens.Primary;

            // A saved point on a screen that is gone falls back to the primary screen's working
            // area.
            var screenWorking = targetScreen?.WorkingArea ?? screens.Primary?.WorkingArea;
            if (screenWorking is null)
            {
                return;
            }
            var area = screenWorking.Value;

            // An unparseable or empty saved value keeps the current state rather than failing the
            // restore.
            WindowState = Enum.TryParse<WindowState>(state.Platform, ignoreCase: true, out var parsedState) ? parsedState : WindowState;

            if (state.X.HasValue && state.Y.HasValue)
            {
                // The clamp keeps at least half the window inside the working area. Example: with
                // a 1920-wide area at 0 and a 1000-wide window, X is held between 0 and 1420.
                Position = new PixelPoint(
                    Math.Clamp(state.X.Value, area.X, (int)(area.Right - Width / 2)),
                    Math.Clamp(state.Y.Value, area.Y, (int)(area.Bottom - Height / 2)));
            }
        }
        catch { /* Never block a window just because the persisted value is off-screen. */ }
    }
}
