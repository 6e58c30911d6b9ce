/*
 * One points history row; VoucherNumber defaults to null, so callers may omit it.
 */
namespace BranoRel.Application.Features.Loyalty.Dtos;

using BranoRel.Domain.Entities.Loyalty;

public record PartyRewardPointsHistoryEntryDto(
    Guid Id,
    DateTime CreatedAtUtc,
    int Points,
    RewardPointTransactionType TransactionType,
    string? Narration,
    string? VoucherNumber = null);
