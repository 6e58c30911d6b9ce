/*
 * Immutable records for moving vouchers between HQ and branches: an HQ-side view of a voucher sent
 * to a branch, a branch-side copy with a JSON payload, a request to send a voucher to a branch,
 * and a branch acknowledgement.
 */
using System;

namespace BranoRel.Application.Features.BranchSync.HqVouchers;

/// <summary>
/// DeliveredAtUtc and AppliedAtUtc are nullable, so they can be null where no such time is
/// recorded; SentAtUtc is always present.
/// </summary>
public sealed record HqBranchVoucherDto(
    Guid         Id,
    Guid         BranchId,
    string       BranchCode,
    string       BranchName,
    Guid         VoucherId,
    string       VoucherNumber,
    string       VoucherTypeName,
    DateOnly     VoucherDate,
    decimal      Amount,
    int          Revision,
    string       Status,
    int          Attempts,
    string       LastError,
    DateTimeOffset  SentAtUtc,
    DateTimeOffset? DeliveredAtUtc,
    DateTimeOffset? AppliedAtUtc,
    string       BranchVoucherNumber);

/// <summary>
/// Carries the voucher as PayloadJson together with a SHA-256 checksum string.
/// </summary>
public sealed record BranchHqVoucherDto(
    Guid     Id,
    Guid     VoucherId,
    string   VoucherNumber,
    string   VoucherTypeName,
    DateOnly VoucherDate,
    decimal  Amount,
    int      Revision,
    string   PayloadJson,
    string   ChecksumSha256);

public sealed record SendVoucherToBranchRequest(
    Guid VoucherId,
    Guid BranchId);

/// <summary>
/// ErrorMessage and VoucherNumber are nullable, so an acknowledgement may omit either.
/// </summary>
public sealed record HqVoucherAckRequest(
    int     Revision,
    bool    Success,
    string? ErrorMessage,
    string? VoucherNumber);
