using System.Globalization;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Barcodes;

/// <summary>
/// Generates barcode numbers from the company-wide <see cref="BarcodeGenerationSetting"/>.
/// This is the single place barcodes are minted, so every screen gets the same numbers
/// and no block of numbers is ever given out twice.
///
/// Every successful call to <see cref="IssueAsync"/> saves the advanced sequence together
/// with the issued barcode.
/// </summary>
public static class BarcodeIssuer
{
    /// <summary>Sequence scope that is shared company-wide (and by every branch).</summary>
    private const string AllScope = "SEQ:ALL";

    /// <summary>
    /// Sequence scope of the counter that hands out 2-digit group codes. Companies that
    /// use Group-wise numbering with EAN-13 get a code per group from
    /// <see cref="GetOrAssignGroupCodeAsync"/>, which takes new codes from this counter.
    /// </summary>
    private const string GroupCodeLastScope = "GROUPCODE:LAST";

    /// <summary>How many numbers are tried before giving up.</summary>
    private const int MaxAttempts = 25;

    /// <summary>
    /// Branch guard message. See <see cref="IsBranchAsync"/>.
    /// </summary>
    public const string BranchMessage =
        "This company is a branch: barcodes are generated at HQ, so one barcode is never given to " +
        "two items in different branches. Create the item at HQ and send it here (it arrives with " +
        "its barcode), or type the barcode.";

    /// <summary>
    /// The stored setting, or the defaults when the company has not saved one yet.
    /// Never throws, so no screen ever fails because of a missing setting row.
    /// </summary>
    public static async Task<BarcodeGenerationSetting> GetSettingOrDefaultAsync(
        IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        return await db.BarcodeGenerationSettings
                   .FirstOrDefaultAsync(s => s.CompanyId == companyId, ct)
               ?? new BarcodeGenerationSetting(companyId);
    }

