/*
 * Creates or updates a company's barcode generation setting and checks that a combination layout
 * fits its symbology. When the new rule would make different codes, the caller must choose whether
 * existing items keep their barcodes or get new ones. Regeneration happens before the single
 * SaveChangesAsync, so any exception leaves nothing saved by this handler.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Barcodes;

public class SaveBarcodeGenerationSettingsCommandHandler : IRequestHandler<SaveBarcodeGenerationSettingsCommand, BarcodeGenerationSettingsDto>
{
    private readonly IApplicationDbContext _db;

    public SaveBarcodeGenerationSettingsCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<BarcodeGenerationSettingsDto> Handle(SaveBarcodeGenerationSettingsCommand request, CancellationToken ct)
    {
        // The first setting found for the company is used; if there is none, a new one is added to
        // the context and saved at the end.
        var setting = await _db.BarcodeGenerationSettings.FirstOrDefaultAsync(s => s.CompanyId == request.CompanyId, ct);
        if (setting is null)
        {
            setting = new BarcodeGenerationSetting(request.CompanyId);
            _db.BarcodeGenerationSettings.Add(setting);
        }

        // The snapshot is taken before Update so that MakesDifferentCodesThan can compare the old
        // rule with the new one.
        var before = setting.Copy();
        // Each prefix changes only when its own symbology is chosen; saving Code-128, for example,
        // leaves the stored EAN-13 Prefix as it was.
        var newPrefix = request.Symbology == "EAN-13" ? request.Prefix : setting.Prefix;
        var newCode128Prefix = request.Symbology == "Code-128" ? request.Code128Prefix : setting.Code128Prefix;
        setting.Update(request.Symbology, request.Strategy, newPrefix, newCode128Prefix, request.AutoGenerateOnCreate,
            request.GroupCodeWidth, request.CategoryCodeWidth, request.ItemCodeWidth);

        // A combination layout must fit the length of its symbology.
        if (setting.Strategy == "Combination")
        {
            if (setting.Symbology == "EAN-13")
            {
                // EAN-13 holds 12 data digits plus a check digit. A layout of prefix 3 + group 2 +
                // category 2 + item 5 = 12 passes; 11 or 13 throws.
                var bodyLength = setting.Prefix.Length + setting.GroupCodeWidth + setting.CategoryCodeWidth + setting.ItemCodeWidth;
                if (bodyLength != 12)
                {
                    throw new ValidationException(new[] { new FluentValidation.Results.ValidationFailure("ItemCodeWidth",
                        $"EAN-13 needs exactly 12 digits before the check digit: prefix ({setting.Prefix.Length}) + group ({setting.GroupCodeWidth}) + category ({setting.CategoryCodeWidth}) + item ({setting.ItemCodeWidth}) = {bodyLength}. Make them add up to 12.") });
                }
            }
            else if (setting.Symbology == "Code-128"
                && setting.Code128Prefix.Length + setting.GroupCodeWidth + setting.CategoryCodeWidth + setting.ItemCodeWidth > 50)
            {
                throw new ValidationException(new[] { new FluentValidation.Results.ValidationFailure("Code128Prefix",
                    "The barcode would be longer than 50 characters.") });
            }
        }

        var regenerated = 0;
        if (setting.MakesDifferentCodesThan(before))
        {
            // Only null and empty barcodes are excluded here, so whitespace-only barcodes are
            // counted as existing.
            var existing = await _db.StockItems.CountAsync(i => i.CompanyId == request.CompanyId && i.Barcode != null && i.Barcode != "", ct);
            // The save is refused until the client resends it with a choice in ExistingItems.
            if (existing > 0 && request.ExistingItems is null)
            {
                throw new ConflictException(
                    $"Choose what happens to existing items: {existing} item(s) already have barcodes. " +
                    "Keep their barcodes and use the new rule only for new items (Skip), " +
                    "or give every existing item a new barcode by the new rule (Regenerate).");
            }

            // Any other non-null choice, such as Skip, keeps the existing barcodes, and
            // regenerated stays 0.
            if (request.ExistingItems == "Regenerate")
            {
                regenerated = await RegenerateAsync(setting, ct);
            }
        }

        await _db.SaveChangesAsync(ct);
        return await BarcodeSettingsMapping.ToDtoAsync(_db, setting, isSaved: true, regenerated: regenerated, ct);
    }

    /// <summary>
    /// Gives every item a new barcode by the new rule.
    /// The old code is recorded as a retired issued barcode assigned to the item, so it is never issued again.
    /// </summary>
    private async Task<int> RegenerateAsync(BarcodeGenerationSetting setting, CancellationToken ct)
    {
        var companyId = setting.CompanyId;
        // The batch starts from the already updated setting, so the codes that Next returns follow
        // the new rule.
        var batch = await BarcodeBatch.StartAsync(_db, companyId, ct, setting);

        var items = await _db.StockItems.Where(i => i.CompanyId == companyId)
            .OrderBy(i => i.CreatedAtUtc).ThenBy(i => i.Name).ToListAsync(ct);
        // IgnoreQueryFilters also loads groups and categories that the context's filters would
        // hide. An item whose id has no match passes null.
        var groups = await _db.StockItemGroups.IgnoreQueryFilters().Where(g => g.CompanyId == companyId)
            .ToDictionaryAsync(g => g.Id, ct);
        var categories = await _db.StockCategories.IgnoreQueryFilters().Where(c => c.CompanyId == companyId)
            .ToDictionaryAsync(c => c.Id, ct);

        // Codes already recorded for the company are compared without regard to case, so an old
        // barcode is retired at most once.
        var issued = new HashSet<string>(await _db.IssuedBarcodes.Where(b => b.CompanyId == companyId).Select(b => b.Code).ToListAsync(ct), StringComparer.OrdinalIgnoreCase);

        var problems = new List<string>();
        var regenerated = 0;
        foreach (var item in items)
        {
            string newBarcode;
            try
            {
                newBarcode = batch.Next(
                    item.ItemGroupId is { } groupId && groups.TryGetValue(groupId, out var g) ? g : null,
                    item.StockCategoryId is { } categoryId && categories.TryGetValue(categoryId, out var c) ? c : null,
                    item.Id);
            }
            catch (ConflictException ex)
            {
                // Only the first five failures are quoted, followed by one "..." marker. The loop
                // still runs to the end.
                if (problems.Count < 5) problems.Add($"'{item.Name}': {ex.Message}");
                else if (problems.Count == 5) problems.Add("...");
                continue;
            }

            var retired = item.Barcode?.Trim();
            // Old codes longer than 50 characters, or codes already in issued, get no retired
            // record.
            if (!string.IsNullOrEmpty(retired) && retired.Length <= 50 && issued.Add(retired))
            {
                var record = new IssuedBarcode(companyId, retired, "RETIRED", DateTimeOffset.UtcNow);
                record.AssignTo(item.Id);
                _db.IssuedBarcodes.Add(record);
            }

            item.SetIdentifiers(item.Aliases, item.PartNumber, newBarcode);
            regenerated++;
        }

        // A single failure throws after the loop, and because SaveChangesAsync is never reached,
        // none of the item changes are saved.
        if (problems.Count > 0)
        {
            throw new ConflictException("Nothing was changed - some items can not be given a barcode by the new rule. " + string.Join(" ", problems));
        }

        return regenerated;
    }
}
