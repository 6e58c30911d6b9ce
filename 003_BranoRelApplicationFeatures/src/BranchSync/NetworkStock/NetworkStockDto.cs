namespace BranoRel.Application.Features.BranchSync.NetworkStock;

/// <summary>
/// Aggregate response for the Network Stock matrix view — every item in
/// every branch's last StockSnapshot, with one qty column per branch.
///
/// <para>Three flags steer the UI:</para>
/// <list type="bullet">
///   <item><see cref="IsLinkedToHq"/> — false on a standalone tenant (no
///         Branches table). Page renders the offline empty state.</item>
///   <item><see cref="HasSnapshot"/> — false until at least one branch
///         has pushed a snapshot. Page renders a "wait for first sync"
///         state.</item>
///   <item><see cref="Message"/> — human-readable preamble for whichever
///         empty state applies; null when the matrix has rows.</item>
/// </list>
/// </summary>
public sealed record NetworkStockDto(
    bool                  IsLinkedToHq,
    bool                  HasSnapshot,
    /// <summary>Branch's local clock when the snapshot was generated.</summary>
    DateTime?             GeneratedAtUtc,
    /// <summary>HQ's local clock when the snapshot was upserted.</summary>
    DateTime?             ReceivedAtUtc,
    /// <summary>The AsOf date reported when this snapshot was
    /// generated — useful for the "as of …" caption.</summary>
    DateOnly?             AsOfDate,
    /// <summary>Each branch's metadata, ordered for column rendering.</summary>
    List<NetworkStockBranchDto> Branches,
    List<NetworkStockRowDto>    Items,
    int                   TotalItems,
    string?               Message,
    /// <summary>Distinct non-empty group/category names across Items, for the
    /// drill-down group filter chips. Null/empty ⇒ no group filter offered.</summary>
    List<string>?         Groups = null,
    /// <summary>Items at HQ ≤ 0 yet quantity-available elsewhere — drives the
    /// "short at HQ" tile.</summary>
    int                   ShortHereCount = 0,
    /// <summary>HQ-short items that branches show stock for — the "have-stock
    /// help" figure.</summary>
    int                   HeldElsewhereCount = 0);
