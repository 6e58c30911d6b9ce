/*
 * Defines the row shapes for recycle-bin listings, with one record per soft-deleted voucher and
 * one per soft-deleted ledger, each recording when it was deleted and, where known, by whom.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.RecycleBin.Dtos;

/// <summary>
/// Shape returned by GET /api/v1/recycle-bin rows.
/// </summary>
public record RecycleBinVoucherDto(
    Guid Id,
    Guid VoucherTypeId,
    string VoucherTypeName,
    VoucherCategory VoucherCategory,
    string VoucherNumber,
    DateOnly VoucherDate,
    Guid? PartyLedgerId,
    string? PartyLedgerName,
    VoucherStatus Status,
    bool HasIrn,
    DateTimeOffset DeletedAtUtc,
    string? DeletedByUserName);

/// <summary>
/// Ledger row, where the opening balance amount is paired with its BalanceType and the account
/// group name may be null.
/// </summary>
public record RecycleBinLedgerDto(
    Guid Id,
    string Name,
    Guid AccountGroupId,
    string? AccountGroupName,
    decimal OpeningBalance,
    BalanceType OpeningBalanceType,
    DateTimeOffset DeletedAtUtc,
    string? DeletedByUserName);
