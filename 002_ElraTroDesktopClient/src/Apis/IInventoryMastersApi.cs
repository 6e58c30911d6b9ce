/*
 * Company-scoped contract for inventory master data: units, stock item groups, stock categories,
 * stock items, BOMs, the stock item query and BOM import. Every member takes the company id first,
 * and updates and deletes name the target by a separate id. Members with default bodies are
 * declared in this interface's other partial part. Among them, the code-generation member returns
 * null unless an implementation overrides it, so callers must allow for no code being suggested.
 */
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Inventory.Dtos;

namespace ElraTro.Desktop.Client.Apis;

public partial interface IInventoryMastersApi
{
    // Units
    Task<IReadOnlyCollection<UnitDto>> GetUnitsAsync(Guid companyId, CancellationToken ct = default);
    /// <summary>
    /// Returns the created unit as a UnitDto, so callers get server-assigned fields such as the id.
    /// </summary>
    Task<UnitDto> CreateUnitAsync(Guid companyId, CreateUnitCommand command, CancellationToken ct = default);
    /// <summary>
    /// The target id is passed apart from the command, so the command alone does not pick which
    /// unit is changed.
    /// </summary>
    Task<UnitDto> UpdateUnitAsync(Guid companyId, Guid id, UpdateUnitCommand command, CancellationToken ct = default);
    Task DeleteUnitAsync(Guid companyId, Guid id, CancellationToken ct = default);

    // Stock Item Groups
    Task<IReadOnlyCollection<StockItemGroupDto>> GetItemGroupsAsync(Guid companyId, CancellationToken ct = default);
    /// <summary>
    /// Follows the same create, update and delete shape as units, with group-specific commands.
    /// </summary>
    Task<StockItemGroupDto> CreateItemGroupAsync(Guid companyId, CreateStockItemGroupCommand command, CancellationToken ct = default);
    Task<StockItemGroupDto> UpdateItemGroupAsync(Guid companyId, Guid id, UpdateStockItemGroupCommand command, CancellationToken ct = default);
    Task DeleteItemGroupAsync(Guid companyId, Guid id, CancellationToken ct = default);

    // Stock Categories
    Task<IReadOnlyCollection<StockCategoryDto>> GetStockCategoriesAsync(Guid companyId, CancellationToken ct = default);
    /// <summary>
    /// Follows the same create, update and delete shape as units, with category-specific commands.
    /// </summary>
    Task<StockCategoryDto> CreateStockCategoryAsync(Guid companyId, CreateStockCategoryCommand command, CancellationToken ct = default);
    Task<StockCategoryDto> UpdateStockCategoryAsync(Guid companyId, Guid id, UpdateStockCategoryCommand command, CancellationToken ct = default);
    Task DeleteStockCategoryAsync(Guid companyId, Guid id, CancellationToken ct = default);

    // Stock Items
    Task<IReadOnlyCollection<StockItemDto>> GetStockItemsAsync(Guid companyId, string? search = null, CancellationToken ct = default);
    /// <summary>
    /// The unnumbered GetStockItemsAsync above takes an optional search string; null is its
    /// default.
    /// </summary>
    Task<StockItemDto> CreateStockItemAsync(Guid companyId, CreateStockItemCommand command, CancellationToken ct = default);
    Task<StockItemDto> UpdateStockItemAsync(Guid companyId, Guid id, UpdateStockItemCommand command, CancellationToken ct = default);
    Task DeleteStockItemAsync(Guid companyId, Guid id, CancellationToken ct = default);
    /// <summary>
    /// Deletes many items in one call and returns an int instead of a plain Task like the single
    /// delete.
    /// </summary>
    Task<int> DeleteStockItemsAsync(Guid companyId, IReadOnlyList<Guid> ids, CancellationToken ct = default);

    // Stock Item Query (Item History)
    Task<StockItemQueryDto> GetStockQueryAsync(Guid companyId, Guid stockItemId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken ct = default);

    // BOM
    Task<IReadOnlyCollection<BomDto>> GetBomsAsync(Guid companyId, Guid stockItemId, CancellationToken ct = default);
    /// <summary>
    /// A BOM is created under a stock item, so the item id is required here.
    /// </summary>
    Task<BomDto> CreateBomAsync(Guid companyId, Guid stockItemId, CreateStockItemBomCommand command, CancellationToken ct = default);
    /// <summary>
    /// Update and delete address the BOM by its own id alone, without the stock item id that
    /// creation needs.
    /// </summary>
    Task<BomDto> UpdateBomAsync(Guid companyId, Guid bomId, UpdateStockItemBomCommand command, CancellationToken ct = default);
    Task DeleteBomAsync(Guid companyId, Guid bomId, CancellationToken ct = default);

    // Bulk import
    Task<ImportBomsResultDto> ImportBomsAsync(Guid companyId,
        List<ImportBomRowInput> rows, CancellationToken ct = default);

    // Code generation is optional; the default yields no code.
    Task<string?> GetNextMasterCodeAsync(Guid companyId, bool category, CancellationToken ct = default) => Task.FromResult<string?>(null);
}
