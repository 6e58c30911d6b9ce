namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// One line of the Gross Profit and Profit &amp; Loss statement catalog.
/// </summary>
public record GpPlCatalogItem(
    string Key,
    string Name,
    string Section,
    string CalculationLogic,
    bool IsCalculated,
    bool IsSubtotalOrTotal,
    int DisplayOrder,
    string[]? DefaultSearchKeywords = null);
