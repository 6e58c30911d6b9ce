/*
 * Builds, in code, the grid row shown for one extra charge in the voucher entry view. The picker
 * and text boxes bind to properties of the row's own data context. The create and remove commands
 * are looked up on the enclosing UserControl's data context through ViewModelBinding. Each command
 * gets the row's item as its parameter, so the view model knows which charge to act on.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using ElraTro.Desktop.App.Controls;
using BranoRel.Application.Features.Ledgers.Dtos;

namespace ElraTro.Desktop.App.Views;

public partial class VoucherEntryView : UserControl
{
    // One extra-charge row: ledger picker, amount, narration and a remove button.
    private static Control BuildChargeRow()
    {
        // Star columns share the width left after the Auto button column in a 3:1:2 ratio; with
        // 600 pixels left, the picker gets 300, the amount 100 and the narration 200.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("3*,*,2*,Auto"),
            Margin = new Thickness(0, 4, 0, 4)
        };

        var ledgerPicker = new SearchComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 8, 0),
            PlaceholderText = "Charge ledger (e.g. Freight, Packing)",
            CreateKind = "ledger",
            ItemTemplate = new FuncDataTemplate<LedgerDto>((_, _) => new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Name")
            })
        };
        Grid.SetColumn(ledgerPicker, 0);
        // These bindings resolve against the row's DataContext, so each row's item must expose
        // LedgerChoices and Ledger.
        ledgerPicker.Bind(SearchComboBox.ItemsSourceProperty, new Binding("LedgerChoices"));
        ledgerPicker.Bind(SearchComboBox.SelectedItemProperty, new Binding("Ledger"));
        ledgerPicker.Bind(SearchComboBox.CreateCommandProperty, ViewModelBinding("SpotCreateCommand"));
        // A path-less Binding yields the DataContext itself, which passes the row's item to the
        // create command.
        ledgerPicker.Bind(SearchComboBox.CreateCommandParameterProperty, new Binding());
        row.Children.Add(ledgerPicker);

        var amountBox = new TextBox
        {
            Watermark = "Amount",
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(amountBox, 1);
        amountBox.Bind(TextBox.TextProperty, new Binding("Amount"));
        row.Children.Add(amountBox);

        var narrationBox = new TextBox
        {
            Watermark = "Narration (optional)",
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(narrationBox, 2);
        narrationBox.Bind(TextBox.TextProperty, new Binding("Narration"));
        row.Children.Add(narrationBox);

        // Kept out of focus and the tab order, so tabbing moves between fields without stopping on
        // remove.
        var removeButton = new Button
        {
            Content = "✕",
            IsTabStop = false,
            Focusable = false
        };
        removeButton.Classes.Add("danger");
        Grid.SetColumn(removeButton, 3);
        removeButton.Bind(Button.CommandProperty, ViewModelBinding("RemoveChargeCommand"));
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        row.Children.Add(removeButton);

        return row;
    }

    /// <summary>
    /// Walks up to the nearest UserControl ancestor and reads from its DataContext, because the
    /// row's own context is the charge item rather than the view model.
    /// </summary>
    private static Binding ViewModelBinding(string path) =>
        new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };
}
