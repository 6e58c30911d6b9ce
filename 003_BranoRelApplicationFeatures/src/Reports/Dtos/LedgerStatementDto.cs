using System;
using System.Collections.Generic;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// The Cogs, GrossProfit and GrossProfitPercent fields are null unless they were computed for the
/// line. A null therefore means "not applicable", which is different from a value of zero.
/// </summary>
public record LedgerStatementLineDto(
    Guid VoucherId,
    DateOnly VoucherDate,
    string VoucherNumber,
    string VoucherTypeName,
    string? Narration,
    decimal Debit,
    decimal Credit,
    decimal RunningBalance,
    BalanceType RunningBalanceType,
    VoucherCategory Category,
    decimal? Cogs = null,
    decimal? GrossProfit = null,
    decimal? GrossProfitPercent = null,
    /// <summary>
    /// The lead "other ledger" on this voucher line: the contra party by
    /// default, or (when the statement's EffectiveScope is OtherLedger) the
    /// EXCLUDED party — e.g. for a 3-ledger Payment on the Creditors
    /// Statement it is the Payment Account, not the contra Parties.
    /// Null if not determinable. Additive nullable — Flutter ignores it.
    ///
    /// See the in-repo "entry-screen contract": a screen is an entry point
    /// onto a UNIVERSAL statement; the statement is scoped to its standing
    /// ledger and everything else reads as "other ledger" — for sales that is
    /// the customer, for purchases the supplier, for creditors the counterparty.
    /// </summary>
    string? ContraLedgerName = null);

/// <summary>
/// Opening and closing balances are unsigned amounts, each paired with a BalanceType giving its
/// side. The same pairing applies to every line's RunningBalance, so the sign of the number must
/// never be read as the side.
/// </summary>
public record LedgerStatementDto(
    Guid LedgerId,
    string LedgerName,
    DateOnly FromDate,
    DateOnly ToDate,
    decimal OpeningBalance,
    BalanceType OpeningBalanceType,
    IReadOnlyList<LedgerStatementLineDto> Lines,
    decimal ClosingBalance,
    BalanceType ClosingBalanceType);
