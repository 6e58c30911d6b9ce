/*
 * Builds the Quick Sales Order screen in code each time the DataContext becomes a
 * QuickSalesOrderViewModel, and clears it for any other DataContext. A header, a loading bar and
 * the party picker are docked at the top. Below them, an add pane on the left holds item search,
 * matches and favourites, and the order pane on the right scrolls. Every control binds by property
 * name to the view model, or, inside a line row, to that line. Clicks and key presses call back
 * into the view model (Pick, PickBest, Remove, the line commit methods), so the view keeps no
 * order state of its own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.Core.Orders;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// Quick Sales Order: party, a flat list of mixed items with their own quantities and rates, a favourites
/// strip, one save producing exactly one Sales Order. UI-only.
/// </summary>
public sealed class QuickSalesOrderView : UserControl
{
    /// <summary>
    /// These are expression-bodied properties, so each read creates a new brush instead of sharing
    /// one instance.
    /// </summary>
    private static IBrush Muted => new SolidColorBrush(Color.Parse("#6B7A90"));
    private static IBrush Bad => new SolidColorBrush(Color.Parse("#C62828"));
    private static IBrush Good => new SolidColorBrush(Color.Parse("#2E7D32"));

    /// <summary>
    /// The whole tree is rebuilt on every DataContext change, so bindings and handlers are never
    /// carried over from an earlier view model.
    /// </summary>
    public QuickSalesOrderView() => DataContextChanged += (_, _) => Content = DataContext is QuickSalesOrderViewModel vm ? Build(vm) : null;

    private static Button Btn(string text, bool primary = false)
    {
        var b = new Button { Content = text, Padding = new Thickness(10, 5), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        if (primary) b.Classes.Add("primary");
        return b;
    }

    /// <summary>
    /// Binds a property to a path on the control's inherited DataContext and returns the same
    /// control, so a bound control can be created inline inside initializers.
    /// </summary>
    private static T B<T>(T c, Avalonia.AvaloniaProperty p, string path, BindingMode mode = BindingMode.OneWay) where T : Control
    {
        c.Bind(p, new Binding(path) { Mode = mode });
        return c;
    }

    /// <summary>
    /// Puts a small muted caption above the given control, with right and bottom spacing for use in
    /// wrapping rows.
    /// </summary>
    private static Control Labeled(string label, Control c) => new StackPanel
    {
        Spacing = 2,
        Margin = new Thickness(0, 0, 10, 6),
        Children = { new TextBlock { Text = label, FontSize = 11, Foreground = Muted }, c }
    };

    private Control Build(QuickSalesOrderViewModel vm)
    {
        var head = new StackPanel { Margin = new Thickness(0, 0, 0, 10), Children =
        {
            new TextBlock { Text = "Quick Sales Order", FontSize = 20, FontWeight = FontWeight.Bold },
            new TextBlock { Text = "Party, items and quantities - rates follow the party's price list. Saved as a Sales Order.", Foreground = Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap }
        } };

        // SelectedItem is two-way, so choosing a party writes Party back to the view model.
        var party = B(new ComboBox { Width = 320, ItemsSource = vm.Parties, PlaceholderText = "Choose the party", IsTextSearchEnabled = true }, ComboBox.SelectedItemProperty, nameof(vm.Party), BindingMode.TwoWay);
        var pricing = B(new TextBlock { Foreground = Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center }, TextBlock.TextProperty, nameof(vm.PricingText));
        var partyStrip = new WrapPanel { Children = { Labeled("Party *", party), pricing } };

        // Item search + add
        var query = B(new TextBox { Width = 320, Watermark = "Item name, barcode or alias - Enter adds" }, TextBox.TextProperty, nameof(vm.ItemQuery), BindingMode.TwoWay);
        // Enter adds the best match through PickBest. Marking the event handled stops the key from
        // being processed any further.
        query.KeyDown += (_, e) => { if (e.Key == Key.Enter) { vm.PickBest(); e.Handled = true; } };
        var matches = new ItemsControl
        {
            ItemsSource = vm.Matches,
            ItemTemplate = new FuncDataTemplate<QuickOrderItem>((i, _) =>
            {
                // A null item still needs a control, so an empty Border is returned.
                if (i is null) return new Border();
                var b = new Button
                {
                    Content = $"{i.Name}  ·  Rs. {i.SalesRate:0.00}",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 1)
                };
                // The lambda captures this row's item, so each button picks its own item.
                b.Click += (_, _) => vm.Pick(i);
                return b;
            })
        };
        // The WrapPanel lets favourites flow side by side and wrap. A click picks the item the
        // same way a search match does.
        var favourites = new ItemsControl
        {
            ItemsSource = vm.Favourites,
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<QuickOrderItem>((i, _) =>
            {
                if (i is null) return new Border();
                var b = new Button
                {
                    Content = "★ " + i.Name,
                    Margin = new Thickness(0, 0, 6, 6),
                    Padding = new Thickness(8, 4)
                };
                b.Click += (_, _) => vm.Pick(i);
                return b;
            })
        };

        // The fixed 360 width keeps the add pane steady while the order pane takes the rest of the
        // space.
        var addPane = new StackPanel { Width = 360, Children =
        {
            Labeled("Add item", query),
            matches,
            { new TextBlock { Text = "Favourites", FontSize = 11, Foreground = Muted, Margin = new Thickness(0, 8, 0, 2) } },
            favourites
        } };

        // The order's lines
        var lines = new ItemsControl
        {
            ItemsSource = vm.Lines,
            ItemTemplate = new FuncDataTemplate<QuickOrderLine>((line, _) => line is null ? new Border() : Line(vm, line))
        };

        // MaxLength caps the note at 500 characters in the box itself.
        var note = B(new TextBox { MaxLength = 500, Watermark = "Note on the order (optional)", Margin = new Thickness(0, 8, 0, 0) }, TextBox.TextProperty, nameof(vm.Note), BindingMode.TwoWay);
        var totals = B(new TextBlock { FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, nameof(vm.TotalsText));

        var save = Btn("💾 Save sales order", true);
        save.Command = vm.SaveCommand;
        // The button's enabled state follows CanSave through this binding, in addition to being
        // wired to the command.
        B(save, IsEnabledProperty, nameof(vm.CanSave));
        var fresh = Btn("New order");
        fresh.Command = vm.StartNewCommand;
        // Every click of New order passes false as the command parameter.
        fresh.CommandParameter = false;

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0), Children = { save, fresh } };
        var error = B(new TextBlock { Foreground = Bad, TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, nameof(vm.ErrorMessage));
        var saved = B(new TextBlock { Foreground = Good, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, nameof(vm.SavedMessage));

        var right = new StackPanel { Margin = new Thickness(16, 0, 0, 0), Children =
        {
            new TextBlock { Text = "Order", FontWeight = FontWeight.Bold },
            lines,
            note,
            totals,
            actions,
            error,
            saved
        } };

        // The add pane is docked left and the last child fills the remaining space. Horizontal
        // scrolling is turned off, so the order pane wraps to the width it gets.
        var grid = new DockPanel();
        DockPanel.SetDock(addPane, Dock.Left);
        grid.Children.Add(addPane);
        grid.Children.Add(new ScrollViewer { Content = right, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });

        // The indeterminate bar is only visible while IsLoading is true.
        var progress = B(new ProgressBar { IsIndeterminate = true, Height = 3 }, IsVisibleProperty, nameof(vm.IsLoading));
        var root = new StackPanel { Children = { head, progress, partyStrip } };
        // Root is docked to the top and added first, so grid, the last child, fills everything
        // below it.
        var host = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(root, Dock.Top);
        host.Children.Add(root);
        host.Children.Add(grid);
        return host;
    }

    /// <summary>
    /// One draft line: name, this line's source, qty, rate, the line amount and remove. Qty and rate
    /// commit on Enter or when the box loses focus.
    /// </summary>
    private static Control Line(QuickSalesOrderViewModel vm, QuickOrderLine line)
    {
        // Each box is bound two-way to its text property, but the typed value only takes effect
        // when commit runs. That happens on Enter, which is marked handled, or when the box loses
        // focus.
        TextBox Box(string path, double width, System.Action commit)
        {
            var t = new TextBox { Width = width, HorizontalContentAlignment = HorizontalAlignment.Right };
            t.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
            t.LostFocus += (_, _) => commit();
            t.KeyDown += (_, e) => { if (e.Key == Key.Enter) { commit(); e.Handled = true; } };
            return t;
        }

        // The row's DataContext is the line supplied by the ItemsControl, so these paths resolve
        // against the line, not the view model.
        var qty = Box(nameof(line.QuantityText), 80, line.CommitQuantity);
        var rate = Box(nameof(line.RateText), 100, line.CommitRate);

        var remove = new Button { Content = "✕", Padding = new Thickness(8, 2), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(remove, "Remove");
        // Remove receives this exact line instance from the closure.
        remove.Click += (_, _) => vm.Remove(line);

        // The name is assigned once, while the source text and the amount are bound and update
        // when the line changes. The name column has a fixed 260 width and trims with an ellipsis,
        // which keeps the Qty, Rate and amount columns aligned across rows.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 4, 0, 0),
            Children =
            {
                new StackPanel { Width = 260, VerticalAlignment = VerticalAlignment.Center, Children =
                {
                    new TextBlock { Text = line.Name, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                    B(new TextBlock { FontSize = 11, Foreground = Muted }, TextBlock.TextProperty, nameof(line.SourceText))
                } },
                Labeled("Qty", qty),
                Labeled("Rate", rate),
                B(new TextBlock { Width = 110, TextAlignment = Avalonia.Media.TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold }, TextBlock.TextProperty, nameof(line.AmountText)),
                remove
            }
        };
    }
}
