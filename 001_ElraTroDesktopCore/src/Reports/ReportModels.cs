using System;
using System.Collections.Generic;
using System.Linq;

namespace ElraTro.Desktop.Core.Reports;

/// <summary>
/// Tally letterhead printed above a layout report's title: the firm's name,
/// address, GSTIN and contacts, plus who printed it.
/// </summary>
public sealed record ReportLetterhead(string Name, string? Address = null,
                                      string? Gstin = null, string? Phone = null, string? Email = null,
                                      string? PrintedBy = null)
{
    // A static, not a parameter: every statement builder already takes
    // (root, ctx), and Tally prints the same banner for all of them.
    public static ReportLetterhead? Current { get; set; }

    /// <summary>
    /// Address · GSTIN · phone · email, empty when the profile carries
    /// none of them. Address leads; a multi-line address is flattened into
    /// one comma-separated line so it reads correctly in a single-line banner.
    /// </summary>
    public string SubLine => string.Join("  |  ", new string?[]
    {
        (Address?.Length > 0 ? System.Text.RegularExpressions.Regex.Replace(Address.Trim(), "\\s*,?\\s*[\\r\\n]+\\s*", ", ") : null),
        Gstin?.Length > 0 ? $"GSTIN: {Gstin.Trim()}" : null,
        Phone?.Length > 0 ? $"Ph: {Phone.Trim()}" : null,
        Email?.Length > 0 ? Email.Trim() : null,
    }.Where(x => x != null));

    /// <summary>Banner for a layout report. When the current letterhead names
    /// another company, a bare banner with the given name is returned, keeping
    /// the current PrintedBy.</summary>
    public static ReportLetterhead For(string? companyName)
    {
        // Read once so a concurrent assignment to Current cannot change the letterhead between the
        // check and the return.
        var current = Current;
        if (current is not null
            && (string.IsNullOrWhiteSpace(companyName)
                || string.Equals(current.Name.Trim(), companyName.Trim(), StringComparison.OrdinalIgnoreCase)))
            return current;
        // Another company, or no letterhead set: a bare banner with only the name. A null name
        // becomes an empty string, and PrintedBy is carried over when a letterhead exists.
        return new ReportLetterhead(companyName ?? string.Empty, PrintedBy: current?.PrintedBy);
    }

    /// <summary>
    /// Invariant culture keeps the AM/PM marker and digits fixed whatever the machine locale. For
    /// example, 14:05 on 3 Apr 2025 prints as "03-04-2025 02:05 PM".
    /// </summary>
    public static string Stamp(DateTime at) => at.ToString("dd-MM-yyyy hh:mm tt", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// One report column: short <c>Key</c> for lookups, <c>Header</c> for the
/// printed header, typed <c>Kind</c>, optional <c>Band</c> double header
/// spanning adjacent columns, and a <c>Width</c>.
/// </summary>
public record ReportColumn(string Key, string Header, bool IsNumeric)
{
    /// <summary>
    /// Semantic column type; defaults from <c>IsNumeric</c>.
    /// </summary>
    public ColumnKind Kind { get; init; } = IsNumeric ? ColumnKind.Number : ColumnKind.Text;

    /// <summary>
    /// Band header name shown above a run of adjacent columns sharing the same
    /// <c>Band</c> string (e.g. "Opening Balance").
    /// </summary>
    public string? Band { get; init; }

    /// <summary>
    /// Print width, or 0 for auto.
    /// </summary>
    public double Width { get; init; }
}

/// <summary>
/// Semantic role of one table row, held in <see cref="ReportTable.RowInfo"/>
/// and read by the renderer. The texts and numbers stay in
/// <see cref="ReportTable.Rows"/>.
/// </summary>
public class ReportRowInfo
{
    /// <summary>
    /// The default value of the enum applies when a builder leaves Kind unset, and it is the kind
    /// used by the shared fallback from InfoAt.
    /// </summary>
    public ReportRowKind Kind { get; init; }

    /// <summary>Tree depth for <see cref="ReportRowKind.Group"/> rows
    /// (0 = root).</summary>
    public int Level { get; init; }

    /// <summary>Stable id for collapsible rows; children name
    /// it in <see cref="ParentKey"/>.</summary>
    public string? Key { get; init; }

    /// <summary>Collapsible rows only: the <see cref="Key"/> of the group
    /// this row nests under; null = root.</summary>
    public string? ParentKey { get; init; }

    /// <summary>Item-child row renders in the alert (red) palette.</summary>
    public bool Alert { get; init; }
}

/// <summary>
/// Raw data behind one rendered row so an on-screen row can be opened as its
/// source voucher, ledger or item. A null field means that dimension isn't part of the row.
/// </summary>
public class ReportRowMetadata
{
    /// <summary>
    /// Each id sits beside its display text, so drill-down can open by id while the text remains
    /// available for showing or matching.
    /// </summary>
    public Guid? VoucherId { get; set; }
    public Guid? LedgerId { get; set; }
    public Guid? StockItemId { get; set; }
    public string? VoucherNumber { get; set; }
    public string? LedgerName { get; set; }
    public string? StockItemName { get; set; }
    /// <summary>Voucher period (from..to) the row covers; null when none.</summary>
    public DateOnly? PeriodFrom { get; set; }
    /// <summary>
    /// Either end may be null on its own; callers must not assume both are set together.
    /// </summary>
    public DateOnly? PeriodTo { get; set; }
    /// <summary>Grouping-period row: the range label ("Apr 2025", "Qtr 1 2025").</summary>
    public string? PeriodLabel { get; set; }
    /// <summary>The tabulated report this row belongs to.</summary>
    public string? ReportKey { get; set; }
}

/// <summary>
/// A tabulated report shaped like Tally's own tables: an ordered <c>Columns</c>
/// list and string <c>Rows</c>.
/// </summary>
public class ReportTable
{
    public string Title { get; init; } = string.Empty;
    public bool IsLayout { get; set; }
    public List<ReportColumn> Columns { get; } = new();
    /// <summary>
    /// Each row is positional against Columns, so a cell's index must match its column's index.
    /// RowMetadata and RowInfo must stay index-aligned with these rows too.
    /// </summary>
    public List<string[]> Rows { get; } = new();

    /// <summary>
    /// Per-row metadata, index-aligned with <see cref="Rows"/>.
    /// </summary>
    public List<ReportRowMetadata> RowMetadata { get; } = new();

    /// <summary>Optional single-line footnote directly under the heading.</summary>
    public string? Note { get; set; }

    /// <summary>Per-row semantic metadata (banding, level, item
    /// vs financial), index-aligned with Rows. Rows without an entry
    /// fall back to a plain row in <see cref="InfoAt"/>.
    /// </summary>
    public List<ReportRowInfo> RowInfo { get; } = new();

    /// <summary>
    /// Read by the renderer as the initial condensed or expanded state. It is set after
    /// construction, unlike Title.
    /// </summary>
    public bool StartCondensed { get; set; }

    /// <summary>Row info at the given index, or a plain default when out of range.</summary>
    /// <param name="index">Index of the row to get info for.</param>
    public ReportRowInfo InfoAt(int index) => index >= 0 && index < RowInfo.Count ? RowInfo[index] : DefaultInfo;

    /// <summary>
    /// One instance is shared by every out-of-range lookup. It has only init accessors, so callers
    /// cannot alter it through InfoAt.
    /// </summary>
    private static readonly ReportRowInfo DefaultInfo = new();
}
