/*
 * Immutable positional records that carry sync issue data: the details of one issue, an open count
 * for each kind, and a list wrapper that joins items with totals.
 */
namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>
/// Voucher fields from both ERP and Tally are nullable, so an issue can be built with either side's
/// values absent.
/// </summary>
public record TallySyncIssueDto(
    Guid Id,
    string Kind,
    string Status,
    Guid? VoucherId,
    string? ErpVoucherType,
    string? ErpVoucherNumber,
    DateOnly? ErpVoucherDate,
    decimal? ErpAmount,
    string? TallyVoucherType,
    string? TallyVoucherNumber,
    string? TallyGuid,
    decimal? TallyAmount,
    string? Description,
    string? Resolution,
    bool AutoResolved,
    DateTimeOffset DetectedAtUtc,
    DateTimeOffset LastSeenAtUtc,
    DateTimeOffset? ResolvedAtUtc,
    string? VoucherStatus,
    bool VoucherDeleted,
    string? CurrentVoucherType,
    string? CurrentVoucherNumber);

public record TallySyncIssueKindCountDto(string Kind, int Open);

/// <summary>
/// TotalCount and OpenCount are stored separately and are not derived from Items.
/// </summary>
public record TallySyncIssueListDto(
    IReadOnlyList<TallySyncIssueDto> Items,
    int TotalCount,
    int OpenCount,
    IReadOnlyList<TallySyncIssueKindCountDto> OpenByKind);
