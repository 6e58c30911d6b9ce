using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using ElraTro.Desktop.App.ViewModels;
using BranoRel.Application.Features.Inventory.Dtos;

namespace ElraTro.Desktop.App.Views;

/// <summary>The lists of the markup take their rows from the row builders of the code-behind
/// (the particulars with their pending bills, ledger lines, charges, the item-column order, the
/// quick-pick tiles and the held bills).</summary>
public partial class VoucherEntryView
{
    protected override void OnInitialized()
    {
        base.OnInitialized();
        Rows("ParticularLines", new FuncDataTemplate<VoucherLineModel>((line, _) => WithAdvanceReference(LineTemplate.Build(line)!)));
        Rows("LedgerLines", new FuncDataTemplate<VoucherLineModel>((_, _) => BuildVoucherLine()));
        Rows("ChargeLines", new FuncDataTemplate<ChargeLineModel>((_, _) => BuildChargeRow()));
        Rows("ItemColumnOrderList", new FuncDataTemplate<ItemColumnEntry>((_, _) => BuildColumnOrderRow()));
        Rows("QuickItemTiles", new FuncDataTemplate<StockItemDto>((_, _) => BuildItemTile()));
        Rows("HeldBillsList", CreateHeldBillTemplate());
    }

    private void Rows(string list, IDataTemplate row)
    {
        if (this.FindControl<ItemsControl>(list) is { } items) items.ItemTemplate = row;
    }

    /// <summary>Under a particulars row's bills: the reference of the advance that keeps what the
    /// ticked bills do not take.</summary>
    private static Control WithAdvanceReference(Control row)
    {
        var advance = new TextBox
        {
            Watermark = "Advance reference (the part the bills do not take)",
            Width = 340,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        advance.Bind(TextBox.TextProperty, new Binding("AdvanceReference"));
        advance.Bind(Visual.IsVisibleProperty, new Binding("ShowBillPicker"));
        ((Panel)row).Children.Add(advance);
        return row;
    }
}
