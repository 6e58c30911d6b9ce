/*
 * Records sent to and received from the local API for load sheets: a list summary row with display
 * helpers, the save and preview bodies that carry voucher ids, and a status change body.
 */
namespace ElraTro.Desktop.App.ViewModels;

// ── Local API DTOs ──
public sealed record LoadSheetSummaryRow(Guid Id, string Number, DateOnly SheetDate, string Status,
    string? RouteName, string? VehicleNumber, string? DriverName, int TotalParties, int TotalBills,
    decimal TotalQuantity, decimal TotalAmount, decimal TotalWeight,
    DateTimeOffset? DispatchedAtUtc, DateTimeOffset? DeliveredAtUtc)
{
    public string DateText => SheetDate.ToString("dd-MM-yyyy");
    /// <summary>
    /// Only the exact, case-sensitive status strings "Draft" and "Cancelled" allow deletion.
    /// </summary>
    public bool CanDelete => Status is "Draft" or "Cancelled";
}

public sealed record SaveLoadSheetBody(DateOnly SheetDate, Guid? RouteId, Guid? VehicleId,
    string? VehicleNumber, Guid? DriverId, string? DriverName, string? DriverPhone, string? HelperName,
    string? Remarks, List<Guid> VoucherIds);

public sealed record PreviewLoadSheetBody(List<Guid> VoucherIds, Guid? ExcludeLoadSheetId);

public sealed record LoadSheetStatusBody(string Status);
