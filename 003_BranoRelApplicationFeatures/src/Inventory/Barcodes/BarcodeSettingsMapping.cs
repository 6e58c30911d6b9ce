/*
 * Turns a settings entity into the DTO and adds live figures: how many of the company's stock
 * items have a barcode, how many lack one, and the branch flag from BarcodeIssuer.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Barcodes;

internal static class BarcodeSettingsMapping
{
    public static async Task<BarcodeGenerationSettingsDto> ToDtoAsync(
        IApplicationDbContext db, BarcodeGenerationSetting s,
        bool isSaved, int regenerated, CancellationToken ct)
    {
        // An item counts only when its barcode is neither null nor empty; the number without is
        // derived as total minus this, so 40 items with 25 barcoded report 15 missing.
        var withBarcode = await db.StockItems.AsNoTracking()
            .CountAsync(i => i.CompanyId == s.CompanyId && i.Barcode != null && i.Barcode != "", ct);
        var total = await db.StockItems.AsNoTracking()
            .CountAsync(i => i.CompanyId == s.CompanyId, ct);
        return new BarcodeGenerationSettingsDto(
            s.Symbology, s.Strategy, s.Prefix, s.Code128Prefix, s.AutoGenerateOnCreate,
            isSaved,
            s.GroupCodeWidth,
            s.CategoryCodeWidth,
            s.ItemCodeWidth,
            withBarcode,
            total - withBarcode,
            regenerated,
            await BarcodeIssuer.IsBranchAsync(db, s.CompanyId, ct));
    }
}
