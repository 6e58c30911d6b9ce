using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.BankReconciliation;

/// <summary>
/// Dashboard KPIs of the reconciliation worklist.
/// </summary>
public record ReconSummaryDto(
    int     AwaitingCount,     // imported credits not yet credited to an invoice
    decimal AwaitingAmount,
    int     CreditedCount,     // reconciled
    int     NotCreditedCount,  // signalled not paid at all
    int     UnmatchedLineCount,// auto-match missed it entirely
    decimal UnmatchedLineAmount);

/// <summary>Summary plus the payment rows of the reconciliation worklist.</summary>
public record ReconPaymentsResultDto(
    ReconSummaryDto Summary,
    IReadOnlyList<ReconPaymentDto> Payments);

/// <summary>One row of a bank statement.</summary>
public record BankLineInput(
    DateOnly  Date,
    string    Description,
    string?   Reference,
    decimal?  Debit,
    decimal?  Credit,
    decimal?  Balance);

/// <summary>
/// Statement upload payload. BankLedgerId is nullable, so an import can be sent without naming a
/// ledger; each row carries Debit, Credit and Balance as separate nullable amounts.
/// </summary>
public record ImportBankStatementRequest(
    string              FileName,
    List<BankLineInput> Lines,
    Guid?               BankLedgerId);

/// <summary>
/// Counts from one import run under a single BatchId, split into credits stored, duplicates skipped
/// and non-credit rows skipped, plus how many rows were auto-matched.
/// </summary>
public record ImportBankStatementResult(
    Guid BatchId,
    int  TotalRows,
    int  CreditsStored,
    int  DuplicatesSkipped,
    int  NonCreditSkipped,
    int  AutoMatched);

/// <summary>
/// Both identifiers are nullable, so a request may name a statement line, a ledger, both or
/// neither.
/// </summary>
public record MarkCreditedRequest(
    Guid? StatementLineId,
    Guid? BankLedgerId,
    string? Note);
