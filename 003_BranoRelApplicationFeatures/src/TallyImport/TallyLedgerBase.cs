using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BranoRel.Application.Features.TallyImport;

/// <summary>
/// One place that decides how a document's ledger side is built for Tally and TallyPrime XML.
///
/// Inventory-only data — stock transfers, manufacturing, consumption vouchers —
/// are per-item *movements*, not ledger debits and credits, so they carry no
/// ledger side.
/// </summary>
public static class TallyLedgerBase
{
    /// <summary>
    /// The document types whose ledger side cannot exist because the voucher is
    /// inventory-only by nature.
    /// </summary>
    public static readonly VoucherCategory[] InventoryOnlyCategories =
    [
        VoucherCategory.StockJournal,
        VoucherCategory.ManufacturingJournal,
    ];

    /// <summary>
    /// A linear search is fine for three entries; any category not listed has a ledger side.
    /// </summary>
    public static bool IsInventoryOnly(VoucherCategory category) =>
        Array.IndexOf(InventoryOnlyCategories, category) >= 0;

    /// <summary>
    /// Returns the company's export-without-inventory toggle from a sync-details
    /// JSON blob (a <see cref="TallySyncConfiguration.LastSyncDetailsJson"/>, or the
    /// serialised details an import endpoint receives).
    /// Anything unparseable or missing the property reads as off.
    /// </summary>
    public static bool FromDetailsJson(string? detailsJson)
    {
        // Null, empty and whitespace-only input short-circuit to off before parsing, so they never
        // reach the exception path.
        if (string.IsNullOrWhiteSpace(detailsJson)) return false;
        try
        {
            // The document is disposed at the end of the try block because JsonDocument rents
            // pooled memory.
            using var doc = JsonDocument.Parse(detailsJson);
            // Only the literal JSON true switches the flag on; "true" as a string, 1, null, or a
            // non-object root like an array all read as off.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("exportWithoutInventory", out var p)
                && p.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            // A corrupt blob must never throw on an export read.
            return false;
        }
    }

    /// <summary>
    /// Reads the flag off the company's persisted <see cref="TallySyncConfiguration"/>.
    /// A company without a row reads as off.
    /// </summary>
    public static async Task<bool> IsEnabledForCompanyAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        // Takes only the details column, and without tracking, since this is a read; with more
        // than one row for the company, whichever comes first is used.
        var details = await db.TallySyncConfigurations.AsNoTracking()
            .Where(c => c.CompanyId == companyId)
            .Select(c => c.LastSyncDetailsJson)
            .FirstOrDefaultAsync(ct);
        // A missing row gives null here, which reads as off.
        return FromDetailsJson(details);
    }
}