    /// <summary>
    /// A company is a branch when this database holds a <see cref="BranchSyncIdentity"/>
    /// for it: that marks a company that syncs data in from HQ. Such a company must not
    /// generate a barcode, because the next HQ sync would give that same number to an
    /// HQ item and to one of its own.
    /// </summary>
    public static Task<bool> IsBranchAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct) =>
        db.BranchSyncIdentities.AnyAsync(i => i.CompanyId == companyId && i.IsActive, ct);

    /// <summary>
    /// Builds, persists and returns a brand new barcode. The caller assigns it to the
    /// item it was generated for and saves.
    ///
    /// Generation is retried until the number is free in BOTH tables:
    /// <see cref="IssuedBarcode"/> (so a Group-wise block that belongs to a deleted item
    /// can never produce a duplicate) and <see cref="StockItem"/> (covers barcodes that
    /// were typed in by hand before this feature existed).
    /// </summary>
    public static async Task<IssuedBarcode> IssueAsync(
        IApplicationDbContext db,
        Guid companyId,
        Guid? itemGroupId,
        Guid? stockCategoryId,
        CancellationToken ct)
    {
        // Checked before anything is read or counted, so a branch company never creates or
        // advances a sequence row.
        if (await IsBranchAsync(db, companyId, ct))
            throw new ConflictException(BranchMessage);

        var setting = await GetSettingOrDefaultAsync(db, companyId, ct);

        StockItemGroup? group = null;
        if (itemGroupId is Guid gid)
        {
            // Filtering on CompanyId as well means a group from another company is treated as not
            // found.
            group = await db.StockItemGroups.FirstOrDefaultAsync(g => g.Id == gid && g.CompanyId == companyId, ct)
                    ?? throw new NotFoundException(nameof(StockItemGroup), gid);
        }

        // Combination numbering has its own scope and format, so it leaves before the shared or
        // group-wise scope is chosen.
        if (setting.Strategy == "Combination")
        {
            return await IssueCombinationAsync(db, setting, companyId, group, stockCategoryId, ct);
        }

        // Any strategy other than "GroupWise" (and "Combination", handled above) uses the single
        // company-wide counter. Group-wise items without a group share the "SEQ:G:NONE" counter.
        string scope = setting.Strategy switch
        {
            "GroupWise" => $"SEQ:G:{group?.Id.ToString("N") ?? "NONE"}",
            _ => AllScope,
        };

        // Stays 0 unless the Group-wise EAN-13 case below applies, including Group-wise EAN-13
        // items that have no group.
        int groupCode = 0;
        // Group-wise EAN-13 barcodes carry the group's 2-digit code.
        if (setting.Strategy == "GroupWise" && setting.Symbology == "EAN-13" && group is not null)
        {
            groupCode = await GetOrAssignGroupCodeAsync(db, companyId, group.Id, ct);
        }

        var sequence = await GetOrCreateSequenceAsync(db, companyId, scope, ct);

        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            // a fresh number is drawn for every attempt, so a retry never repeats one
            var number = sequence.Next();
            // A null result means the number no longer fits the format, so it is reported as used
            // up instead of being retried.
            var code = BarcodeFormat.Build(setting, groupCode: groupCode, group?.Name, number)
                       ?? throw new ConflictException(
                              "All barcode numbers allowed by the current Barcode Generation Setting are " +
                              "used up. Use a shorter EAN prefix or another strategy.");

            // A code found in IssuedBarcodes skips the StockItems query; the second lookup only
            // runs when the first finds nothing.
            var issuedElsewhere = await db.IssuedBarcodes
                .AnyAsync(b => b.CompanyId == companyId && b.Code == code, ct);

            // IgnoreQueryFilters makes items hidden by global filters still count as taken, so
            // their barcodes are never handed out again.
            var takenByItem = !issuedElsewhere
                              && await db.StockItems.IgnoreQueryFilters()
                                  .AnyAsync(s => s.CompanyId == companyId && s.Barcode == code, ct);

            // A taken number is skipped and the counter is not rolled back; the next attempt draws
            // a higher number, and after MaxAttempts (25) taken numbers in a row the call gives
            // up.
            if (issuedElsewhere || takenByItem)
                continue;

            var issued = new IssuedBarcode(companyId, code, scope, DateTimeOffset.UtcNow);
            db.IssuedBarcodes.Add(issued);

            try
            {
                // This one save writes the new IssuedBarcode, the advanced sequence and, for a
                // first use, the new sequence or group-code rows, so either all of them are kept
                // or none are.
                await db.SaveChangesAsync(ct);
            }
            catch (DbUpdateException)
            {
                // another request saved a clashing barcode or sequence at the same moment
                throw new ConflictException(
                    "Another barcode was being generated at the same moment. Please click Auto again.");
            }

            return issued;
        }

        // Reached only when all 25 drawn numbers were already in use; the counter advanced by 25
        // is saved, so the next try starts past them.
        await db.SaveChangesAsync(ct);
        throw new ConflictException("Could not find a free barcode number. Please try again.");
    }

    /// <summary>
    /// Binds a generated/entered barcode to its item so duplicates are prevented for the company.
    /// </summary>
    public static async Task ClaimAsync(
        IApplicationDbContext db, Guid companyId, string code, Guid stockItemId, CancellationToken ct)
    {
        var issued = await db.IssuedBarcodes
            .FirstOrDefaultAsync(b => b.CompanyId == companyId && b.Code == code, ct);
        if (issued is null) return; // hand-entered barcode: nothing was issued, so nothing to claim

        // A code that is unassigned or already bound to this same item can be claimed; only
        // binding to a second item is refused.
        if (issued.StockItemId is Guid existing && existing != stockItemId)
        {
            throw new ConflictException($"Barcode '{code}' was generated for a different item and can not be used on this one.");
        }

        // Only the tracked entity is changed here; the caller's save makes the binding permanent.
        issued.AssignTo(stockItemId);
    }

    public static Task<bool> IsIssuedToItemAsync(
        IApplicationDbContext db, Guid companyId, string code, Guid stockItemId, CancellationToken ct) =>
        db.IssuedBarcodes.AnyAsync(b => b.CompanyId == companyId && b.Code == code && b.StockItemId == stockItemId, ct);

    /// <summary>
    /// Issues a combination barcode: the group and category numbers fixed, and the
    /// item number advancing per group/category pair. The group and category parts are never taken
    /// from the sequence counter, so they never drift between items.
    /// </summary>
    private static async Task<IssuedBarcode> IssueCombinationAsync(
        IApplicationDbContext db,
        BarcodeGenerationSetting setting,
        Guid companyId,
        StockItemGroup? group,
        Guid? stockCategoryId,
        CancellationToken ct)
    {
        StockCategory? category = null;
        if (stockCategoryId is Guid cid)
        {
            category = await db.StockCategories.FirstOrDefaultAsync(c => c.Id == cid && c.CompanyId == companyId, ct)
                       ?? throw new NotFoundException(nameof(StockCategory), cid);
        }

        var groupNumber = 0;
        if (group is not null)
        {
            var number = BarcodeFormat.MasterCodeNumber(group.Code);
            if (number is null)
            {
                throw new ConflictException(
                    $"Item group '{group.Name}' has no number code. Open Item Groups, give it a code " +
                    "(e.g. 001) and try again.");
            }

            groupNumber = number.Value;

            // Only the digits of the number are counted, so code "007" becomes 7 and fits a width
            // of 1.
            if (groupNumber.ToString(CultureInfo.InvariantCulture).Length > setting.GroupCodeWidth)
            {
                throw new ConflictException(
                    $"Item group '{group.Name}' has code {group.Code}, which does not fit the group code " +
                    $"width of {setting.GroupCodeWidth} digit(s) in the Barcode Generation Setting.");
            }
        }

        var categoryNumber = 0;
        if (category is not null)
        {
            var number = BarcodeFormat.MasterCodeNumber(category.Code);
            if (number is null)
            {
                throw new ConflictException(
                    $"Stock category '{category.Name}' has no number code. Open Stock Categories, give it a " +
                    "code (e.g. 001) and try again.");
            }

            categoryNumber = number.Value;

            if (categoryNumber.ToString(CultureInfo.InvariantCulture).Length > setting.CategoryCodeWidth)
            {
                throw new ConflictException(
                    $"Stock category '{category.Name}' has code {category.Code}, which does not fit the " +
                    $"category code width of {setting.CategoryCodeWidth} digit(s) in the Barcode Generation " +
                    "Setting.");
            }
        }

        // A value below 1 means no digits are left for the item number once the prefix, group and
        // category digits are counted.
        if (setting.Symbology == "EAN-13" && setting.EanCombinationDigits < 1)
        {
            throw new ConflictException(
                "The EAN prefix, group code and category code use all 12 digits. Shorten one of them in " +
                "the Barcode Generation Setting.");
        }

        // One counter per group/category pair, with "NONE" standing in for a missing part. For
        // example, a group with no category gets "SEQ:GC:<group id>:NONE".
        var scope = $"SEQ:GC:{group?.Id.ToString("N") ?? "NONE"}:" +
                    $"{category?.Id.ToString("N") ?? "NONE"}";

        var sequence = await GetOrCreateSequenceAsync(db, companyId, scope, ct);

        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            var itemNumber = sequence.Next();
            // Null means the item number no longer fits the item code width for this pair.
            var code = BarcodeFormat.BuildCombination(setting, groupNumber, categoryNumber, itemNumber)
                       ?? throw new ConflictException(
                              $"All item numbers for group {groupNumber.ToString().PadLeft(setting.GroupCodeWidth, '0')} / " +
                              $"category {categoryNumber.ToString().PadLeft(setting.CategoryCodeWidth, '0')} are used up. Increase the " +
                              "item code width in the Barcode Generation Setting.");

            var issuedElsewhere = await db.IssuedBarcodes
                .AnyAsync(b => b.CompanyId == companyId && b.Code == code, ct);

            var takenByItem = !issuedElsewhere
                              && await db.StockItems.IgnoreQueryFilters()
                                  .AnyAsync(s => s.CompanyId == companyId && s.Barcode == code, ct);

            if (issuedElsewhere || takenByItem)
                continue;

            var issued = new IssuedBarcode(companyId, code, scope, DateTimeOffset.UtcNow);
            db.IssuedBarcodes.Add(issued);

            try
            {
                await db.SaveChangesAsync(ct);
            }
            catch (DbUpdateException)
            {
                throw new ConflictException(
                    "Another barcode was being generated at the same moment. Please click Auto again.");
            }

            return issued;
        }

        await db.SaveChangesAsync(ct);
        throw new ConflictException("Could not find a free barcode number. Please try again.");
    }

    private static async Task<BarcodeSequence> GetOrCreateSequenceAsync(
        IApplicationDbContext db, Guid companyId, string scope, CancellationToken ct)
    {
        var sequence = await db.BarcodeSequences
            .FirstOrDefaultAsync(s => s.CompanyId == companyId && s.ScopeKey == scope, ct);

        if (sequence is not null)
            return sequence;

        // First use of this scope: a new counter starts at zero and is saved with the caller's changes.
        sequence = new BarcodeSequence(companyId, scope, lastValue: 0);
        // The new row is only added to the context, so two requests using a scope for the first
        // time can both reach this point; the unique save then makes one of them fail with a
        // DbUpdateException.
        db.BarcodeSequences.Add(sequence);
        return sequence;
    }

    /// <summary>
    /// Returns the stable 2-digit code for a group, taking the next value of the shared group-code
    /// counter the first time the group is used. At most 99 groups get a code.
    /// </summary>
    private static async Task<int> GetOrAssignGroupCodeAsync(
        IApplicationDbContext db, Guid companyId, Guid groupId, CancellationToken ct)
    {
        // The group's code is stored as a sequence row whose LastValue is the code itself, and
        // this row is never advanced.
        var scope = $"GROUPCODE:{groupId:N}";
        var existing = await db.BarcodeSequences
            .FirstOrDefaultAsync(s => s.CompanyId == companyId && s.ScopeKey == scope, ct);
        // Once assigned, a group always keeps the same code, even when the shared counter moves
        // on.
        if (existing is not null) return (int)existing.LastValue;

        var counter = await GetOrCreateSequenceAsync(db, companyId, GroupCodeLastScope, ct);
        var next = counter.Next();
        // At most 99 codes can be given out, because the code is two digits. A failed request has
        // only advanced the counter in memory, so nothing is used up when it throws.
        if (next > 99)
        {
            throw new ConflictException(
                "Group-wise barcodes support up to 99 item groups. Switch the Barcode Generation Setting to Sequential.");
        }

        // The new code and the advanced GROUPCODE:LAST counter are saved together with the issued
        // barcode (or with the advanced sequence when no free number is found), so an issue that
        // fails otherwise leaves the group without a code.
        db.BarcodeSequences.Add(new BarcodeSequence(companyId, scope, next));
        return (int)next;
    }
}
