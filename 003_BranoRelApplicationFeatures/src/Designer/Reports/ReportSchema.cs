/*
 * Names the five row sources a report can draw from, with All gathering them in one array. The
 * records here describe a source, its fields and whether it uses a date range.
 */
namespace BranoRel.Application.Features.Designer.Reports;

// Which rows a report is built over.
public static class ReportSources
{
    public const string Vouchers = "vouchers";
    public const string ItemLines = "itemLines";
    public const string LedgerLines = "ledgerLines";
    public const string Ledgers = "ledgers";
    public const string StockItems = "stockItems";

    public static readonly string[] All = { Vouchers, ItemLines, LedgerLines, Ledgers, StockItems };
}

public record ReportFieldDto(
    string Key,
    string Label,
    string Group,
    string Type,
    string? DefaultFormat);

public record ReportSourceDto(
    string Key,
    string Name,
    string Description,
    IReadOnlyList<ReportFieldDto> Fields,
    bool UsesDateRange);
