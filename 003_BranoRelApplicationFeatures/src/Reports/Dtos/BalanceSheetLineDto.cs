/*
 * Carries one ledger's balance-sheet amount, with the ledger's group identified by id and name.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Dtos;

public record BalanceSheetLineDto(
    Guid LedgerId,
    string LedgerName,
    Guid GroupId,
    string GroupName,
    decimal Amount);
