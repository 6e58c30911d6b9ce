/*
 * Loads the view's markup, then sets the grid's sole template column to build action buttons for
 * each voucher type row.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using BranoRel.Application.Features.Vouchers.Dtos;

namespace ElraTro.Desktop.App.Views;

public partial class VoucherTypesView : UserControl
{
    public VoucherTypesView()
    {
        // Must run before the grid lookup, and the Single call below throws unless exactly one
        // template column exists.
        InitializeComponent();
        // Each row's buttons (+ Voucher, ★ Default, ✏ Alter, ✕) come from BuildVoucherTypeActions.
        VoucherTypesGrid.Columns.OfType<DataGridTemplateColumn>().Single().CellTemplate =
            new FuncDataTemplate<VoucherTypeDto>((_, _) => BuildVoucherTypeActions());
    }
}
