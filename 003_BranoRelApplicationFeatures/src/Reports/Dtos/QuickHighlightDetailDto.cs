namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Named entity backing a single quick-highlight finding row — e.g. one ranked
/// debtor in a biggest_debtor / who_owes_most finding, or one stock item in a
/// running_low finding. Drives the details panel without forcing the user to
/// navigate to a second report.
/// </summary>
/// <param name="Name">Display name — ledger name or stock item name.</param>
/// <param name="Amount">
/// Outstanding amount for a debtor row (e.g. 12_500), or remaining quantity for
/// a low-stock item row (e.g. 3 units). The caller supplies the right metric;
/// the UI simply renders it beside the name.
/// </param>
/// <param name="Note">
/// Optional one-line kicker — e.g. "40 days overdue", "Reorder at 15". Empty
/// when the handler has nothing extra to say.
/// </param>
/// <param name="LedgerId">
/// Direct jump handle for debtor rows: opens the ledger directly instead of
/// going through a report. Null for stock rows.
/// </param>
/// <param name="StockItemId">
/// Direct jump handle for stock rows, same pattern as <paramref name="LedgerId"/>.
/// </param>
public record QuickHighlightDetailDto(
    string Name,
    decimal Amount,
    string? Note,
    Guid? LedgerId = null,
    Guid? StockItemId = null);
