/*
 * Defines code-built item templates for the voucher entry view's pickers and bill lists. Each
 * template binds its control to a named property of the item's data context, so every item must
 * expose that property. The bill row also registers its tick box and amount box by name in the
 * row's name scope.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace ElraTro.Desktop.App.Views;

public partial class VoucherEntryView : UserControl
{
    /// <summary>
    /// One shared static instance, yet it builds a fresh TextBlock for each item it renders.
    /// </summary>
    private static readonly FuncDataTemplate<object> CaptionTemplate = new((_, _) =>
        new TextBlock { [!TextBlock.TextProperty] = new Binding("Caption") });

    /// <summary>
    /// Each generated row gets its own name scope, so every row can register BillTick and
    /// BillApplied without their names clashing.
    /// </summary>
    private static readonly FuncDataTemplate<object> BillTemplate = new((_, scope) => BuildBillRow(scope));

    /// <summary>The pending bills of a line's bill picker use the bill row.</summary>
    private static readonly FuncDataTemplate<object> PendingBillTemplate = BillTemplate;

    /// <summary>A ledger in the line's ledger picker: its name.</summary>
    private static readonly FuncDataTemplate<object> LedgerItemTemplate = new((_, _) =>
        new TextBlock { [!TextBlock.TextProperty] = new Binding("Name") });

    private static readonly FuncDataTemplate<object> DisplayNameTemplate = new((_, _) =>
        new TextBlock { [!TextBlock.TextProperty] = new Binding("DisplayName") });

    /// <summary>
    /// The tick column fits its content, details take the rest, and the amount box is fixed: a 500
    /// pixel row with a 100 pixel tick leaves 250 pixels for details.
    /// </summary>
    private static Control BuildBillRow(INameScope scope)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(150, GridUnitType.Pixel)),
            },
            Margin = new Thickness(0, 2, 0, 2),
        };

        // The bold reference is the checkbox's content, so clicking the text also toggles
        // IsSelected.
        var billTick = new CheckBox
        {
            Name = "BillTick",
            [Grid.ColumnProperty] = 0,
            [!CheckBox.IsCheckedProperty] = new Binding("IsSelected"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            Content = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("BillReference"),
                FontWeight = FontWeight.Bold,
            },
        };
        scope.Register("BillTick", billTick);
        grid.Children.Add(billTick);

        var details = new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            [!TextBlock.TextProperty] = new Binding("Details"),
            Classes = { "caption" },
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 8, 0),
        };
        grid.Children.Add(details);

        // Right-aligned entry for the amount; the watermark shows only while the box is empty.
        var billApplied = new TextBox
        {
            Name = "BillApplied",
            [Grid.ColumnProperty] = 2,
            [!TextBox.TextProperty] = new Binding("Applied"),
            Watermark = "Amount applied",
            HorizontalContentAlignment = HorizontalAlignment.Right,
        };
        ToolTip.SetTip(billApplied, "How much of this line goes to this bill");
        scope.Register("BillApplied", billApplied);
        grid.Children.Add(billApplied);

        return grid;
    }
}
