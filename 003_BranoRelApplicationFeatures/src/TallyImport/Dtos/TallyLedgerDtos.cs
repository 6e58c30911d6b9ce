using BranoRel.Application.Features.Reports.Dtos;

namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>
/// One ledger line with the balance carried after it, so entries must be kept in posting order for
/// RunningBalance to read correctly.
/// </summary>
public record TallyLedgerEntryDto(
    DateOnly VoucherDate,
    string VoucherType,
    string? VoucherNumber,
    string? NarrationPrefix,
    decimal Debit,
    decimal Credit,
    decimal RunningBalance)  // signed: positive = Dr, negative = Cr
{
    /// <summary>
    /// Parameterless constructor lets serializers and binders create the record; VoucherType starts
    /// null despite being non-nullable.
    /// </summary>
    public TallyLedgerEntryDto() : this(default, default!, default, default, default, default, default) { }
}

/// <summary>
/// ClosingBalance should equal OpeningBalance + TotalDebit − TotalCredit under the Dr-positive sign
/// rule, e.g. 500 + 200 − 900 = −200, a 200 Cr closing.
/// </summary>
public record TallyLedgerDto(
    string LedgerName,
    DateTime? FromDate,
    DateTime? ToDate,
    decimal OpeningBalance,           // signed: positive = Dr, negative = Cr
    decimal TotalDebit,
    decimal TotalCredit,
    decimal ClosingBalance,           // signed
    List<TallyLedgerEntryDto> Entries)
{
    /// <summary>
    /// Entries starts null here, not empty, so readers must handle a missing list.
    /// </summary>
    public TallyLedgerDto() : this(default!, default, default, default, default, default, default, default!) { }
}

/// <summary>
/// Per-period signed closing balance — returned by the Day Book's period mode so the front-end
/// can show a daily / weekly / monthly trend of cash & bank balance without issuing a second query.
/// </summary>
public record TallyLedgerPeriodClosingDto(
    string Bucket,             // human-readable bucket label ("17 Jun", "Week 24", "Jun 2025")
    DateOnly PeriodEnd,        // last day in the bucket
    decimal ClosingBalance,    // signed: positive = Dr, negative = Cr
    decimal PeriodDebit,       // signed delta inside the period: positive = Dr-inflow, negative = Cr-outflow
    decimal PeriodCredit)
{
    /// <summary>
    /// Bucket starts null; only the positional form fills every field.
    /// </summary>
    public TallyLedgerPeriodClosingDto() : this(default!, default, default, default, default) { }
}

// ── Party Ledger Summary (Closing Balance Report) ───────────────────────────

public record TallyPartyLedgerSummaryGroupDto(
    string LedgerGroup,
    int LedgerCount,
    decimal NetClosingBalance,    // signed: Dr positive, Cr negative
    List<LedgerReportDto> Ledgers)
{
    /// <summary>
    /// Ledgers starts null in this form; LedgerCount is set separately and is not derived from the
    /// list.
    /// </summary>
    public TallyPartyLedgerSummaryGroupDto() : this(default!, default, default, default!) { }
}
