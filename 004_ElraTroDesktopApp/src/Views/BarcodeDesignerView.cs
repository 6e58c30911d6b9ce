/*
 * Builds a two-tab screen in code: a header row of toggle buttons above a panel that stacks two
 * content hosts, with only one visible at a time. The view follows its DataContext and subscribes
 * to the view model's property changes. Every change, tab click or attach runs Sync, which places
 * the Design and Assign hosts and sets visibility and checked state from SelectedTab.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// Barcode Label Designer (Utilities ▸ Barcode ▸ Barcode Designer) — two grouped tabs, one screen per job:
/// a tab switcher for Design and Assign &amp; printer. Each tab's body is filled once from
/// the VM's cached hosts, so switching tabs doesn't rebuild anything.
/// </summary>
public sealed class BarcodeDesignerView : UserControl
{
    private BarcodeDesignerViewModel? _vm;
    /// <summary>
    /// Tab order matters: index i pairs with _bodies[i], and in Sync index 0 is Design and index 1
    /// is Assign.
    /// </summary>
    private readonly Avalonia.Controls.Primitives.ToggleButton[] _tabs =
    [
        Tab("Design label", "Start from a sample or a saved label, change it and save it with a name (label size, labels across and sheet / roll are in Page set-up)"),
        Tab("Assign & printer", "Which saved label Print Barcodes uses, and this PC's label printer"),
    ];
    private readonly ContentControl[] _bodies = [Body(), Body()];

    public BarcodeDesignerView()
    {
        // The tab switcher above the page.
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Avalonia.Thickness(24, 10, 24, 0) };
        header.Children.Add(new TextBlock { Text = "Barcode Label Designer", FontSize = 15, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 12, 0) });
        for (int i = 0; i < _tabs.Length; i++)
        {
            // Each click handler captures its own copy of the index rather than the shared loop
            // variable.
            int index = i;
            // With a view model, Sync resets IsChecked from SelectedTab, so clicking the
            // already-selected tab leaves it checked.
            _tabs[i].Click += (_, _) => { if (_vm is not null) _vm.SelectedTab = index; Sync(); };
            header.Children.Add(_tabs[i]);
        }
        header.Children.Add(new TextBlock { Text = "Print labels: Utilities › Barcode › Print Barcodes.", FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#6B7A90")), VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(12, 0, 0, 0) });

        // A plain Panel overlays both bodies in the same space, and IsVisible decides which one
        // shows.
        var stack = new Panel();
        foreach (var b in _bodies) stack.Children.Add(b);

        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        // The DockPanel's last child fills the space left under the header.
        root.Children.Add(stack);
        Content = root;

        DataContextChanged += (_, _) => Attach(DataContext as BarcodeDesignerViewModel);
    }

    private static ContentControl Body() => new ContentControl
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch,
        IsVisible = false,
    };

    private static Avalonia.Controls.Primitives.ToggleButton Tab(string text, string tip)
    {
        var tab = new Avalonia.Controls.Primitives.ToggleButton
        {
            Content = text,
            Padding = new Avalonia.Thickness(14, 6),
            FontWeight = FontWeight.SemiBold,
        };
        ToolTip.SetTip(tab, tip);
        return tab;
    }

    private void Attach(BarcodeDesignerViewModel? vm)
    {
        // Unsubscribes from the previous view model first, so the old one stops driving this view.
        if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
        _vm = vm;
        if (vm is null) return;
        vm.PropertyChanged += OnVmChanged;
        Sync();
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Sync();

    /// <summary>Drops each tab's host into its body (lazy, once) and shows the selected one.</summary>
    private void Sync()
    {
        if (_vm is null) return;
        object?[] contents = [_vm.Design, _vm.Assign];
        for (int i = 0; i < _bodies.Length; i++)
        {
            // Null hosts are skipped and keep any earlier content. A host is assigned only when
            // the reference differs, so changing SelectedTab from 0 to 1 just flips visibility and
            // checks.
            if (contents[i] is not null && !ReferenceEquals(_bodies[i].Content, contents[i]))
                _bodies[i].Content = contents[i];
            // If SelectedTab is outside 0..1, no body shows and no tab is checked.
            _bodies[i].IsVisible = _vm.SelectedTab == i;
            _tabs[i].IsChecked = _vm.SelectedTab == i;
        }
    }
}
