/*
 * Opens the account movement analysis view in a new window bound to the given view model, sized
 * from the active window when one exists. Event handlers carry close requests, unhandled key
 * presses and title changes between the view model and the window. Loading starts before the
 * window appears. With an owner, it is awaited after the modal dialog closes; without one, it is
 * awaited as soon as the window is shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.ViewModels;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// Account Movement Analysis shown in its own window, backed by the given view model.
/// </summary>
public static class AccountMovementAnalysisWindow
{
    public static async Task ShowAsync(
        AccountMovementAnalysisViewModel vm,
        DateTimeOffset from,
        DateTimeOffset to,
        Guid? ledgerId,
        Guid? accountGroupId)
    {
        // Picks the active window, then the main window; stays null outside a classic desktop
        // lifetime, and the window then opens non-modally.
        var owner = (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
            ?.Windows
            .LastOrDefault(x => x.IsActive)
            ?? (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;

        var window = new Window
        {
            Title = "Account Movement Analysis",
            Width = 1280,
            Height = 800,
            MinWidth = 900,
            MinHeight = 520,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Application.Current?.TryGetResource("SurfaceSoft", null, out var background) == true && background is IBrush brush
                ? brush
                : new SolidColorBrush(Color.Parse("#F4F6F9")),
            Content = new AccountMovementAnalysisView
            {
                DataContext = vm,
                Margin = new Thickness(12, 10)
            }
        };

        if (owner?.Bounds is { Width: > 0, Height: > 0 } ownerBounds)
        {
            // A 1920-wide owner gives min(1600, 1766.4) = 1600; an 800-wide owner gives 736,
            // raised to MinWidth 900. Height has no upper cap.
            window.Width = Math.Max(window.MinWidth, Math.Min(1600, ownerBounds.Width * 0.92));
            window.Height = Math.Max(window.MinHeight, ownerBounds.Height * 0.90);
        }

        vm.RequestClose += () => window.Close();
        window.KeyDown += (_, e) =>
        {
            // Keys already consumed by a child control are not passed on.
            if (e.Handled)
            {
                return;
            }

            // Lets the view model leave keys alone while the user is typing.
            var textBoxFocused = window.FocusManager?.GetFocusedElement() is TextBox;
            if (vm.HandleKey(e.Key, e.KeyModifiers, textBoxFocused))
            {
                e.Handled = true;
            }
        };
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AccountMovementAnalysisViewModel.Title))
            {
                window.Title = vm.Title;
            }
        };

        // Any exception from loading surfaces only at the final await.
        var load = vm.BeginAsync(from, to, ledgerId, accountGroupId);
        if (owner is not null)
        {
            await window.ShowDialog(owner);
        }
        else
        {
            window.Show();
        }

        await load;
    }
}
