/*
 * Immutable positional record holding one item's identifiers, tax, unit, pricing and grouping
 * values; nullable fields may be absent.
 */
namespace BranoRel.Application.Features.Designer.Layouts;
public sealed record DesignerItemInfo(
    Guid Id,
    string Name,
    string Code,
    string? Barcode,
    string? Alias,
    string? Hsn,
    decimal? GstPercent,
    string Unit,
    decimal SalesRate,
    decimal? Mrp,
    string? Group,
    string? Category,
    string? Description);
