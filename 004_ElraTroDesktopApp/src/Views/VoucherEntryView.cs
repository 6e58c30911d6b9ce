/*
 * Builds, in code, the control tree for one voucher line row and the item template for its ledger
 * picker. Each row's fields bind to properties of the row's own data context. The create and
 * remove commands are found on the data context of the nearest enclosing UserControl. The row's
 * data context is passed to those commands as the parameter. BuildLedgerItem supplies the ledger
 * picker's item template.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.ViewModels;
using BranoRel.Application.Features.Ledgers.Dtos;

namespace ElraTro.Desktop.App.Views;

public partial class VoucherEntryView : UserControl
{
    private static Control BuildVoucherLine()
    {
        // Column widths are side (Auto), ledger (3*), amount (*), narration (2*) and remove
        // (Auto); with 600px left after the Auto columns, the star columns get 300, 100 and 200.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,3*,*,2*,Auto"),
            Margin = new Thickness(0, 4)
        };

        var side = new ComboBox
        {
            ItemsSource = VoucherSides.All,
            Width = 90,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(side, 0);
        side.Bind(ComboBox.SelectedItemProperty, new Binding("Side"));
        grid.Children.Add(side);

        var ledger = new SearchComboBox
        {
            PlaceholderText = "Select ledger",
            CreateKind = "ledger",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 8, 0),
            ItemTemplate = new FuncDataTemplate<LedgerDto>((_, _) => BuildLedgerItem())
        };
        Grid.SetColumn(ledger, 1);
        ledger.Bind(SearchComboBox.ItemsSourceProperty, new Binding("LedgerChoices"));
        ledger.Bind(SearchComboBox.SelectedItemProperty, new Binding("Ledger"));
        // FindAncestor climbs from the row to the nearest UserControl, so the command is looked up
        // on the view's data context rather than the row's.
        ledger.Bind(SearchComboBox.CreateCommandProperty, new Binding("DataContext.SpotCreateCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // A path-less Binding passes the row's own data context, telling the command which line it
        // acts on.
        ledger.Bind(SearchComboBox.CreateCommandParameterProperty, new Binding());
        grid.Children.Add(ledger);

        var amount = new TextBox
        {
            Watermark = "Amount",
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(amount, 2);
        amount.Bind(TextBox.TextProperty, new Binding("Amount"));
        grid.Children.Add(amount);

        var narration = new TextBox
        {
            Watermark = "Line narration...",
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(narration, 3);
        narration.Bind(TextBox.TextProperty, new Binding("Narration"));
        grid.Children.Add(narration);

        var remove = new Button
        {
            Content = "✕",
            IsTabStop = false,
            Focusable = false
        };
        Grid.SetColumn(remove, 4);
        remove.Classes.Add("danger");
        remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveLineCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // As with the ledger picker, the removed line is the row's own data context.
        remove.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(remove);

        return grid;
    }

    private static Control BuildLedgerItem()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    }
}
