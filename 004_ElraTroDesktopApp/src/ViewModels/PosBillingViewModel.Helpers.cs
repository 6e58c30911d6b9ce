using System.ComponentModel;
using System.Net.Http.Json;
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Core.Licensing;
using ElraTro.Desktop.Core.Pos;
using ElraTro.Desktop.Core.Session;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Pos.Commands;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Application.Features.Vouchers.Returns;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The POS billing screen: scanned items become bill lines, the bill is settled with one or more
/// tenders (cash, card, UPI, cheque, coupon, sales-return or exchange credit) and posted as a
/// sales voucher.
/// </summary>
public partial class PosBillingViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
{
    /// <summary>
    /// The choices for the settings overlay's after-save prompt.
    /// </summary>
    public static IReadOnlyList<string> AfterSaveModes { get; } =
    [
        "Print receipt (thermal printer above)",
        "Print invoice (Settings › Printer Configuration › POS)",
        "Preview the invoice",
        "Don't print (F8 reprints)",
    ];

    /// <summary>
    /// "₹9,999.00" for an item whose display rate is positive, an empty string otherwise –
    /// bound to the scan picker's right column.
    /// </summary>
    public static IValueConverter DpText { get; } = new FuncValueConverter<StockItemDto?, string>(i =>
    {
        // A null item counts as rate 0, so it shows as empty text.
        decimal dp = i is null ? 0 : ItemSearchView.DpOf(i);
        // "N2" uses the current culture's grouping and two decimals, e.g. 9999 gives "₹9,999.00"
        // under an en-IN culture.
        return dp > 0 ? "₹" + dp.ToString("N2") : string.Empty;
    });

    /// <summary>The item's sales rate with its GST added; empty when it has no sales rate.</summary>
    public static IValueConverter RateInclTaxText { get; } = new FuncValueConverter<StockItemDto?, string>(i =>
        i is not null && i.SalesRate > 0
            ? "₹" + ItemSearchView.RateWithTax(i.SalesRate, i.GstRatePercent).ToString("N2")
            : string.Empty);

    // The column chooser: each column's visibility is a POS.Columns.<name> setting.
    public static readonly IReadOnlyList<PosColumnEntry> MovableColumns =
    [
        new("Description"),
        new("Barcode"),
        new("HSN"),
        new("MRP"),
        new("Stock"),
        new("Qty"),
        new("Unit"),
        new("Rate"),
        new("Incl. rate"),
        new("Disc %"),
        new("Disc ₹"),
        new("Taxable"),
        new("GST %"),
        new("GST ₹"),
        new("Amount"),
    ];
    /// <summary>
    /// Positions 0 to 14, one per entry in MovableColumns, in list order; adding a column grows
    /// this too.
    /// </summary>
    private static readonly int[] MovableNumbers = Enumerable.Range(0, MovableColumns.Count).ToArray();

    // The ledger saved under a setting key, looked up in the given pool; null when the key is
    // unset or the ledger is no longer in the pool.
    private LedgerChoice? FindChoice(string key, IEnumerable<LedgerChoice> pool)
    {
        // Null as the default means an unset key and a stored Guid are told apart, and the ledger
        // is matched by Id.
        Guid? id = _settings.Get<Guid?>(SettingKey(key), null);
        // The first ledger with that Id wins, so a stale id after a ledger is removed yields null.
        return id is null ? null : pool.FirstOrDefault(l => l.Id == id);
    }

    /// <summary>
    /// Null text never matches; matching is a case-insensitive substring, so "Output" matches
    /// "output".
    /// </summary>
    internal static bool Contains(string? t, string w) =>
        t is not null && t.Contains(w, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Two passes: first a ledger whose name has both the word and "output"; failing that, any with
    /// the word but not "input". Null when neither matches. The comparison ignores case.
    /// </summary>
    private static LedgerChoice? FindOutputTaxLedger(string word, IEnumerable<LedgerChoice> taxes) => taxes.FirstOrDefault(l =>
            l.Name.Contains(word, StringComparison.OrdinalIgnoreCase) &&
            l.Name.Contains("output", StringComparison.OrdinalIgnoreCase)) ??
        taxes.FirstOrDefault(l =>
            l.Name.Contains(word, StringComparison.OrdinalIgnoreCase) &&
            !l.Name.Contains("input", StringComparison.OrdinalIgnoreCase));

    // A tender's display text carries its method-specific reference (card/UPI/cheque/coupon, or
    // the number of the sales-return / exchange credit it uses).
    private (string Method, decimal Amount) TenderDisplay(PosTender t)
    {
        // Only the sales-return and exchange references come from a linked voucher, so they can be
        // null when none is picked.
        string? reference = t.Mode switch
        {
            "Card" => CardReference,
            "UPI" => UpiReference,
            "Cheque" => ChequeReference,
            "Coupon" => CouponCode,
            "Sales return" => PosReturn.Reference?.Number,
            "Exchange" => PosExchange.Reference?.Number,
            _ => null,
        };
        // A blank or whitespace reference falls back to the bare mode, e.g. "Card"; otherwise it
        // is trimmed, e.g. "Card (1234)". Unknown modes always show just the mode.
        return (string.IsNullOrWhiteSpace(reference) ? t.Mode : $"{t.Mode} ({reference.Trim()})", t.Amount);
    }

    // An unset key keeps the caller's default.
    private bool Setting(string name, bool fallback)
    {
        // A nullable bool means an unset column keeps the fallback instead of reading as hidden.
        bool? v = _settings.Get<bool?>(ColumnKey + name, null);
        return v ?? fallback;
    }

    private record PrinterInfo(string Name, bool Default, string? PortName);
}
