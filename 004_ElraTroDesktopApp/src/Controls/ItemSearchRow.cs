using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using BranoRel.Application.Features.Inventory.Dtos;
using ElraTro.Desktop.App.Infrastructure;

namespace ElraTro.Desktop.App.Controls;

/// <summary>
/// The item pickers' suggestion row: the item's name, then the details the shared
/// <see cref="ItemSearchView"/> has switched on, and the rate (purchase or sales, asked at display time).
/// </summary>
public static class ItemSearchRow
{
    public static IDataTemplate Template(ItemSearchView view, Func<bool> purchaseSide) =>
        new FuncDataTemplate<StockItemDto>((item, _) =>
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            if (item is null) return row;
            row.Children.Add(new TextBlock { Text = item.Name, FontWeight = Avalonia.Media.FontWeight.SemiBold });
            if (view.RateText(item, purchaseSide()) is { } rate) row.Children.Add(new TextBlock { Text = rate });
            foreach (var d in view.DetailsFor(item, purchaseSide() ? item.PurchaseRate : item.SalesRate))
                row.Children.Add(new TextBlock { Text = d.Text, Opacity = d.Kind == ItemSearchDetailKind.Plain ? 0.7 : 1 });
            return row;
        });
}

/// <summary>
/// The grid form of the item picker: one row per item with the same pieces as
/// <see cref="ItemSearchRow"/>, under a header naming the switched-on columns.
/// </summary>
public static class ItemSearchGrid
{
    public static IDataTemplate RowTemplate(ItemSearchView view, Func<bool> purchaseSide) =>
        ItemSearchRow.Template(view, purchaseSide);

    public static IDataTemplate HeaderTemplate(ItemSearchView view) =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            row.Children.Add(new TextBlock { Text = "Item" });
            if (view.ShowRate) row.Children.Add(new TextBlock { Text = "Rate" });
            if (view.ShowMrp) row.Children.Add(new TextBlock { Text = "MRP" });
            if (view.ShowDp) row.Children.Add(new TextBlock { Text = "DP" });
            if (view.ShowStock) row.Children.Add(new TextBlock { Text = "Stock" });
            if (view.ShowCode) row.Children.Add(new TextBlock { Text = "Code" });
            if (view.ShowBarcode) row.Children.Add(new TextBlock { Text = "Barcode" });
            if (view.ShowGroup) row.Children.Add(new TextBlock { Text = "Group" });
            if (view.ShowHsn) row.Children.Add(new TextBlock { Text = "HSN" });
            if (view.ShowGst) row.Children.Add(new TextBlock { Text = "GST" });
            return row;
        }, supportsRecycling: false);
}
