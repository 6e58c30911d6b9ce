/*
 * Records one company's end-of-day cash close as a snapshot. Only the constructor assigns the
 * figures, since every setter is private and the class has no other methods. The constructor
 * clamps each incoming count and amount at zero. It then derives TotalSales, TotalExpectedCash and
 * TotalDifference from the clamped values, so the derived totals always match the stored parts
 * they were built from. Status is set to Closed on creation.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Pos;

public class CashDayClose : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public DateOnly Date { get; private set; }
    public string DayCloseNumber { get; private set; }      // e.g. "DC-2026-05-12-01"
    public DateTimeOffset ClosedAtUtc { get; private set; }
    public string ClosedBy { get; private set; }      // evaluated user name
    public DayCloseStatus Status { get; private set; } = DayCloseStatus.Closed;

    // Aggregated metrics from all active shifts
    public int TotalShiftsCount { get; private set; }
    public int TotalBillsCount { get; private set; }
    public decimal TotalOpeningFloat { get; private set; }
    public decimal TotalCashSales { get; private set; }
    public decimal TotalCardSales { get; private set; }
    public decimal TotalUpiSales { get; private set; }
    public decimal TotalOtherSales { get; private set; }
    public decimal TotalSales { get; private set; }          // sum of all above
    public decimal TotalCashRefunds { get; private set; }
    public decimal TotalCashPaidIn { get; private set; }
    public decimal TotalCashPaidOut { get; private set; }
    public decimal TotalExpectedCash { get; private set; }   // TotalOpeningFloat + TotalCashSales - TotalCashRefunds + TotalCashPaidIn - TotalCashPaidOut
    public decimal TotalActualCash { get; private set; }     // its total physical cash count
    public decimal TotalDifference { get; private set; }     // TotalActualCash - TotalExpectedCash
    public decimal CashHandoverOrBankDeposit { get; private set; } // money taken out of counter to safe/bank
    public decimal ClosingCashCarriedForward { get; private set; } // usually 0 if entire cash float is deposited
    public string? Remarks { get; private set; }

    private CashDayClose() { }

    public CashDayClose(
        Guid companyId,
        DateOnly date,
        string dayCloseNumber,
        string closedBy,
        int totalShiftsCount,
        int totalBillsCount,
        decimal totalOpeningFloat,
        decimal totalCashSales,
        decimal totalCardSales,
        decimal totalUpiSales,
        decimal totalOtherSales,
        decimal totalCashRefunds,
        decimal totalActualCash,
        decimal cashHandoverOrBankDeposit,
        decimal closingCashCarriedForward,
        decimal totalCashPaidIn = 0m,
        decimal totalCashPaidOut = 0m,
        string? remarks = null,
        DateTimeOffset? closedAtUtc = null)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        Date = date;
        DayCloseNumber = Guard.AgainstNullOrWhiteSpace(dayCloseNumber, nameof(dayCloseNumber));
        ClosedBy = Guard.AgainstNullOrWhiteSpace(closedBy, nameof(closedBy)).Trim();
        // When closedAtUtc is omitted, the current UTC time at construction is used.
        ClosedAtUtc = closedAtUtc ?? DateTimeOffset.UtcNow;
        Status = DayCloseStatus.Closed;

        // Negative inputs are stored as zero rather than rejected. For example, a totalShiftsCount
        // of -2 becomes 0.
        TotalShiftsCount = Math.Max(0, totalShiftsCount);
        TotalBillsCount = Math.Max(0, totalBillsCount);
        TotalOpeningFloat = Math.Max(0m, totalOpeningFloat);
        TotalCashSales = Math.Max(0m, totalCashSales);
        TotalCardSales = Math.Max(0m, totalCardSales);
        TotalUpiSales = Math.Max(0m, totalUpiSales);
        TotalOtherSales = Math.Max(0m, totalOtherSales);
        // Uses the clamped fields. For example, cash 1000 + card 500 + UPI 300 + other 0 gives
        // 1800.
        TotalSales = TotalCashSales + TotalCardSales + TotalUpiSales + TotalOtherSales;
        TotalCashRefunds = Math.Max(0m, totalCashRefunds);
        TotalCashPaidIn = Math.Max(0m, totalCashPaidIn);
        TotalCashPaidOut = Math.Max(0m, totalCashPaidOut);
        // Worked example: float 500 + cash sales 2000 - refunds 100 + paid in 0 - paid out 200 =
        // 2200. This result is not clamped, so it goes negative when refunds and paid-out exceed
        // float, cash sales and paid-in together.
        TotalExpectedCash = TotalOpeningFloat + TotalCashSales - TotalCashRefunds + TotalCashPaidIn - TotalCashPaidOut;
        TotalActualCash = Math.Max(0m, totalActualCash);
        // A negative value is a shortage. For example, actual 2150 against expected 2200 gives
        // -50.
        TotalDifference = TotalActualCash - TotalExpectedCash;
        // Handover and carried-forward amounts are only clamped at zero. They are not checked
        // against TotalActualCash or against each other.
        CashHandoverOrBankDeposit = Math.Max(0m, cashHandoverOrBankDeposit);
        ClosingCashCarriedForward = Math.Max(0m, closingCashCarriedForward);
        // Null remarks stay null, and other remarks are trimmed.
        Remarks = remarks?.Trim();
    }
}
