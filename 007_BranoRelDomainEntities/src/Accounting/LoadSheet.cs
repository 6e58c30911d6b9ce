/*
 * Holds a delivery trip's header, its ordered bill links and its totals, and guards them with a
 * small status machine. Header and bill changes go through EnsureEditable, so they work only in
 * Draft or Loaded. ChangeStatus decides which moves are legal and stamps the trip times. SetTotals
 * stores totals as given in any status, and SetBills rebuilds the owned LoadSheetVoucher rows
 * whole.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// A delivery trip: the bills (sales orders / invoices) loaded on one vehicle for a route on a
/// date, with the trip's totals and the times it was loaded, dispatched and delivered.
/// </summary>
public class LoadSheet : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public Guid? BranchId { get; private set; }
    public string Number { get; private set; } = null!;
    public DateOnly SheetDate { get; private set; }
    /// <summary>
    /// Every new sheet starts in Draft, which keeps it editable until ChangeStatus moves it to
    /// Dispatched, Delivered or Cancelled.
    /// </summary>
    public LoadSheetStatus Status { get; private set; } = LoadSheetStatus.Draft;

    public Guid? RouteId { get; private set; }
    public string? RouteName { get; private set; }
    public Guid? VehicleId { get; private set; }
    public string? VehicleNumber { get; private set; }
    public Guid? DriverId { get; private set; }
    public string? DriverName { get; private set; }
    public string? DriverPhone { get; private set; }
    public string? HelperName { get; private set; }
    public string? Remarks { get; private set; }

    /// <summary>
    /// Only ChangeStatus sets these, using server UTC; a trip marked Delivered straight from Draft
    /// keeps LoadedAtUtc and DispatchedAtUtc null.
    /// </summary>
    public DateTimeOffset? LoadedAtUtc { get; private set; }
    public DateTimeOffset? DispatchedAtUtc { get; private set; }
    public DateTimeOffset? DeliveredAtUtc { get; private set; }

    /// <summary>
    /// SetTotals stores these as given in any status; nothing here works them out from the bill
    /// rows.
    /// </summary>
    public int TotalParties { get; private set; }
    public int TotalBills { get; private set; }
    public decimal TotalQuantity { get; private set; }
    public decimal TotalAmount { get; private set; }
    public decimal TotalWeight { get; private set; }

    /// <summary>Bills and items can still be changed until the trip leaves.</summary>
    public bool IsEditable => Status is LoadSheetStatus.Draft or LoadSheetStatus.Loaded;

    public IReadOnlyCollection<LoadSheetVoucher> Vouchers => _vouchers.AsReadOnly();
    /// <summary>
    /// Outside code sees only a read-only view of these rows, so SetBills is the one way to change
    /// them.
    /// </summary>
    private readonly List<LoadSheetVoucher> _vouchers = new();

    private LoadSheet() { }

    public LoadSheet(Guid companyId, string number, DateOnly sheetDate, Guid? branchId = null)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        Number = Guard.AgainstNullOrWhiteSpace(number, nameof(number));
        SheetDate = sheetDate;
        BranchId = branchId;
    }

    public void SetHeader(DateOnly sheetDate, Guid? routeId, string? routeName, Guid? vehicleId, string? vehicleNumber,
                          Guid? driverId, string? driverName, string? driverPhone, string? helperName, string? remarks)
    {
        EnsureEditable();
        SheetDate = sheetDate;
        RouteId = routeId;
        RouteName = routeName;
        VehicleId = vehicleId;
        VehicleNumber = vehicleNumber;
        DriverId = driverId;
        DriverName = driverName;
        DriverPhone = driverPhone;
        HelperName = helperName;
        Remarks = remarks;
    }

    /// <summary>Replaces the bills on the sheet; their order is the loading sequence.</summary>
    public void SetBills(IReadOnlyList<Guid> voucherIdsInOrder)
    {
        EnsureEditable();
        // Clearing first makes this a full replacement: an empty list leaves no bills, and a
        // repeated id gets its own row each time.
        _vouchers.Clear();
        // Sequence is 1-based: ids [A, B, C] give rows A=1, B=2, C=3, each tied to this sheet's
        // Id.
        for (var i = 0; i < voucherIdsInOrder.Count; i++)
            _vouchers.Add(new LoadSheetVoucher(Id, voucherIdsInOrder[i], i + 1));
    }

    public void SetTotals(int totalParties, int totalBills, decimal totalQuantity, decimal totalAmount, decimal totalWeight)
    {
        TotalParties = totalParties;
        TotalBills = totalBills;
        TotalQuantity = totalQuantity;
        TotalAmount = totalAmount;
        TotalWeight = totalWeight;
    }

    /// <summary>
    /// Moves the trip on: Draft → Loaded → Dispatched → Delivered; a dispatched trip can be
    /// called back to Loaded; any trip not yet delivered can be cancelled. Other moves throw.
    /// </summary>
    public void ChangeStatus(LoadSheetStatus next)
    {
        // Same-state moves such as Loaded to Loaded match no arm and are refused, and Delivered
        // and Cancelled have no outgoing moves; Draft may also jump straight to Dispatched or
        // Delivered.
        var allowed = (Status, next) switch
        {
            (LoadSheetStatus.Draft, LoadSheetStatus.Loaded) => true,
            (LoadSheetStatus.Draft or LoadSheetStatus.Loaded, LoadSheetStatus.Dispatched) => true,
            (LoadSheetStatus.Dispatched, LoadSheetStatus.Loaded) => true,
            (LoadSheetStatus.Draft or LoadSheetStatus.Loaded or LoadSheetStatus.Dispatched, LoadSheetStatus.Delivered) => true,
            (LoadSheetStatus.Draft or LoadSheetStatus.Loaded or LoadSheetStatus.Dispatched, LoadSheetStatus.Cancelled) => true,
            _ => false,
        };
        if (!allowed)
            throw new InvalidOperationException($"Load sheet {Number} is {Status.ToString().ToLowerInvariant()} and cannot be marked {next.ToString().ToLowerInvariant()}.");

        // One clock reading is shared, so LoadedAtUtc and DispatchedAtUtc match when a Draft trip
        // is dispatched directly.
        var now = DateTimeOffset.UtcNow;
        switch (next)
        {
            // Recalling a dispatched trip keeps its first load time but clears the dispatch time;
            // a cancel stamps nothing and leaves earlier times as they were.
            case LoadSheetStatus.Loaded: LoadedAtUtc ??= now; DispatchedAtUtc = null; break;
            case LoadSheetStatus.Dispatched: LoadedAtUtc ??= now; DispatchedAtUtc = now; break;
            case LoadSheetStatus.Delivered: DeliveredAtUtc = now; break;
        }
        Status = next;
    }

    private void EnsureEditable()
    {
        if (!IsEditable)
            throw new InvalidOperationException($"Load sheet {Number} is {Status.ToString().ToLowerInvariant()} and can no longer be changed.");
    }
}
