/*
 * Immutable record describing one branch recovery authorization: who granted it and until when,
 * the branch's identity and contact details, voucher counts and debit totals posted at HQ, and the
 * listed limitations.
 */
namespace BranoRel.Application.Features.BranchSync;

public record BranchRecoverySummaryDto(
    Guid AuthorizationId,
    string Reason,
    string AuthorizedByName,
    DateTimeOffset AuthorizedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    string BranchCode,
    string BranchName,
    string? Gstin,
    string? Address,
    string? City,
    string? State,
    string? Pincode,
    string? PhoneNumber,
    string? Email,
    int RecoverableVouchers,
    int NotYetAppliedAtHq,
    int HqPostedVouchers,
    decimal HqPostedDebitTotal,
    DateOnly? FirstVoucherDate,
    DateOnly? LastVoucherDate,
    DateTimeOffset? LastReceivedAtUtc,
    int MasterPackages,
    IReadOnlyList<string> Limitations);
