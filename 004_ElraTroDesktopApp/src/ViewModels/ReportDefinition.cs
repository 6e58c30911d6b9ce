using System;
using System.Text.Json;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Core;
using BranoRel.Domain.Enums;
namespace ElraTro.Desktop.App.ViewModels;

/// <summary>One report in the catalogue.</summary>
public record ReportDefinition(
    string Key, string Title, string Category, string Description, string Path,
    ReportParams Params, string? ExtraQuery = null)
{
    /// <summary>Which screen renders this definition.</summary>
    public ReportScreen Screen { get; init; }

    /// <summary>The day-book a register is built for. Null otherwise.</summary>
    public VoucherCategory? RegisterCategory { get; init; }

    /// <summary>Which lookup the filter bar offers, if any.</summary>
    public ReportPicker Picker { get; init; }

    /// <summary>The server query behind that picker.</summary>
    public string? PickerQueryName { get; init; }

    /// <summary>The query parameter that carries the report's as-of date. A definition whose query names it
    /// differently overrides it.</summary>
    public string AsOfParamName { get; init; } = "asOfDate";

    /// <summary>The query's "to" date parameter — <c>toDate</c> by convention. Overridable the same way.</summary>
    public string ToParamName { get; init; } = "toDate";

    /// <summary>The query's "from" date parameter — <c>fromDate</c> by default.</summary>
    public string FromParamName { get; init; } = "fromDate";

    /// <summary>The name the Items picker's choice is passed under — <c>itemGroupId</c> by default.</summary>
    public string ItemPickerQueryName { get; init; } = "itemGroupId";

    /// <summary>Whether the item picker also allows choosing all items.</summary>
    public bool ItemPickerAllowsAll { get; init; }

    /// <summary>Whether the report reads the company master as a query.</summary>
    public bool CompanyAsQuery { get; init; }

    /// <summary>Whether the report is scoped to one group.</summary>
    public bool GroupScoped { get; init; }

    /// <summary>The report's default date window, in days. 0 = a plain report, whose two date boxes start empty.</summary>
    public int DefaultPeriodDays { get; init; }

    /// <summary>Restrict the report's result to the rows of this one output table. Null = no restriction.</summary>
    public string? OnlyTable { get; init; }

    /// <summary>Per-row keep/drop test applied to the report's rows. Null = keep every row.</summary>
    public Func<JsonElement, bool>? RowFilter { get; init; }

    /// <summary>The column whose distinct values the report groups by. Null everywhere else.</summary>
    public string? GroupByColumn { get; init; }

    /// <summary>Resolves this report's query at the time the report is opened. Null where the catalogue's own
    /// query is fine.</summary>
    public Func<string>? DynamicQuery { get; init; }

    /// <summary>The chord that opens this report. Empty for most of the catalogue.</summary>
    public string Shortcut { get; init; } = "";

    /// <summary>Which compliance hub tab this report belongs to. Null on every other report.</summary>
    public int? ComplianceTab { get; init; }

    /// <summary>Whether the filter bar shows the rate box for this report.</summary>
    public bool RatePicker { get; init; }

    /// <summary>Whether the filter bar shows the GSTIN box for this report.</summary>
    public bool GstinPicker { get; init; }

    /// <summary>Whether this report's two date boxes start today rather than empty.</summary>
    public bool DefaultToday { get; init; }

    /// <summary>Whether the two date boxes start at the first and the last day of the last completed month.</summary>
    public bool DefaultLastCompletedMonth { get; init; }

    /// <summary>Whether this report's data comes as one answer rather than a list.</summary>
    public bool SinglePage { get; init; }

    /// <summary>Whether this report's result is a per-movement analysis.</summary>
    public bool MovementAnalysis { get; init; }

    /// <summary>Whether this report's result is a per-account analysis.</summary>
    public bool AccountAnalysis { get; init; }

    /// <summary>Whether this report's picker offers ledgers.</summary>
    public bool LedgerPicker { get; init; }

    /// <summary>Whether this report's picker offers voucher categories.</summary>
    public bool CategoryPicker { get; init; }

    /// <summary>Whether the account picker also offers all accounts.</summary>
    public bool AccountPickerAllowsAll { get; init; }
}
