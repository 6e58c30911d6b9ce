/*
 * Immutable records that hold parsed Tally master data and voucher entries, compared by value
 * because they are records.
 */
namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>
/// StockGroups and VoucherTypes are null, not empty, when omitted, so consumers must handle both
/// cases.
/// </summary>
public record ParsedTallyMasters(
    IReadOnlyList<ParsedTallyGroup> Groups,
    IReadOnlyList<ParsedTallyLedger> Ledgers,
    IReadOnlyList<ParsedTallyUnit> Units,
    IReadOnlyList<ParsedTallyStockItem> StockItems,
    IReadOnlyList<ParsedTallyStockItemGroup>? StockGroups = null,
    IReadOnlyList<ParsedTallyVoucherType>? VoucherTypes = null);

public record ParsedTallyBillAllocation(
    string BillReference,
    string RefType,
    decimal Amount,
    DateOnly? DueDate);

public record ParsedTallyLedgerEntry(
    string LedgerName,
    bool IsDebit,
    decimal Amount,
    IReadOnlyList<ParsedTallyBillAllocation>? BillAllocations = null);

/// <summary>
/// An entry counts as inward unless the caller passes IsInward as false.
/// </summary>
public record ParsedTallyInventoryEntry(
    string StockItemName,
    decimal Quantity,
    decimal Rate,
    decimal Amount,
    bool IsInward = true);
