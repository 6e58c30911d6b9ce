using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>
/// Reconciliation snapshot for the ledger-WISE BALANCE SHEET closing: per ledger, ERP's
/// computed closing against Tally's TBalance as of <see cref="AsOfDate"/>.
/// </summary>
public record TallyClosingAuditDto(
    DateOnly AsOfDate,
    decimal TallyDebit,
    decimal TallyCredit,
    decimal ErpDebit,
    decimal ErpCredit,
    int Mismatched,
    List<TallyClosingMismatchDto> Items);
