using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Pos;

/// <summary>
/// A cashier shift: totals build up while it is Open, and the counted cash and difference are fixed
/// when it is closed.
/// </summary>
public class CashierShift : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public DateOnly Date { get; private set; }
    public string ShiftNumber { get; private set; }    // e.g. "SH-2026-05-12-01"
    public string ShiftName { get; private set; }       // Morning / Evening / General
    public string CounterNumber { get; private set; }   // Counter 01 / Counter 02
    public string? CashierId { get; private set; }     // e.g. Identity user id
    public string CashierName { get; private set; }    // evaluated cashier name
    public DateTimeOffset OpenedAtUtc { get; private set; }
    public DateTimeOffset? ClosedAtUtc { get; private set; }
    public decimal OpeningFloat { get; private set; }   // cash: petty float to start shift
    public decimal CashSales { get; private set; }      // accumulated during shift
    public decimal CardSales { get; private set; }      // accumulated during shift
    public decimal UpiSales { get; private set; }       // accumulated during shift
    public decimal OtherSales { get; private set; }     // accumulated during shift
    public decimal TotalSales { get; private set; }     // CashSales + CardSales + UpiSales + OtherSales
    public decimal CashRefunds { get; private set; }    // cash paid back to customers (reduces physical cash)
    public decimal CashPaidIn { get; private set; }     // cash added manually (e.g. change top-up / withdrawal reverse)
    public decimal CashPaidOut { get; private set; }    // cash paid out for petty expenses (withdrawal / cash out)
    public decimal ExpectedCash { get; private set; }   // OpeningFloat + CashSales - CashRefunds + CashPaidIn - CashPaidOut
    public decimal ActualCash { get; private set; }     // physical count at close
    public decimal Difference { get; private set; }     // ActualCash - ExpectedCash (negative = shortage)
    public int BillCount { get; private set; }         // total NON-REFUNDED bills count in this shift

    // Cash denomination counts (detailed physical count reporting)
    public int Notes2000 { get; private set; }
    public int Notes500 { get; private set; }
    public int Notes200 { get; private set; }
    public int Notes100 { get; private set; }
    public int Notes50 { get; private set; }
    public int Notes20 { get; private set; }
    public int Notes10 { get; private set; }
    public int Notes5 { get; private set; }
    public int Coins2 { get; private set; }
    public int Coins1 { get; private set; }

    public string? SupervisorName { get; private set; } // Supervisor who verified
    public string? ClosingRemarks { get; private set; }
    public ShiftStatus Status { get; private set; } = ShiftStatus.Open;

    private CashierShift() { }

    public CashierShift(
        Guid companyId,
        DateOnly date,
        string shiftNumber,
        string shiftName,
        string counterNumber,
        string cashierName,
        decimal openingFloat,
        string? cashierId = null,
        DateTimeOffset? openedAtUtc = null)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        Date = date;
        ShiftNumber = Guard.AgainstNullOrWhiteSpace(shiftNumber, nameof(shiftNumber));
        // A blank name or counter falls back to a default instead of failing.
        ShiftName = string.IsNullOrWhiteSpace(shiftName) ? "General" : shiftName.Trim();
        CounterNumber = string.IsNullOrWhiteSpace(counterNumber) ? "Counter 01" : counterNumber.Trim();
        CashierName = Guard.AgainstNullOrWhiteSpace(cashierName, nameof(cashierName)).Trim();
        CashierId = cashierId?.Trim();
        OpeningFloat = Math.Max(0m, openingFloat);
        OpenedAtUtc = openedAtUtc ?? DateTimeOffset.UtcNow;
        Status = ShiftStatus.Open;
        // Sets ExpectedCash to the opening float straight away, with Difference 0 while the shift
        // is open.
        RecalculateExpectedCash();
    }

    /// <summary>
    /// Called when an invoice is saved against this shift.
    /// </summary>
    public void RecordTransaction(decimal cash, decimal card, decimal upi, decimal other, bool isRefund = false)
    {
        // Entries after close are ignored without any error, so a late invoice never changes a
        // closed shift.
        if (Status != ShiftStatus.Open) return;

        // A refund records only its cash part; card, UPI and other refunds are ignored and
        // BillCount is not changed.
        if (isRefund)
        {
            CashRefunds += Math.Max(0m, cash);
        }
        else
        {
            CashSales += Math.Max(0m, cash);
            CardSales += Math.Max(0m, card);
            UpiSales += Math.Max(0m, upi);
            OtherSales += Math.Max(0m, other);
            TotalSales = CashSales + CardSales + UpiSales + OtherSales;
            BillCount += 1;
        }

        RecalculateExpectedCash();
    }

    /// <summary>
    /// Replaces the shift totals with values re-computed from scratch.
    /// Keeps BillCount as the count of NON-REFUNDED bills (<paramref name="billCount"/>).
    /// </summary>
    public void UpdateSalesTotals(
        decimal cashSales,
        decimal cardSales,
        decimal upiSales,
        decimal otherSales,
        decimal cashRefunds,
        int billCount,
        decimal cashPaidIn = 0m,
        decimal cashPaidOut = 0m)
    {
        // Unlike RecordTransaction, this has no status check, so it also rewrites a closed shift,
        // and the Difference is recomputed from the stored ActualCash.
        CashSales = Math.Max(0m, cashSales);
        CardSales = Math.Max(0m, cardSales);
        UpiSales = Math.Max(0m, upiSales);
        OtherSales = Math.Max(0m, otherSales);
        TotalSales = CashSales + CardSales + UpiSales + OtherSales;
        CashRefunds = Math.Max(0m, cashRefunds);
        BillCount = Math.Max(0, billCount);
        // Omitting paid-in or paid-out resets them to 0 rather than keeping the earlier values.
        CashPaidIn = Math.Max(0m, cashPaidIn);
        CashPaidOut = Math.Max(0m, cashPaidOut);
        RecalculateExpectedCash();
    }

    /// <summary>
    /// Closes the shift and records actual cash received, denominations, and variance details.
    /// </summary>
    public void CloseShift(
        decimal actualCash,
        int notes2000,
        int notes500,
        int notes200,
        int notes100,
        int notes50,
        int notes20,
        int notes10,
        int notes5,
        int coins2,
        int coins1,
        string? supervisorName = null,
        string? closingRemarks = null,
        DateTimeOffset? closedAtUtc = null)
    {
        // There is no status check, so calling this again recounts and re-closes the shift,
        // overwriting the close time and remarks.
        Notes2000 = Math.Max(0, notes2000);
        Notes500 = Math.Max(0, notes500);
        Notes200 = Math.Max(0, notes200);
        Notes100 = Math.Max(0, notes100);
        Notes50 = Math.Max(0, notes50);
        Notes20 = Math.Max(0, notes20);
        Notes10 = Math.Max(0, notes10);
        Notes5 = Math.Max(0, notes5);
        Coins2 = Math.Max(0, coins2);
        Coins1 = Math.Max(0, coins1);

        // Example: 2 notes of 500, 3 of 100 and 4 coins of 1 give 1304.
        decimal calculatedDenominationTotal =
            (Notes2000 * 2000m) +
            (Notes500 * 500m) +
            (Notes200 * 200m) +
            (Notes100 * 100m) +
            (Notes50 * 50m) +
            (Notes20 * 20m) +
            (Notes10 * 10m) +
            (Notes5 * 5m) +
            (Coins2 * 2m) +
            (Coins1 * 1m);

        // If counts were entered, we can verify or override actual cash with breakdown sum
        ActualCash = calculatedDenominationTotal > 0 ? calculatedDenominationTotal : Math.Max(0m, actualCash);

        // Called while Status is still Open, so this leaves Difference at 0 and the next line sets
        // the real value.
        RecalculateExpectedCash();
        Difference = ActualCash - ExpectedCash;
        Status = ShiftStatus.Closed;
        ClosedAtUtc = closedAtUtc ?? DateTimeOffset.UtcNow;
        SupervisorName = supervisorName?.Trim();
        ClosingRemarks = closingRemarks?.Trim();
    }

    private void RecalculateExpectedCash()
    {
        ExpectedCash = OpeningFloat + CashSales - CashRefunds + CashPaidIn - CashPaidOut;
        // While open, Difference stays 0 so a running shift never shows a variance.
        Difference = Status == ShiftStatus.Closed ? ActualCash - ExpectedCash : 0m;
    }
}
