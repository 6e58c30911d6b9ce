namespace BranoRel.Api.Controllers;

/// <summary>Request body for the build-master-package endpoint.</summary>
public record BuildMasterPackageRequest(
    string Title,
    Guid? TargetBranchId = null,
    bool AllStockItems = false,
    List<Guid>? StockItemIds = null,
    bool AllLedgers = false,
    List<Guid>? LedgerIds = null
);
