/*
 * Immutable records for reading and updating a report head's configuration. The read record holds
 * the IDs of the mapped account groups, ledgers and item groups together with their names. The
 * update record, keyed by HeadKey, sends back only IDs.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// The account-group and ledger lists are required, while the item-group lists and
/// DefaultMappingNote default to null when omitted.
/// </summary>
public record GpPlHeadConfigDto(
    string HeadKey,
    string DisplayName,
    string Section,
    string? CalculationLogicNote,
    int DisplayOrder,
    bool IsConfigurable,
    IReadOnlyList<Guid> AccountGroupIds,
    IReadOnlyList<string> AccountGroupNames,
    IReadOnlyList<Guid> LedgerIds,
    IReadOnlyList<string> LedgerNames,
    IReadOnlyList<Guid> ExcludedLedgerIds,
    IReadOnlyList<string> ExcludedLedgerNames,
    IReadOnlyList<Guid>? ItemGroupIds = null,
    IReadOnlyList<string>? ItemGroupNames = null,
    IReadOnlyList<Guid>? ExcludedItemGroupIds = null,
    IReadOnlyList<string>? ExcludedItemGroupNames = null,
    string? DefaultMappingNote = null
);

/// <summary>
/// Only the exclusion and item-group lists are optional, and they stay null when omitted.
/// </summary>
public record UpdateGpPlHeadConfigRequest(
    string HeadKey,
    IReadOnlyList<Guid> AccountGroupIds,
    IReadOnlyList<Guid> LedgerIds,
    string? CalculationLogicNote,
    IReadOnlyList<Guid>? ExcludedLedgerIds = null,
    IReadOnlyList<Guid>? ItemGroupIds = null,
    IReadOnlyList<Guid>? ExcludedItemGroupIds = null
);
