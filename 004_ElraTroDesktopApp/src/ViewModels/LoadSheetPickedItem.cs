using CommunityToolkit.Mvvm.ComponentModel;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// One picked voucher line. Amount is editable.
/// </summary>
public partial class LoadSheetPickedItem : ObservableObject
{
    public LoadSheetPickedItem(Guid voucherId, string number, DateOnly date, string kind,
                               string party, string? route, decimal amount)
    {
        VoucherId = voucherId;
        VoucherNumber = number;
        VoucherDate = date;
        Kind = kind;
        PartyName = party;
        RouteName = route;
        // Assigns the field directly, so construction raises no change notifications.
        _amount = amount;
    }

    public Guid VoucherId { get; }
    public string VoucherNumber { get; }
    public DateOnly VoucherDate { get; }
    public string Kind { get; }
    public string PartyName { get; }
    public string? RouteName { get; }
    /// <summary>The bill's lines' quantities added up, in their base units.</summary>
    public decimal Quantity { get; init; }
    public string BaseQuantityText => LoadSheetFormat.Qty(Quantity);

    /// <summary>
    /// Computed once per read and never notified; it relies on its inputs being get-only. A null
    /// route drops the trailing separator.
    /// </summary>
    public string SubText
        => $"{VoucherNumber} · {LoadSheetFormat.Date(VoucherDate)} · {Kind}"
           + (RouteName is null ? string.Empty : " · " + RouteName);

    /// <summary>The route the drop list groups under; the header shows on the first drop of each route.</summary>
    public string GroupHeader => RouteName ?? "No route";
    [ObservableProperty] private bool _first;

    [ObservableProperty] private int _sequence;
    [ObservableProperty] private decimal _amount;
    [ObservableProperty] private string? _balanceText;

    public string AmountText => "₹ " + LoadSheetFormat.Amt(Amount);

    /// <summary>
    /// The generated Amount setter calls this only when the value actually changes, so AmountText
    /// bindings refresh on each edit; without it the rupee text would stay stale.
    /// </summary>
    partial void OnAmountChanged(decimal value) => OnPropertyChanged(nameof(AmountText));
}
