using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// One row in the Daily Stock grid. Display fields are plain init-only
/// properties; only the editable cells are observable properties so a cell
/// edit raises a notification.
/// </summary>
public partial class DailyStockRow : ObservableObject
{
    /// <summary>
    /// These are fixed once the row is built and never raise notifications. Changing them means
    /// replacing the row.
    /// </summary>
    public Guid StockItemId { get; init; }
    public string ItemName  { get; init; } = string.Empty;
    public string GroupName { get; init; } = string.Empty;
    public string Uom        { get; init; } = string.Empty;
    public bool IsRaw        { get; init; }
    public decimal PcsInBox  { get; init; }
    public decimal PcsInBundle { get; init; }
    public decimal MinOrderLevel { get; init; }
    public decimal AvgRate       { get; init; }

    // Original values as loaded, kept apart from the editable cells so a
    // modified row can be told apart from an untouched one (IsChanged below).
    public decimal OriginalStock   { get; set; }
    /// <summary>
    /// Unlike the init-only fields, these have setters, so they can be reassigned after
    /// construction. IsChanged compares against whatever they hold.
    /// </summary>
    public decimal OriginalOrdered { get; set; }
    public string? OriginalNotes   { get; set; }

    /// <summary>☆/★ favourite marker as plain text.</summary>
    public string FavouriteMark => IsFavourite ? "★" : "☆";

    /// <summary>Today's stock at the average rate, rounded to 2 places.</summary>
    public decimal StockValue => Math.Round(TodaysStock * AvgRate, 2, MidpointRounding.AwayFromZero);

    /// <summary>Box equivalent of today's stock; 0 when no pcs-in-box is set.</summary>
    public decimal ExpectedBoxStock =>
        PcsInBox > 0
            ? Math.Round(TodaysStock * (PcsInBundle > 0 ? PcsInBundle / PcsInBox : 1m), 2, MidpointRounding.AwayFromZero)
            : 0m;

    /// <summary>True when this is a raw material and today's stock has fallen
    /// below its own min order level.</summary>
    public bool NeedsOrder => IsRaw && MinOrderLevel > 0 && TodaysStock < MinOrderLevel;

    /// <summary>
    /// Non-raw items show a blank status. A min order level of 0 never shows "Order", because
    /// NeedsOrder requires a positive level.
    /// </summary>
    public string Status => IsRaw ? (NeedsOrder ? "Order" : "Okay") : string.Empty;

    /// <summary>True once this row's stock, ordered qty, or notes differ from
    /// what was loaded.</summary>
    public bool IsChanged =>
        TodaysStock != OriginalStock || OrderedQty != OriginalOrdered || (Notes ?? "") != (OriginalNotes ?? "");

    /// <summary>
    /// A favourite toggle also raises FavouriteMark, so the star glyph redraws.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FavouriteMark))]
    private bool _isFavourite;

    /// <summary>
    /// A stock edit raises change notices for the value, box stock, status and reorder flag, so
    /// those cells refresh. Example: stock 3, PcsInBox 10, PcsInBundle 50 gives 3 × 50 / 10 = 15
    /// boxes. With no bundle size the factor is 1, so box stock equals stock.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StockValue))]
    [NotifyPropertyChangedFor(nameof(ExpectedBoxStock))]
    [NotifyPropertyChangedFor(nameof(Status))]
    [NotifyPropertyChangedFor(nameof(NeedsOrder))]
    private decimal _todaysStock;

    [ObservableProperty]
    private decimal _orderedQty;

    [ObservableProperty]
    private string? _notes;
}

/// <summary>
/// One row in the Conversion Factor grid, listing every item with its
/// editable conversion settings.
/// </summary>
public partial class ItemConversionRow : ObservableObject
{
    public Guid StockItemId  { get; init; }
    public string ItemName   { get; init; } = string.Empty;
    public string GroupName  { get; init; } = string.Empty;
    /// <summary>
    /// Every setting below is observable, so a cell edit raises a notification. Nothing on this row
    /// is derived from them.
    /// </summary>
    [ObservableProperty] private bool _isFavourite;

    /// <summary>
    /// A row that is never given a type shows "Other".
    /// </summary>
    [ObservableProperty] private string _itemType = "Other";
    [ObservableProperty] private decimal _pcsInBox;
    [ObservableProperty] private string _packingType = string.Empty;
    [ObservableProperty] private decimal _bundleWeight;
    [ObservableProperty] private string _uom = string.Empty;
    [ObservableProperty] private decimal _pcsInKg;
    [ObservableProperty] private decimal _minOrderLevel;
    [ObservableProperty] private decimal _standardCostRate;
    [ObservableProperty] private decimal _displayOrder;
}
