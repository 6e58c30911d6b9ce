namespace BranoRel.Api.Controllers;

/// <summary>
/// Request body for the one-shot "Send Masters to Branch(es)" flow — picks the
/// masters (items and/or ledgers, all or specific) and the target branches.
/// </summary>
public sealed record SendMastersRequest(
    string Title,
    bool AllStockItems,
    List<Guid>? StockItemIds,
    bool AllLedgers,
    List<Guid>? LedgerIds,
    List<Guid> BranchIds
);
