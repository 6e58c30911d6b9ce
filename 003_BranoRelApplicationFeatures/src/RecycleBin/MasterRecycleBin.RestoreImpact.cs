/*
 * Builds a read-only preview of what restoring one soft-deleted master record would cause, without
 * saving anything. The record is fetched through the other LoadAsync overload, and the method
 * refuses records that are not deleted. It then branches on the record's runtime type and runs
 * that kind's checks as no-tracking queries, adding Danger or Info entries to one local list. The
 * returned DTO carries the kind, id and name, a blocked flag derived from that list, and the list
 * itself.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.RecycleBin.Dtos;
using BranoRel.Domain.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Ledger = BranoRel.Domain.Entities.Accounting.Ledger;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.RecycleBin;

// ===================================================================
// What restoring a MASTER would break or duplicate - the master-record
// counterpart of the voucher restore detail.
//
// Restoring a master just clears IsDeleted, which hands its old
// name back. A live record can have been created with that exact
// name in the meantime (an import, or typed by hand) - restoring
// would then make two active, selectable records.
//
// So a duplicate name is a Danger warning, and so is a stock item's
// barcode or item code now used by another item, or a parent (group,
// category, unit) that is still in the Recycle Bin. Any Danger warning
// marks the restore as blocked.
//
// Restoring a ledger or item also puts its opening balance / opening
// stock back and lets its old vouchers count again - surfaced as Info.
// ===================================================================
internal static partial class MasterRecycleBin
{
    /// <summary>
    /// Entry point for the restore-impact preview. It throws ConflictException when the record is
    /// not deleted; otherwise it returns warnings, and may return none at all.
    /// </summary>
    public static async Task<MasterRestoreImpactDto> LoadAsync(
        IApplicationDbContext db,
        Guid companyId,
        string kind,
        Guid id,
        CancellationToken ct)
    {
        // The other overload returns the entity together with the display name used in messages.
        // Its bool argument is passed as false here.
        var (record, name) = await LoadAsync(db, companyId, kind, id, false, ct);

        // A restore preview only makes sense for a deleted record, so a live record is rejected
        // before any checks run.
        if (!record.IsDeleted)
            throw new ConflictException($"The {RecycleKinds.Label(kind)} \"{name}\" is not in the Recycle Bin.");

        var warnings = new List<RestoreImpactWarningDto>();

        // These local helpers close over the warnings list. The severity strings "Danger" and
        // "Info" must match exactly, because the blocked flag at the end tests for the literal
        // "Danger".
        void Danger(string message) => warnings.Add(new RestoreImpactWarningDto("Danger", message));
        void Info(string message) => warnings.Add(new RestoreImpactWarningDto("Info", message));

        // Matching is on the runtime type. A record of any type not listed here gets no warnings,
        // and its restore is reported as not blocked.
        switch (record)
        {
            case Ledger l:
            {
                // Both sides are lowercased, so the name check ignores case: "Cash" and "CASH"
                // both become "cash" and clash. The query is scoped to the company, excludes the
                // record itself, and keeps the context's global query filters.
                var lower = l.Name.ToLower();
                if (await db.Ledgers.AsNoTracking()
                    .AnyAsync(x => x.CompanyId == companyId && x.Id != l.Id && x.Name.ToLower() == lower, ct))
                    Danger(
                        $"An active ledger named \"{l.Name}\" already exists. It was probably created again by an import or by hand after this one was deleted. Keep using that one, or rename / delete it first - restoring would make two.");

                // IgnoreQueryFilters is needed here: the parent being looked for is itself
                // deleted, and the global filters would otherwise hide it. The lookup is by id
                // alone, with no company condition.
                if (await db.AccountGroups.AsNoTracking().IgnoreQueryFilters()
                        .AnyAsync(g => g.Id == l.AccountGroupId && g.IsDeleted, ct))
                    Danger(
                        "Its account group is in the Recycle Bin - restore the group first.");

                // Passing the ledger id with a null item id asks for the voucher count of this
                // ledger.
                var live = await LiveVoucherCountAsync(db, companyId, l.Id, null, ct);
                // A zero opening balance adds nothing. For example, 1500 Debit reads ", and its
                // opening balance of 1,500.00 Dr ..." (N2 follows the current culture).
                var tbAdded = l.OpeningBalance != 0m
                    ? $", and its opening balance of {l.OpeningBalance:N2} {(l.OpeningBalanceType == BalanceType.Debit ? "Dr" : "Cr")} comes back into the Trial Balance and Balance Sheet"
                    : "";
                // When no vouchers are counted, the Info sentence simply ends with a period. For
                // example, 3 vouchers append "; 3 voucher(s) still post to it ...".
                var keep = live > 0
                    ? $"; {live:N0} voucher(s) still post to it and show it again in its ledger and outstanding reports."
                    : ".";
                Info(
                    $"Restoring this ledger makes it selectable again in vouchers{tbAdded}{keep}");
                break;
            }

            case StockItem item:
            {
                var lower = item.Name.ToLower();
                if (await db.StockItems.AsNoTracking()
                    .AnyAsync(x => x.CompanyId == companyId && x.Id != item.Id && x.Name.ToLower() == lower, ct))
                    Danger(
                        $"An active item named \"{item.Name}\" already exists. It was probably created again by an import or by hand after this one was deleted. Keep using that one, or rename / delete it first - restoring would make two.");

                // The barcode is checked only when it has non-space text. It is trimmed and then
                // compared by exact equality, so unlike names this check is case-sensitive. The
                // name of the first clashing item found is used in the message.
                if (!string.IsNullOrWhiteSpace(item.Barcode))
                {
                    var bc = item.Barcode!.Trim();
                    var dupBarcode = await db.StockItems.AsNoTracking()
                        .Where(x => x.CompanyId == companyId && x.Id != item.Id && x.Barcode == bc)
                        .Select(x => x.Name)
                        .FirstOrDefaultAsync(ct);

                    if (dupBarcode != null)
                        Danger(
                            $"Its barcode {bc} is now on the item \"{dupBarcode}\" (given again after this item was deleted).");
                }

                // Same check for the part number, which the message calls the item code. A null
                // result from FirstOrDefaultAsync means no other item in the company uses it.
                if (!string.IsNullOrWhiteSpace(item.PartNumber))
                {
                    var code = item.PartNumber!.Trim();
                    var dupCode = await db.StockItems.AsNoTracking()
                        .Where(x => x.CompanyId == companyId && x.Id != item.Id && x.PartNumber == code)
                        .Select(x => x.Name)
                        .FirstOrDefaultAsync(ct);

                    if (dupCode != null)
                        Danger(
                            $"Its item code {code} is now used by \"{dupCode}\".");
                }

                // One query covers both the main unit and the optional alternate unit, which is
                // matched only when set. If either is deleted, a single warning is raised that
                // does not say which one.
                if (await db.Units.IgnoreQueryFilters().AsNoTracking()
                    .AnyAsync(u => (u.Id == item.UnitId ||
                                     (item.AlternateUnitId != null && u.Id == item.AlternateUnitId))
                                  && u.IsDeleted, ct))
                    Danger(
                        "Its unit is in the Recycle Bin - restore the unit first.");

                // The property pattern skips the query entirely when the item has no group, so a
                // null group id never produces a warning.
                if (item.ItemGroupId is { } itemGroupId
                    && await db.StockItemGroups.AsNoTracking().IgnoreQueryFilters()
                    .AnyAsync(g => g.Id == itemGroupId && g.IsDeleted, ct))
                    Danger(
                        "Its stock group is in the Recycle Bin - restore the group first.");

                // The category check works the same way: an item without a category skips it.
                if (item.StockCategoryId is { } itemCatId
                    && await db.StockCategories.AsNoTracking().IgnoreQueryFilters()
                    .AnyAsync(c => c.Id == itemCatId && c.IsDeleted, ct))
                    Danger(
                        "Its stock category is in the Recycle Bin - restore the category first.");

                // The item id is passed with a null ledger id, so the count is taken by item
                // rather than by ledger.
                var live = await LiveVoucherCountAsync(db, companyId, null, item.Id, ct);
                // Quantity uses "0.###", which shows up to three decimals without padding, while
                // rate uses N2. For example, 12.5 at 40 reads "12.5 @ 40.00".
                var opening = item.OpeningStockQty != 0m
                    ? $", with its opening stock of {item.OpeningStockQty:0.###} @ {item.OpeningStockRate:N2} - stock and stock value change"
                    : "";
                var keep = live > 0
                    ? $"; {live:N0} voucher(s) still carry it and count in its stock again."
                    : ".";
                Info(
                    $"Restoring this item makes it available again for billing and in stock reports{opening}{keep}");
                break;
            }

            case StockItemGroup g:
            {
                var lower = g.Name.ToLower();
                if (await db.StockItemGroups.AsNoTracking()
                    .AnyAsync(x => x.CompanyId == companyId && x.Id != g.Id && x.Name.ToLower() == lower, ct))
                    Danger(
                        $"An active stock group named \"{g.Name}\" already exists. It was probably created again by an import or by hand after this one was deleted. Keep using that one, or rename / delete it first - restoring would make two.");

                // Only the immediate parent is checked. A live parent whose own parent is deleted
                // raises no warning here.
                if (g.ParentGroupId is { } parentGroupId
                    && await db.StockItemGroups.AsNoTracking().IgnoreQueryFilters()
                    .AnyAsync(x => x.Id == parentGroupId && x.IsDeleted, ct))
                    Danger(
                        "The group it comes under is in the Recycle Bin - restore that group first.");

                Info(
                    "Restoring this group brings it back into item lists and stock-group reports.");
                break;
            }

            case StockCategory c:
            {
                var lower = c.Name.ToLower();
                // Categories follow the same pattern as groups: a case-insensitive name clash
                // within the company, then the direct parent only.
                if (await db.StockCategories.AsNoTracking()
                    .AnyAsync(x => x.CompanyId == companyId && x.Id != c.Id && x.Name.ToLower() == lower, ct))
                    Danger(
                        $"An active stock category named \"{c.Name}\" already exists. It was probably created again by an import or by hand after this one was deleted. Keep using that one, or rename / delete it first - restoring would make two.");

                if (c.ParentCategoryId is { } parentCatId
                    && await db.StockCategories.AsNoTracking().IgnoreQueryFilters()
                    .AnyAsync(x => x.Id == parentCatId && x.IsDeleted, ct))
                    Danger(
                        "The category it comes under is in the Recycle Bin - restore that category first.");

                Info(
                    "Restoring this category brings it back into item lists and category reports.");
                break;
            }

            case UnitOfMeasure u:
            {
                // Units are matched on their Symbol, not a name. The symbol is lowercased the same
                // way, so "KG" clashes with "kg".
                var lower = u.Symbol.ToLower();
                if (await db.Units.AsNoTracking()
                    .AnyAsync(x => x.CompanyId == companyId && x.Id != u.Id && x.Symbol.ToLower() == lower, ct))
                    Danger(
                        $"An active unit \"{u.Symbol}\" already exists. It was probably created again by an import or by hand after this one was deleted. Keep using that one, or rename / delete it first - restoring would make two.");

                Info(
                    "Restoring this unit makes it selectable again on items.");
                break;
            }

            case AccountGroup g:
            {
                var lower = g.Name.ToLower();
                if (await db.AccountGroups.AsNoTracking()
                    .AnyAsync(x => x.CompanyId == companyId && x.Id != g.Id && x.Name.ToLower() == lower, ct))
                    Danger(
                        $"An active account group named \"{g.Name}\" already exists. It was probably created again by an import or by hand after this one was deleted. Keep using that one, or rename / delete it first - restoring would make two.");

                // Account groups check their direct parent through IgnoreQueryFilters, as stock
                // groups do.
                if (g.ParentGroupId is { } agParentId
                    && await db.AccountGroups.AsNoTracking().IgnoreQueryFilters()
                    .AnyAsync(x => x.Id == agParentId && x.IsDeleted, ct))
                    Danger(
                        "The group it comes under is in the Recycle Bin - restore that group first.");

                Info(
                    "Restoring this group brings it back into the Trial Balance and the group reports.");
                break;
            }
        }

        // Blocked is true exactly when at least one Danger entry was added; Info entries alone
        // never block.
        return new MasterRestoreImpactDto(
            kind,
            id,
            name,
            warnings.Any(w => w.Severity == "Danger"),
            warnings);
    }
}
