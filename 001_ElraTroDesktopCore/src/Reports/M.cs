using System.Text.Json;

namespace ElraTro.Desktop.Core.Reports;

/// <summary>
/// Reads the drill keys the reports put on each row object (<c>ledgerId</c>, <c>monthStart</c>, ...)
/// into <see cref="ReportRowMetadata"/>. Keeping this here means a report only declares which fields
/// are drill anchors - it never re-implements the parsing.
/// </summary>
internal static class M
{
    /// <summary>
    /// A missing or empty name is stored as null, not "".
    /// </summary>
    public static ReportRowMetadata Ledger(JsonElement e, string idField = "ledgerId", string nameField = "ledgerName") =>
        new() { LedgerId = J.G(e, idField), LedgerName = J.S(e, nameField) is { Length: > 0 } n ? n : null };

    /// <summary>The ledger with its group, as a layout's ledger filter sees it.</summary>
    public static AllowedRef Ledger(JsonElement e, string idField, string nameField, string groupField) =>
        new(J.G(e, idField), J.S(e, nameField), J.G(e, groupField));

    public static ReportRowMetadata Item(JsonElement e, string idField = "stockItemId", string nameField = "itemName") =>
        new() { StockItemId = J.G(e, idField), StockItemName = J.S(e, nameField) is { Length: > 0 } n ? n : null };

    public static ReportRowMetadata Month(JsonElement e)
    {
        var start = J.Dt(e, "monthStart");
        // Without a parseable monthStart the row carries no period and so has no month drill.
        if (start is not { } mFrom) return new ReportRowMetadata();
        // The period runs from the 1st to the last day of that month. AddMonths(1).AddDays(-1)
        // handles 28-, 29-, 30- and 31-day months.
        var mFirst = new DateOnly(mFrom.Year, mFrom.Month, 1);    // always the 1st, whatever the server sent
        // The label is taken as sent and is "" when missing.
        return new ReportRowMetadata { PeriodFrom = mFirst, PeriodTo = mFirst.AddMonths(1).AddDays(-1), PeriodLabel = J.S(e, "monthLabel") };
    }

    public static ReportRowMetadata Voucher(JsonElement e, string idField = "voucherId") =>
        new() { VoucherId = J.G(e, idField), VoucherNumber = J.S(e, "voucherNumber") is { Length: > 0 } n ? n : null };
}
