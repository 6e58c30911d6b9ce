/*
 * Turns one voucher-register report line into a read-only grid row for an Avalonia view. From
 * copies a VoucherRegisterLineDto into positional and init-only values. The computed text,
 * PaymentStatus and StatusBrush properties rebuild display strings and a status colour from those
 * values on each read. The raw decimals stay on the record beside their text forms. Paid and
 * Balance decide the status label, and the brush is picked by matching that label.
 */
using System;
using Avalonia.Media;
using ElraTro.Desktop.Core.Reports;
using BranoRel.Application.Features.Reports.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

// ═══════ ROW ADAPTER ═══════
public record VoucherRegisterRowItem(
    DateOnly VoucherDate,
    string VoucherNumber,
    string VoucherType,
    string PartyName,
    decimal Amount,
    decimal? GrossProfit,
    Guid VoucherId,
    string? Narration = null,
    decimal? GrossProfitPercent = null)
{
    public string AmountText => Fmt.Amt(Amount);

    /// <summary>Line profit. Blank, not "0.00", when not computed or zero.</summary>
    public string GrossProfitText => GrossProfit is { } g && g != 0 ? g.ToString("N2", Fmt.India) : string.Empty;

    /// <summary>Profit %; blank when profit isn't computed. Rounded to 2dp
    /// half-away-from-zero for display; stored unrounded for sorting/filtering.</summary>
    public string GpPercentText =>
        GrossProfit is null || GrossProfitPercent is not { } p
            ? string.Empty
            : Fmt.Pct(decimal.Round(p, 2, MidpointRounding.AwayFromZero));

    // ── Party / Qty / Amt(net) / GST columns ──────────────────────────────
    public string? PartyGstin { get; init; }
    public string? PartyState { get; init; }
    public string? ReferenceNumber { get; init; }
    public decimal Quantity { get; init; }
    public decimal Taxable { get; init; }
    public decimal Discount { get; init; }
    public decimal OtherCharges { get; init; }
    public decimal Cgst { get; init; }
    public decimal Sgst { get; init; }
    public decimal Igst { get; init; }
    public decimal Cess { get; init; }
    public decimal Tax { get; init; }
    public decimal RoundOff { get; init; }
    public decimal? Paid { get; init; }
    public decimal? Balance { get; init; }

    /// <summary>The billing agent / cash counter / delivery route.</summary>
    public string? SalesmanName { get; init; }

    public string? RouteName { get; init; }
    public string? CashierName { get; init; }
    public string? VehicleNumber { get; init; }

    // Display strings for the grid cells.
    public string QuantityText => Fmt.Qty(Quantity);
    /// <summary>
    /// Every text column is recomputed from its stored decimal on each read, so no formatted string
    /// is cached. Because From maps a missing DTO value to 0, these columns always receive a
    /// number.
    /// </summary>
    public string TaxableText => Fmt.Amt(Taxable);
    public string DiscountText => Fmt.Amt(Discount);
    public string OtherChargesText => Fmt.Amt(OtherCharges);
    public string CgstText => Fmt.Amt(Cgst);
    public string SgstText => Fmt.Amt(Sgst);
    public string IgstText => Fmt.Amt(Igst);
    public string CessText => Fmt.Amt(Cess);
    public string TaxText => Fmt.Amt(Tax);
    public string RoundOffText => Fmt.Amt(RoundOff);

    // Paid/Balance: blank when not computed; "-" stands in for a genuinely
    // settled zero balance. Status: Balance <= 0.005 = Paid, Paid > 0.005 = Partly,
    // else Unpaid.
    public string PaidText => Paid is { } p ? Fmt.AmtZero(p) : string.Empty;
    /// <summary>
    /// Only an exact zero becomes "-". Any other value, including a negative or tiny balance, goes
    /// through Fmt.AmtZero.
    /// </summary>
    public string BalanceText => Balance is { } b ? (b == 0 ? "-" : Fmt.AmtZero(b)) : string.Empty;

    /// <summary>
    /// Parsed once and held statically, so all rows share the same three brush instances.
    /// </summary>
    private static readonly IBrush PaidBrush = Brush.Parse("#15803D");
    private static readonly IBrush PartlyBrush = Brush.Parse("#B45309");
    private static readonly IBrush UnpaidBrush = Brush.Parse("#B91C1C");

    /// <summary>
    /// Worked cases: Balance -10 or 0.004 gives "Paid". Balance 120 with Paid 50 gives "Partly
    /// paid". Balance 120 with Paid null counts Paid as 0 and gives "Unpaid". A null Balance gives
    /// an empty status, whatever Paid holds.
    /// </summary>
    public string PaymentStatus => Balance is { } b
        ? (b <= 0.005m ? "Paid" : (Paid ?? 0) > 0.005m ? "Partly paid" : "Unpaid")
        : string.Empty;

    /// <summary>
    /// This matches on the exact labels PaymentStatus returns. If a label is changed there, it must
    /// be changed here as well, or those rows fall through to Transparent. An empty status, meaning
    /// no Balance, is Transparent too.
    /// </summary>
    public IBrush StatusBrush => PaymentStatus switch
    {
        "Paid" => PaidBrush,
        "Partly paid" => PartlyBrush,
        "Unpaid" => UnpaidBrush,
        _ => Brushes.Transparent,
    };

    /// <summary>
    /// A null, empty or whitespace VoucherTypeName falls back to the caller's typeName, and a null
    /// party shows as "-". Null amounts become 0. Paid and Balance stay nullable so that "not
    /// computed" still shows blank rather than zero.
    /// </summary>
    public static VoucherRegisterRowItem From(VoucherRegisterLineDto v, string typeName) =>
        new(v.VoucherDate, v.VoucherNumber,
            string.IsNullOrWhiteSpace(v.VoucherTypeName) ? typeName : v.VoucherTypeName,
            v.PartyName ?? "-", v.Amount, v.GrossProfit, v.VoucherId, v.Narration, v.GrossProfitPercent)
        {
            PartyGstin = v.PartyGstin,
            PartyState = v.PartyState,
            ReferenceNumber = v.ReferenceNumber,
            Quantity = v.Quantity ?? 0m,
            Taxable = v.TaxableValue ?? 0m,
            Discount = v.Discount ?? 0m,
            OtherCharges = v.OtherCharges ?? 0m,
            Cgst = v.Cgst ?? 0m,
            Sgst = v.Sgst ?? 0m,
            Igst = v.Igst ?? 0m,
            Cess = v.Cess ?? 0m,
            Tax = v.TaxAmount ?? 0m,
            RoundOff = v.RoundOff ?? 0m,
            Paid = v.PaidAmount,
            Balance = v.BalanceAmount,
            SalesmanName = v.SalesmanName,
            RouteName = v.RouteName,
            CashierName = v.CashierName,
            VehicleNumber = v.VehicleNumber,
        };
}
