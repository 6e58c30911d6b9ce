namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>
/// Outcome of one Tally masters import: per-master counts as the import passes return them,
/// the warnings raised, the masters skipped because they were deleted in ERP, and the renames
/// followed by Tally GUID.
/// </summary>
public record TallyMastersImportResultDto(
    int GroupsCreated,
    int GroupsSkipped,
    int GroupsHealed,
    int UnitsCreated,
    int UnitsSkipped,
    int LedgersCreated,
    int LedgersSkipped,
    int LedgersHealed,
    int LedgersUpdated,
    int StockItemGroupsCreated,
    int StockItemGroupsSkipped,
    int StockItemGroupsHealed,
    int StockItemsCreated,
    int StockItemsSkipped,
    int StockItemsUpdated,
    int BomsCreated,
    int BomsUpdated,
    IReadOnlyList<string> Warnings,
    int VoucherTypesCreated,
    int VoucherTypesSkipped,
    IReadOnlyList<string> SkippedDeletedInErp,
    IReadOnlyList<string> RenamesApplied,
    int GuidsImported,
    bool LedgerOnlyApplied);
