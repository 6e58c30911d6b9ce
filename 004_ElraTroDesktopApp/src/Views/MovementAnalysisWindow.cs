/*
 * Shows the movement analysis view in its own window bound to the given view model, sized from the
 * active or main window, and wires the view model's close, open-item, title and key handling to
 * that window. Loading starts before the window appears, so data fetches while it is visible; with
 * an owner the call returns after the dialog closes and the load finishes, otherwise it waits only
 * for the load.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// Hareket Analizi'ni tam pencerede açan yardımcı.
/// </summary>
public static class MovementAnalysisWindow
{
    public static async System.Threading.Tasks.Task ShowAsync(
        MovementAnalysisViewModel vm,
        DateTimeOffset from,
        DateTimeOffset to,
        Guid? stockItemId,
        Guid? stockGroupId,
        Action<Guid>? openItem = null,
        Guid? stockCategoryId = null)
    {
        // Prefers the currently active window and falls back to the main window; stays null
        // outside a classic desktop lifetime.
        var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
            ?.Windows.LastOrDefault(x => x.IsActive)
            ?? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

        // The background falls back to a fixed colour when the resource is missing or is not a
        // brush.
        var win = new Window
        {
            Title = "Movement Analysis",
            Width = 1280,
            Height = 800,
            MinWidth = 900,
            MinHeight = 520,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Application.Current?.TryGetResource(
                             "SurfaceSoft", null, out var surface) == true
                         && surface is IBrush sb ? sb : new SolidColorBrush(Color.Parse("#F4F6F9")),
            Content = new MovementAnalysisView
            {
                DataContext = vm,
                Margin = new Thickness(12, 10),
            },
        };

        if (owner != null)
        {
            var bounds = owner.Bounds;
            // Zero-sized bounds skip resizing and keep 1280x800.
            if (bounds.Width > 0 && bounds.Height > 0)
            {
                // Example: an owner 1000 wide gives 920, while 2000 wide gives 1840, capped to
                // 1600; height has no cap, only the 520 floor.
                win.Width = Math.Max(win.MinWidth, Math.Min(1600, bounds.Width * 0.92));
                win.Height = Math.Max(win.MinHeight, bounds.Height * 0.90);
            }
        }

        // VM içinden pencereyi kapat / seçili kartı aç
        vm.RequestClose += () => win.Close();
        if (openItem != null)
            vm.RequestOpenItem += id =>
            {
                // The window closes before the callback runs, so the opened item does not appear
                // under this window.
                win.Close();
                openItem(id);
            };

        // Esc kısayolu yalnız pencerede; TextBox düzenlenirken Esc odak davranışını bozmasın.
        win.KeyDown += (_, e) =>
        {
            // Keys a control already consumed are ignored.
            if (e.Handled) return;
            var textEditing = win.FocusManager?.GetFocusedElement() is TextBox;
            if (vm.HandleKey(e.Key, e.KeyModifiers, textEditing))
                e.Handled = true;
        };

        // Title yenilendiğinde pencere başlığı da güncellensin.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MovementAnalysisViewModel.Title))
                win.Title = vm.Title;
        };

        // Not awaited here, so loading overlaps showing the window.
        var load = vm.BeginAsync(from, to, stockItemId, stockGroupId, stockCategoryId);

        if (owner != null)
            await win.ShowDialog(owner);
        else
            win.Show();

        // Awaiting after the window is shown passes any load exception to the caller.
        await load;
    }
}
