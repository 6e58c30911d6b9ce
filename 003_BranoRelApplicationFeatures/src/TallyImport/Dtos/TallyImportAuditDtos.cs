/*
 * Immutable records for a masters audit result: two flags, row and extra lists, and optional
 * sections for opening, closing, stock opening, deleted entries and group placement.
 */
using System;
using System.Collections.Generic;
namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>
/// Trailing sections default to null, so a caller can omit any of them.
/// </summary>
public record TallyMastersAuditDto(
    bool Applied,
    bool Reliable,
    List<TallyMasterAuditRowDto> Rows,
    List<TallyMasterExtraDto> Extras,
    TallyOpeningAuditDto? Opening = null,
    TallyClosingAuditDto? Closing = null,
    TallyStockOpeningAuditDto? StockOpening = null,
    List<TallyDeletedInErpDto>? DeletedInErp = null,
    TallyGroupPlacementAuditDto? GroupPlacement = null);

public record TallyGroupPlacementMismatchDto(
    string Kind,
    string Name,
    string TallyParent,
    string ErpParent);

/// <summary>
/// Mismatched is stored separately and is not computed from Items.
/// </summary>
public record TallyGroupPlacementAuditDto(
    int Mismatched,
    List<TallyGroupPlacementMismatchDto> Items);

/// <summary>
/// DeletedAtUtc may be null.
/// </summary>
public record TallyDeletedInErpDto(
    string Category,
    string Name,
    string Group,
    decimal TallyBalance,
    DateTimeOffset? DeletedAtUtc);

public record TallyOpeningMismatchDto(
    string Name,
    string Group,
    decimal TallyOpening,
    decimal ErpOpening,
    string Kind);
