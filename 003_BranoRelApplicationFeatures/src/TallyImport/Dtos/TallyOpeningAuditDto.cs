using System.Collections.Generic;

namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>
/// Reconciliation snapshot for the ledger-WISE opening: does every Tally ledger opening
/// match its imported OpeningBalances row? <see cref="Mismatched"/> counts are the ones
/// still off after the most recent apply (or after a fresh check).
/// </summary>
public record TallyOpeningAuditDto(
    decimal TallyDebit,
    decimal TallyCredit,
    decimal ErpDebit,
    decimal ErpCredit,
    int Mismatched,
    int Fixed,
    List<TallyOpeningMismatchDto> Items);
