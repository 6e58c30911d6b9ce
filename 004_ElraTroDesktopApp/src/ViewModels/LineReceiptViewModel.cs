using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using BranoRel.Application.Features.RouteCollections;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// One sheet — a van load sheet or a standalone route sheet — as a pickable source.
/// </summary>
public sealed record LineReceiptSource(Guid Id, string Name, bool IsLoadSheet)
{
    /// <summary>
    /// The pickers show this as the item text.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// One outstanding bill — an invoice still owing, or the on-account row holding the party's
/// unbilled / opening balance — ticked at the counter when it is paid off in full.
/// Partial settlement is expressed by typing less than the shown pending amount.
/// </summary>
public partial class LineReceiptBillRow : ObservableObject
{
    /// <summary>
    /// Every tick on this bill is reported back to the owning customer row so its tick and amount
    /// follow.
    /// </summary>
    private readonly LineReceiptCustomerRow _owner;

    public LineReceiptBillRow(LineReceiptCustomerRow owner, RouteCollectionBillDto bill)
    {
        _owner = owner;
        Bill = bill;
    }

    public RouteCollectionBillDto Bill { get; }

    /// <summary>
    /// Invoices without an invoice number fall back to the bill reference.
    /// </summary>
    public string Reference => Bill.IsOnAccount ? "Opening / unbilled balance" : Bill.InvoiceNumber ?? Bill.BillReference;

    public string DateText => (Bill.BillDate?.ToString("dd-MM-yyyy") ?? string.Empty)
        + (Bill.OverdueDays is > 0 ? $" · {Bill.OverdueDays} day(s)" : string.Empty)
        + (Bill.OriginalAmount != Bill.PendingAmount
            ? " · bill " + RouteCollectionRules.Money(Bill.OriginalAmount) : string.Empty)
        + (Bill.OnSheet ? " · on this trip" : string.Empty);

    public string PendingText => RouteCollectionRules.Money(Bill.PendingAmount);

    [ObservableProperty]
    private bool _isTicked;

    partial void OnIsTickedChanged(bool value) => _owner.BillTicked();
}

/// <summary>
/// One customer to receive payment from, with its outstanding bills. Ticking a bill marks
/// the customer received; settling for less is by amount, not by ticking bills.
/// </summary>
public partial class LineReceiptCustomerRow : ObservableObject
{
    // Guards against ticking one switch from firing the handler for each bill it ticks.
    private bool _syncing;
    private readonly Action _changed;

    public LineReceiptCustomerRow(RouteCollectionCustomerDto customer, Action changed)
    {
        Customer = customer;
        _changed = changed;
        foreach (var bill in customer.Bills) Bills.Add(new LineReceiptBillRow(this, bill));
    }

    public RouteCollectionCustomerDto Customer { get; }

    public string Name => Customer.Name;

    /// <summary>
    /// A sequence of zero or below is treated as unsequenced and shows nothing.
    /// </summary>
    public string SequenceText => Customer.Sequence > 0 ? $"#{Customer.Sequence}" : string.Empty;

    public string InfoText => (string.IsNullOrWhiteSpace(Customer.Phone)
            ? "No phone"
            : "📞 " + Customer.Phone)
        + $" · {Customer.Bills.Count(b => !b.IsOnAccount)} invoice(s) · balance "
        + (Customer.Balance >= 0 ? "Dr " + RouteCollectionRules.Money(Customer.Balance) : "Cr " + RouteCollectionRules.Money(-Customer.Balance))
        + (Customer.CollectedToday > 0 ? " · collected today " + RouteCollectionRules.Money(Customer.CollectedToday) : string.Empty)
        + (Customer.Advance > 0 ? " · advance " + RouteCollectionRules.Money(Customer.Advance) : string.Empty);

    public string DueText => RouteCollectionRules.Money(Customer.TotalPending);

    /// <summary>True when money was already taken from this customer today — still
    /// payable again, since more bills may be outstanding.</summary>
    public bool CollectedToday => Customer.CollectedToday > 0;

    [ObservableProperty]
    private bool _isTicked;

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private string _amountText = string.Empty;

    [ObservableProperty]
    private string _hint = string.Empty;

    [ObservableProperty]
    private bool _hasError;

    /// <summary>
    /// The bills shown: every outstanding invoice plus the on-account row.
    /// </summary>
    public ObservableCollection<LineReceiptBillRow> Bills { get; } = new();

