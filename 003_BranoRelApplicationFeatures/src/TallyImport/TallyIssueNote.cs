/*
 * Immutable record pairing an issue's kind and description with optional ERP-side and Tally-side
 * values and a suggested resolution.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.TallyImport;

/// <summary>
/// Only the first three values are required; record equality compares all twelve, nulls included.
/// </summary>
public sealed record TallyIssueNote(
    string Kind,
    Guid? VoucherId,
    string Description,
    string? ErpType = null,
    string? ErpNumber = null,
    DateOnly? ErpDate = null,
    decimal? ErpAmount = null,
    string? TallyType = null,
    string? TallyNumber = null,
    string? TallyGuid = null,
    decimal? TallyAmount = null,
    string? AutoResolution = null);
