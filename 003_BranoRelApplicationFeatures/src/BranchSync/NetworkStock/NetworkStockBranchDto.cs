namespace BranoRel.Application.Features.BranchSync.NetworkStock;

/// <summary>
/// Metadata about one branch that contributed rows to the network-stock
/// snapshot — drives the column header + the small caption under it
/// (City, branch code, last sync age).
/// </summary>
public sealed record NetworkStockBranchDto(
    Guid              BranchId,
    string?           BranchCode,
    string            BranchName,
    /// <summary>True for the HQ row. UI uses this to highlight the HQ column.</summary>
    bool              IsHeadquarters,
    /// <summary>True for the row matching the local cached anchor; UI uses
    /// this to mark "YOU ARE HERE" on the column header.</summary>
    bool              IsThisBranch,
    string?           City,
    string?           PhoneNumber,
    DateTimeOffset?   LastSyncAtUtc);