    /// <summary>The pending amount of the ticked bills — the basis for detecting a part
    /// payment.</summary>
    public decimal TickedPending => Math.Round(
        Bills.Where(b => b.IsTicked).Sum(b => b.Bill.PendingAmount), 2, MidpointRounding.AwayFromZero);

    public decimal Amount => ParseAmount(AmountText);

    /// <summary>
    /// Commas and the rupee sign are removed, so "₹1,250.505" parses as 1250.505 and rounds to
    /// 1250.51. Empty, unparsable, zero or negative text gives 0.
    /// </summary>
    public static decimal ParseAmount(string? text)
    {
        return decimal.TryParse((text ?? string.Empty).Replace(",", string.Empty).Replace("₹", string.Empty).Trim(),
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture,
            out var value) && value > 0m
            ? Math.Round(value, 2, MidpointRounding.AwayFromZero)
            : 0m;
    }

    /// <summary>
    /// Zero or below gives an empty box rather than "0", and trailing zeros are dropped, e.g.
    /// 1250.50 shows as "1250.5".
    /// </summary>
    private static string Text(decimal value) => value <= 0m
        ? string.Empty
        : value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    partial void OnIsTickedChanged(bool value)
    {
        // Ticking each bill below calls back into BillTicked; the flag stops that from recomputing
        // the amount mid-loop.
        if (_syncing) return;
        _syncing = true;
        foreach (var bill in Bills) bill.IsTicked = value;
        // Ticking prefills the amount with the whole balance now due; unticking clears it.
        AmountText = value
            ? Text(Math.Round(Bills.Sum(b => b.Bill.PendingAmount), 2, MidpointRounding.AwayFromZero))
            : string.Empty;
        _syncing = false;
        // Refresh runs after the flag is cleared so the hint and the parent's totals see the final
        // state.
        Refresh();
    }

    partial void OnAmountTextChanged(string value)
    {
        if (_syncing) return;
        _syncing = true;
        // Naming an amount for a customer is the same as ticking them — the common case.
        if (Amount > 0m && !IsTicked)
        {
            IsTicked = true;
            foreach (var bill in Bills) bill.IsTicked = true;
        }
        _syncing = false;
        Refresh();
    }

    /// <summary>
    /// Called by a bill row as it is ticked.
    /// </summary>
    internal void BillTicked()
    {
        if (_syncing) return;
        _syncing = true;
        var any = Bills.Any(b => b.IsTicked);
        IsTicked = any;
        // The amount resets to the ticked bills' pending total, so a typed part amount is
        // overwritten by any bill tick.
        AmountText = any ? Text(TickedPending) : string.Empty;
        _syncing = false;
        Refresh();
    }

    private void Refresh()
    {
        var error = Error;
        HasError = error is not null;
        var pending = TickedPending;
        // Amount 700 against 1,000 ticked gives -300, a part payment; 1,200 gives 200 extra on
        // account.
        var remaining = IsTicked ? Math.Round(Amount - pending, 2, MidpointRounding.AwayFromZero) : 0m;
        Hint = error
               ?? (remaining < 0
                   ? "Part paid: " + RouteCollectionRules.Money(-remaining) + " stays due"
                   : remaining > 0 ? RouteCollectionRules.Money(remaining) + " extra on account" : string.Empty);
        _changed();
    }

    public string? Error
    {
        get
        {
            if (!IsTicked) return null;
            // Unlike ParseAmount, the rupee sign is not stripped here, so "₹500" is reported as an
            // error even though Amount reads 500.
            var text = (AmountText ?? string.Empty).Replace(",", string.Empty).Trim();
            if (text.Length == 0) return "Enter the amount received";
            if (!decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var value) || value <= 0m)
            {
                return "The amount must be more than zero";
            }

            if (value > 999999999m) return "The amount is too large";
            // Rejects over-precise input such as 10.005 instead of silently rounding it as Amount
            // does.
            if (decimal.Round(value, 2) != value) return "At most two decimals (paise)";
            return null;
        }
    }

    public RouteCollectionEntryRequest? ToEntry()
    {
        // Unticked rows or a zero amount produce no entry, so they are skipped when collecting
        // entries.
        if (!IsTicked || Amount <= 0m) return null;
        // The on-account row has no invoice to settle, so only real bill references are sent; with
        // none the request carries null.
        var references = Bills.Where(b => b.IsTicked && !b.Bill.IsOnAccount).Select(b => b.Bill.BillReference).ToList();
        // The last argument is always null from this row.
        return new RouteCollectionEntryRequest(Customer.LedgerId, Amount, references.Count > 0 ? references : null, null);
    }
}
