using System.Collections.Generic;

namespace BranoRel.Application.Features.TallyImport.Dtos;

// ══════════════════════════════════════════════════
//  VOUCHER IMPORT
// ══════════════════════════════════════════════════

public record TallyVouchersImportResultDto(
    int      VouchersCreated,
    int      VouchersSkipped,
    int      VoucherTypesCreated,
    int      VoucherTypesSkipped,
    int      LedgersAutoCreated,
    int      StockItemsAutoCreated,
    IReadOnlyList<string> Warnings,
    int      IrnHealed                   = 0,
    int      ManufacturingJournalsCreated = 0,
    int      VouchersModifiedInTallyNotSynced = 0,
    /// <summary>
    /// Voucher numbers that failed to process.
    /// </summary>
    IReadOnlyList<TallySkippedVoucherDetailDto>? SkippedDetails = null,

    // ── Batch integrity tracking ──────────────────────────────────
    /// <summary>Total vouchers Tally sent in this batch (before any skip reasons).</summary>
    int VouchersFound = 0,
    /// <summary>Subset of VouchersSkipped where the voucher was already imported.</summary>
    int VouchersAlreadyImported = 0,
    /// <summary>Subset of VouchersSkipped that were rejected while saving.</summary>
    int VouchersRejected = 0,
    /// <summary>True when every voucher the connector sent this batch produced either
    /// a created row or a skipped row.</summary>
    bool BatchComplete = true,
    /// <summary>Populated when BatchComplete is false. Explains what didn't match.</summary>
    string? IncompleteReason = null,
    /// <summary>Debit total the connector sent in this batch, compared against
    /// DebitTotalInErp (same metric computed from what was stored in ERP).</summary>
    decimal DebitTotalFound  = 0m,
    decimal DebitTotalInErp  = 0m,
    /// <summary>Vouchers in the Tally response that were completely empty and
    /// therefore skipped. Tracked separately from VouchersRejected.</summary>
    int      VouchersIgnoredEmpty = 0,

    /// <summary>
    /// The integrity level that was in effect when this batch ran.
    /// </summary>
    int      ImportEngineLevel = 0,

    /// <summary>Vouchers whose values reported by Tally differ from what was
    /// stored in ERP.</summary>
    List<TallyValueDifferenceDto>? ValueDifferences = null,

    /// <summary>Count of entries in ValueDifferences.</summary>
    int ValueDifferenceCount = 0,

    /// <summary>
    /// Tally ERP Audit cross-check result for this batch, if any.
    /// </summary>
    TallyErpAuditDto? ErpAudit = null,

    // ── LEDGER-ONLY MIRROR MODE ─────────────────────────────────────

    /// <summary>True when the LedgerOnlyMirror setting was ON for this batch.</summary>
    bool LedgerOnlyApplied = false,

    /// <summary>Vouchers excluded by ledger-only mode.</summary>
    int  VouchersExcludedLedgerOnly = 0,

    /// <summary>Reserved (legacy).</summary>
    int  LedgerOnlyVouchersConverted = 0,

    /// <summary>Reserved (legacy).</summary>
    int  LedgerOnlyVouchersCancelled = 0,

    /// <summary>Vouchers already present in ERP but with different values in Tally.</summary>
    int  VouchersAlteredFromTally = 0,

    /// <summary>
    /// Count of e-invoice records provisioned during this batch.
    /// </summary>
    int EInvoiceRecordsProvisioned = 0
);

/// <summary>One voucher-type row inside the ERP-side audit section.</summary>
public record TallyAuditTypeRowDto(
    string VoucherTypeName,
    int    TallyVouchers,
    int    ErpVouchers,
    int    ErpExtra
);
