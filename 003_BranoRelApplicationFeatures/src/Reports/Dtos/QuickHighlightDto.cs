namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// DTO carrying the computed Quick Highlights for an embedded dashboard panel.
///
/// The reading question this serves:
///   "How am I doing? What should I do?"
///   — 2 to 4 articulate findings, each with a drill-down link to the specific report
///   and a suggested action. NEVER a silence page; degrades honestly when data is sparse.
/// </summary>
/// <param name="Rank">
/// 1 = most important finding (rendered highest). The surface always has
/// at least one item: the "nothing pressing" case when no specific signal fires.
/// </param>
/// <param name="Key">
/// Stable machine key: <c>biggest_debtor</c>, <c>running_low</c>, <c>top_seller</c>,
/// <c>top_profit_item</c>, <c>cash_position</c>, <c>stale_stock</c>,
/// <c>nothingpressing</c>. Used as the Blazor diff key and for persona-ordering.
/// </param>
/// <param name="Title">Short headline for the finding (e.g. "Biggest debtor").</param>
/// <param name="Summary">
/// Specific one-liner with amount/number and period context.
/// Example: "A debtor owes ₹8,500 (past due)".
/// </param>
/// <param name="Sign">Sign indicator for the finding.</param>
/// <param name="SuggestedAction">One-line suggested next step the user can take.</param>
/// <param name="ReportKey">
/// <c>?report=</c> slug (without leading slash) of the most apt drill-down report.
/// Empty string when no drill-down exists (e.g. 'nothingpressing' state).
/// </param>
/// <param name="ReportLabel">Human-readable label for the drill-down (e.g. "Bills Receivable").</param>
/// <param name="FromDate">Optional period start for the drill-down (populated for range-based insights).</param>
/// <param name="ToDate">Optional period end for the drill-down.</param>
/// <param name="Details">
/// Optional list of named entities backing this finding, populated when the
/// finding has attributable rows (e.g. ranked debtor names). Each entity has a
/// name, amount, and an optional note. Null when no named entities are available.
/// </param>
/// <param name="DetailsCaption">
/// Short heading for the <c>Details</c> list (e.g. "Who owes you most").
/// Null when <c>Details</c> is null/empty.
/// </param>
public record QuickHighlightDto(
    int Rank,
    string Key,
    string Title,
    string Summary,
    string Sign,
    string SuggestedAction,
    string ReportKey,
    string ReportLabel,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    IReadOnlyList<QuickHighlightDetailDto>? Details = null,
    string? DetailsCaption = null);
