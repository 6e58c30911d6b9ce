using CommunityToolkit.Mvvm.ComponentModel;
using ElraTro.Desktop.Core.Inventory;
using ElraTro.Desktop.Core.Masters;
using BranoRel.Application.Features.Inventory.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// A stock item for the Period End Checks physical stocktake: the counter enters the count,
/// the variance against book stock is shown live and the count is valued at an editable rate.
/// </summary>
public partial class PhysicalStockLine : ObservableObject
{
    /// <summary>
    /// Setting the item through its property runs OnItemChanged, so Rate starts at the item's rate.
    /// </summary>
    public PhysicalStockLine(StockItemDto item) => Item = item;

    // The backing store is set before any object initializer runs,
    // so the generated property accessors below are safe throughout that initializer.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Unit), nameof(BookStock),
                                                  nameof(Difference), nameof(DifferenceText),
                                                  nameof(Value), nameof(IsShort),
                                                  nameof(IsExcess), nameof(Group))]
    private StockItemDto _item;                  // initialized in the constructor above

    // The counter's entry — the raw count box text, validated by Counted below.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Counted), nameof(Difference),
                                                   nameof(DifferenceText), nameof(Value),
                                                   nameof(IsShort), nameof(IsExcess), nameof(IsCounted))]
    private string _countedText = string.Empty;

    // The count only when the typed number is a non-negative count; blank or anything else
    // is "not counted" (null).
    public decimal? Counted => SheetIo.Number(CountedText ?? string.Empty) is { } n && n >= 0 ? n : null;
    /// <summary>
    /// A count of zero is a real count and is distinct from blank.
    /// </summary>
    public bool IsCounted => Counted is not null;

    // Valuation rate: editable per line; the value follows live (closing value = Counted × Rate).
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Value))]
    private decimal _rate;

    public string Unit => Item?.UnitSymbol ?? string.Empty;     // "EA" / "kg"

    // The item's group ("Produced/Finished Goods", "Spare Parts").
    public string Group => Item?.ItemGroupName ?? string.Empty;
    /// <summary>
    /// With no item the book stock is zero, but Difference still reports null.
    /// </summary>
    public decimal BookStock => Item?.CurrentStockQty ?? 0m;

    /// <summary>
    /// There is no variance until both an item and a valid count exist.
    /// </summary>
    public decimal? Difference => Item is null || Counted is not { } c
        ? null
        : PhysicalCount.Difference(BookStock, c);
    /// <summary>
    /// For example, -2.5 gives "-2.5  short", 3 gives "+3  excess", and 0 gives "0".
    /// </summary>
    public string DifferenceText => Difference is { } d
        ? (d > 0 ? "+" : "") + d.ToString("#,##0.###") + (d < 0 ? "  short" : d > 0 ? "  excess" : "")
        : "";
    /// <summary>
    /// A lifted comparison with null is false, so an uncounted line is neither short nor excess.
    /// </summary>
    public bool IsShort => Difference < 0;
    public bool IsExcess => Difference > 0;

    // Closing value is Counted × Rate with no intermediate rounding, rounded once at the edge.
    public decimal Value => Math.Round((Counted ?? 0m) * Rate, 2, MidpointRounding.AwayFromZero);

    // Seeds the editable rate whenever the line switches its item: the valuation rate when
    // positive, else the purchase rate when positive, else the opening stock rate.
    partial void OnItemChanged(StockItemDto? value)
    {
        // Clearing the item keeps the last rate.
        if (value is null) return;
        Rate = value.ValuationRate is > 0 ? value.ValuationRate.Value
             : (value.PurchaseRate > 0 ? value.PurchaseRate : value.OpeningStockRate);
    }
}
