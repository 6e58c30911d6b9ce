/*
 * Builds the Print Designer screen in code: a header row with a title, two toggle-button tabs and
 * a hint sits above a panel in which two content hosts overlap. When the DataContext becomes a
 * PrintDesignerViewModel, Attach subscribes to its PropertyChanged and puts its Profiles into one
 * host. Sync then places the Layouts object into the other host and sets both hosts' visibility
 * and both buttons' checked state from the view model's tab flags. Tab clicks only write
 * SelectedTab (0 or 1) and resync, so the view model, not the buttons, decides which tab is
 * active.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.ViewModels;
using System.ComponentModel;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// Print Designer home: one combined screen, two tabs.
///
///   What the print shows   print profiles: tick what each print shows
///   Draw your own layout  place fields, labels, lines, logos, barcodes or QR codes anywhere
///
/// Which design each document uses lives in Settings › Printer Configuration.
/// </summary>
public sealed class PrintDesignerView : UserControl
{
    private readonly ToggleButton _profilesTab = Tab("What the print shows  ·  print profiles",
        "Tick what each print shows - logo, HSN, GST, UPI QR, bank, party balance and confirmation, POS tax style, payments, footer, terms");
    private readonly ToggleButton _layoutsTab = Tab("Draw your own layout",
        "Place any field, label, line, logo, barcode or QR anywhere, on any paper size");

    private readonly ContentControl _profiles = new() { HorizontalContentAlignment = HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Top };
    private readonly ContentControl _layouts = new() { HorizontalContentAlignment = HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Top };
    private PrintDesignerViewModel? _vm;

    public PrintDesignerView()
    {
        var tabs = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Avalonia.Thickness(24, 10, 24, 0),
            Children =
            {
                new TextBlock { Text = "Print Designer", FontSize = 15, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 12, 0) },
                _profilesTab,
                _layoutsTab,
                new TextBlock { Text = "Which design each document prints with: Settings › Printer Configuration.", FontSize = 11,
                    Foreground = new SolidColorBrush(Color.Parse("#6B7A90")),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(12, 0, 0, 0) }
            }
        };
        // A ToggleButton flips its own IsChecked when clicked, so the explicit Sync resets both
        // buttons from the view model; this keeps a second click on the active tab from unchecking
        // it.
        _profilesTab.Click += (_, _) => { if (_vm is not null) _vm.SelectedTab = 0; Sync(); };
        _layoutsTab.Click += (_, _) => { if (_vm is not null) _vm.SelectedTab = 1; Sync(); };

        // Layout + the profile model overlay the same content area; only one is visible at a time.
        var content = new Panel { Children = { _profiles, _layouts } };

        // The tab row is docked to the top, and the content panel, as the last child, takes the
        // remaining space.
        DockPanel.SetDock(tabs, Dock.Top);
        Content = new DockPanel { Children = { tabs, content } };

        DataContextChanged += (_, _) => Attach(DataContext as PrintDesignerViewModel);
    }

    private static ToggleButton Tab(string text, string tip)
    {
        var b = new ToggleButton { Content = text, Padding = new Avalonia.Thickness(14, 6), FontWeight = FontWeight.SemiBold };
        ToolTip.SetTip(b, tip);
        return b;
    }

    /// <summary>
    /// The old view model is unsubscribed first, so a replaced view model no longer triggers Sync
    /// on this view.
    /// </summary>
    private void Attach(PrintDesignerViewModel? vm)
    {
        if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
        _vm = vm;
        if (vm is null) return;
        vm.PropertyChanged += OnVmChanged;
        _profiles.Content = vm.Profiles;
        Sync();
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two property names trigger a refresh; any other change is ignored here.
        if (e.PropertyName is "SelectedTab" or "Layouts") Sync();
    }

    private void Sync()
    {
        if (_vm is null) return;

        // Layouts may still be null; the host is only reassigned when the object actually differs
        // by reference.
        if (_vm.Layouts is not null && !ReferenceEquals(_layouts.Content, _vm.Layouts))
            _layouts.Content = _vm.Layouts;

        _profiles.IsVisible = _vm.IsProfilesTab;
        _layouts.IsVisible = _vm.IsLayoutsTab;
        _profilesTab.IsChecked = _vm.IsProfilesTab;
        _layoutsTab.IsChecked = _vm.IsLayoutsTab;
    }
}
