/*
 * Maps a ledger to its DTO; the caller supplies the account group name.
 */
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Common.Mappings;

public interface ILedgerMapper
{
    LedgerDto ToDto(Ledger ledger, string accountGroupName);
}
