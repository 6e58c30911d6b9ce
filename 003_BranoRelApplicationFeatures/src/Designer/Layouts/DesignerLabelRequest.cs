/*
 * Record naming a stock item and copy count; batch, dates and prices default to null.
 */
namespace BranoRel.Application.Features.Designer.Layouts;
public sealed record DesignerLabelRequest(
    Guid StockItemId,
    int Copies,
    string? Batch = null,
    DateOnly? MfgDate = null,
    DateOnly? ExpDate = null,
    decimal? Price = null,
    decimal? Mrp = null);
