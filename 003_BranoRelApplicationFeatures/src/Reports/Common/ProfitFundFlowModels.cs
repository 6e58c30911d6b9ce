namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// One entry in the Profit-Fund-Flow report's Net-Profit add-back chain:
/// an expense ledger, the counter ledger on the other side of its voucher
/// entries, and the amount attributed to that counter ledger.
/// <see cref="ExpenseLedgerName"/> is denormalized so the frontend does not
/// need to look the ledger up again.
/// </summary>
public record ProfitFundAddBackEntry(
    Guid ExpenseLedgerId,
    string ExpenseLedgerName,
    Guid CounterLedgerId,
    decimal Amount);
