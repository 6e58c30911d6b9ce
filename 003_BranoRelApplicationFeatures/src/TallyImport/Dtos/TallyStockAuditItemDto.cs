namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>One item line of an imported Tally Stock Summary: closing quantity, rate and value.</summary>
public record TallyStockAuditItemDto(
    string Name,
    string? Unit,
    decimal Quantity,
    decimal Rate,
    decimal Value);
