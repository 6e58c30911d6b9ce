namespace BranoRel.Application.Features.LoadSheets;

/// <summary>
/// Totals across the entire route preview.
/// </summary>
public record LoadSheetTotalsDto(
    int Parties,
    int Bills,
    int Items,
    decimal Quantity,
    decimal Amount,
    decimal Weight
);
