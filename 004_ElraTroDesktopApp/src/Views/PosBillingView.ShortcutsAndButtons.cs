/*
 * Handles keyboard shortcuts for the billing view and builds two item layouts in code: a remove
 * button for cart rows and a row for the column-order list. The key handler looks up the named
 * controls ScanBox and CheckoutButton on each key press instead of holding references. The built
 * buttons take their commands from an ancestor's DataContext, because each item's own DataContext
 * is the row item, which is passed as the command parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

/// <summary>Code-behind: binds keyboard shortcuts (F8 = focus search, Ctrl+Enter = checkout).</summary>
public partial class PosBillingView : UserControl
{
    private void OnKeyDown(object? _, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.F8:
            // Ctrl+F takes the same path as F8; the mask test also accepts Ctrl combined with
            // other modifiers, such as Ctrl+Shift+F.
            case Key.F when (e.KeyModifiers & KeyModifiers.Control) != 0:
                this.FindControl<TextBox>("ScanBox")?.Focus();
                break;

            case Key.Enter when (e.KeyModifiers & KeyModifiers.Control) != 0:
                var btn = this.FindControl<Button>("CheckoutButton");
                // If no control named CheckoutButton is found, the shortcut does nothing.
                // A raised Click event only reaches Click handlers; Avalonia 11 runs a button's
                // command from its own OnClick, so the command is run here.
                if (btn?.Command?.CanExecute(btn.CommandParameter) == true) btn.Command.Execute(btn.CommandParameter);
                break;
        }
    }

    /// <summary>Cell content of a cart line: removes the line via the grid's view model.</summary>
    private static Button BuildRemoveLineButton()
    {
        var button = new Button
        {
            Content = "✕",
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        button.Classes.Add("ghost");
        // The foreground follows the Danger resource as resolved from the button's place in the
        // tree, instead of reading it once.
        button.Bind(Button.ForegroundProperty, button.GetResourceObservable("Danger"));
        ToolTip.SetTip(button, "Remove (Del)");
        // The cell's DataContext is the cart line, so the command comes from the enclosing
        // DataGrid's DataContext; if that has no such command, the binding yields null and
        // clicking does nothing.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + nameof(PosBillingViewModel.RemoveLineCommand))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) },
        });
        // An empty Binding passes the row's own DataContext, the cart line, as the parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    /// <summary>Row of the column-order list: name plus move left / move right buttons.</summary>
    private static Grid BuildColumnOrderItem()
    {
        // Column 0 stretches for the header text; the two Auto columns size to the buttons.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(0, 1, 0, 1),
        };

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Header"));
        grid.Children.Add(title);

        var moveLeft = new Button
        {
            Content = "▲",
            Padding = new Thickness(6, 0, 6, 0),
        };
        Grid.SetColumn(moveLeft, 1);
        moveLeft.Classes.Add("ghost");
        ToolTip.SetTip(moveLeft, "Move left");
        // This resolves the nearest UserControl ancestor rather than a DataGrid, so the command
        // comes from that control's view model and receives the list item through the empty
        // binding below.
        moveLeft.Bind(Button.CommandProperty, new Binding("DataContext." + nameof(PosBillingViewModel.MoveColumnLeftCommand))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        moveLeft.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(moveLeft);

        var moveRight = new Button
        {
            Content = "▼",
            Padding = new Thickness(6, 0, 6, 0),
        };
        Grid.SetColumn(moveRight, 2);
        moveRight.Classes.Add("ghost");
        ToolTip.SetTip(moveRight, "Move right");
        moveRight.Bind(Button.CommandProperty, new Binding("DataContext." + nameof(PosBillingViewModel.MoveColumnRightCommand))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        moveRight.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(moveRight);

        // The bindings resolve only once the grid sits under the matching ancestors.
        return grid;
    }
}
