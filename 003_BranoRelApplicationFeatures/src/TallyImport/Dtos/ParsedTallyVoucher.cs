namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>
/// One voucher as parsed from a Tally Day Book XML export. It is a transient parse
/// result, never an entity.
/// </summary>
public record ParsedTallyVoucher(
    string VoucherTypeName,
    DateOnly VoucherDate,
    string? VoucherNumber,
    string? Narration,
    string? ReferenceNumber,
    string? PartyLedgerName,
    IReadOnlyList<ParsedTallyLedgerEntry> LedgerEntries,
    IReadOnlyList<ParsedTallyInventoryEntry> InventoryEntries,
    string? Irn = null,
    string? IrnAckNo = null,
    DateOnly? IrnAckDate = null,
    string? IrnQrCode = null,
    bool IsManufacturingJournal = false,
    string? TallyGuid = null,
    bool IsCancelled = false,
    bool IsOptional = false);
