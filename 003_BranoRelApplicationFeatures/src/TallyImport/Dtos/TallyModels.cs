using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>
/// One issue the bulk action could not apply. VoucherNumber is nullable, so Reason and IssueId are
/// the only fields always set.
/// </summary>
public record TallySyncIssueActionFailureDto(Guid IssueId, string? VoucherNumber, string Reason);

/// <summary>
/// Outcome of a bulk action on sync issues. Updated and Skipped are counts, and Failures defaults
/// to null, so a caller must treat null the same as an empty list.
/// </summary>
public record TallySyncIssueActionResultDto(
    int Updated,
    int Skipped,
    IReadOnlyList<TallySyncIssueActionFailureDto>? Failures = null
);

/// <summary>A vouchers_extra row Tally reported, optionally scoped to one kind (e.g. NET_AFFECTING).</summary>
public record TallyReportedExtraDto(Guid VoucherId, string? Kind);

/// <summary>
/// Counts from recording a parity report: rows recorded and rows resolved.
/// </summary>
public record TallyParityReportResultDto(int Recorded, int Resolved);

/// <summary>
/// A closing stock parsed out of a Tally SVC_STOCK collection. Value is the signed amount (negative
/// when Tally records stock against the company). QuantityExact is false when the quantity was
/// pre-formatted text (a unit suffix / digit-grouping comma) and could not be parsed without loss.
/// </summary>
public record ParsedTallyStockClosing(
    string Name,
    string? TallyGuid,
    string? Unit,
    decimal Quantity,
    bool QuantityExact,
    decimal Value
);

/// <summary>
/// One per-item difference between Tally and ERP closing stock. Kind separates a numeric mismatch
/// (both sides have the item) from items present on only one side. CurrentMethod and MatchingMethods
/// name the item's valuation method and the methods that would match the Tally-side value.
/// </summary>
public record TallyStockMismatchDto(
    string Name,
    string? Unit,
    decimal TallyQty,
    decimal ErpQty,
    decimal TallyValue,
    decimal ErpValue,
    string Kind,
    string Reason,
    string? CurrentMethod = null,
    IReadOnlyList<string>? MatchingMethods = null
);
