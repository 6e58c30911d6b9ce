namespace BranoRel.Application.Features.Companies.Dtos;

/// <summary>
/// Result of a SUPERADMIN cross-tenant restore operation.
/// </summary>
public record RestoreCompanyResultDto(
    Guid NewCompanyId,
    string NewCompanyName,
    int AccountGroupsRestored,
    int LedgersRestored,
    int UnitsRestored,
    int StockItemGroupsRestored,
    int StockItemsRestored,
    int VoucherTypesRestored,
    int VouchersRestored,
    int PriceListsRestored,
    int BillOfMaterialsRestored,
    string Message
);
