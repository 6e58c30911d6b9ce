
namespace BranoRel.Application.Features.BranchSync.Services;

/// <summary>Application-layer view of a single bill line.</summary>
public sealed record SyncItemLine(
    string ItemName,
    string? PartNumber,
    string? UnitSymbol,
    string? HsnCode,
    decimal? GstRatePercent,
    decimal Quantity,
    decimal Rate,
    decimal Amount,
    bool IsInward,
    string? Narration);

/// <summary>
/// Application-layer view of buyer/consignee details carried with a transaction package.
/// Mirrors the optional gateway fields of VOUCHERS; null when absent.
/// </summary>
public sealed record SyncPartyDetails(
    string? BuyerName,
    string? BuyerAddress,
    string? BuyerState,
    string? BuyerGstin,
    bool ShipToSameAsBuyer,
    string? ConsigneeName,
    string? ConsigneeAddress,
    string? ConsigneeState,
    string? ConsigneeGstin,
    string? BuyerPincode,
    string? BuyerPhoneNumber,
    string? ConsigneePincode,
    string? ConsigneePhoneNumber);

/// <summary>Deserialised management master package exactly as produced by the
/// Head Office management-package service (stable property names).</summary>
public sealed record MasterPackagePayload
{
    public const int CurrentSchema = 1;

    /// <summary>
    /// Defaults to 0 when the property is absent from the payload, which differs from
    /// CurrentSchema, so callers can tell an unversioned package from a current one.
    /// </summary>
    public int Schema { get; init; }
    /// <summary>
    /// Falls back to the time of deserialisation when the payload carries no timestamp.
    /// </summary>
    public DateTimeOffset GeneratedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Each list defaults to empty rather than null, so counting and iteration need no null checks
    /// when a section is omitted.
    /// </summary>
    public List<MasterUnit> Units { get; init; } = new();
    public List<MasterStockGroup> StockGroups { get; init; } = new();
    public List<MasterStockCategory> StockCategories { get; init; } = new();
    public List<MasterStockItem> StockItems { get; init; } = new();
    public List<MasterLedger> Ledgers { get; init; } = new();
    public MasterMessaging? Messaging { get; init; }

    /// <summary>
    /// Counts only the five master lists; Messaging is not included, so a package holding only
    /// messaging settings reports zero. Example: 2 units, 3 groups, 0 categories, 10 items and 4
    /// ledgers give 19.
    /// </summary>
    public int TotalCount => Units.Count + StockGroups.Count + StockCategories.Count +
                             StockItems.Count + Ledgers.Count;
}
