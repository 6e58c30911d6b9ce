using Avalonia.Controls;
using Avalonia.Controls.Templates;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class PosBillingView : UserControl
{
    /// <summary>
    /// Hands the rows and cells built in code to the controls the markup names for them: the cart's
    /// description, quantity, unit and remove cells (matched by column header, the remove column has
    /// none), the column-order rows, and the viewed bill's lines and payments.
    /// </summary>
    private void UseBuiltTemplates()
    {
        if (this.FindControl<DataGrid>("CartGrid") is { } grid)
        {
            foreach (var column in grid.Columns.OfType<DataGridTemplateColumn>())
            {
                column.CellTemplate = column.Header switch
                {
                    "Description" => new FuncDataTemplate<PosCartLineItem>((_, _) => CellTemplates.BuildDescriptionCell(this)),
                    "Qty" => new FuncDataTemplate<PosCartLineItem>((_, _) => CellTemplates.BuildQuantityCell()),
                    "Unit" => new FuncDataTemplate<PosCartLineItem>((_, _) => CellTemplates.BuildUnitCell()),
                    _ => new FuncDataTemplate<PosCartLineItem>((_, _) => BuildRemoveLineButton()),
                };
            }
        }
        if (this.FindControl<ItemsControl>("ColumnOrderList") is { } order)
            order.ItemTemplate = new FuncDataTemplate<PosColumnEntry>((_, _) => BuildColumnOrderItem());
        if (this.FindControl<ItemsControl>("BillViewLinesList") is { } lines)
            lines.ItemTemplate = new FuncDataTemplate<PosBillViewLine>((_, _) => BuildBillLineRow());
        if (this.FindControl<ItemsControl>("BillViewPaymentsList") is { } payments)
            payments.ItemTemplate = new FuncDataTemplate<PosBillViewPayment>((_, _) => BuildSummaryRow());
    }
}
