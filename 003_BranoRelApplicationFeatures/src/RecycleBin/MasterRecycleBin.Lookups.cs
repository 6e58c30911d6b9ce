/*
 * Helpers for recycle-bin masters: one finds a master record by id within a company by probing six
 * entity sets in turn and tags it with a kind, and the other counts the company's vouchers that
 * reference a ledger or stock item. Both query through the passed database context and hold no
 * state.
 */
using BranoRel.Application.Common.Exceptions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.RecycleBin.Dtos;
using BranoRel.Domain.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.RecycleBin;

internal static partial class MasterRecycleBin
{
    /// <summary>
    /// Counts distinct vouchers, joined to their lines and filtered by company, that reference the
    /// given ledger or stock item.
    /// </summary>
    internal static async Task<int> CountVouchersReferencingLedgerAsync(
        IApplicationDbContext db, Guid companyId, Guid? ledgerId, Guid? itemId, CancellationToken ct)
    {
        // A ledger id takes precedence, so the item id is ignored when both are given.
        if (ledgerId is { } l)
            return await db.VoucherLines.AsNoTracking()
                .Join(db.Vouchers.AsNoTracking(), vl => vl.VoucherId, v => v.Id, (vl, v) => new { vl, v })
                .Where(x => x.v.CompanyId == companyId && x.vl.LedgerId == l)
                .Select(x => x.v.Id).Distinct().CountAsync(ct);
        if (itemId is { } i)
            return await db.VoucherItemLines.AsNoTracking()
                .Join(db.Vouchers.AsNoTracking(), il => il.VoucherId, v => v.Id, (il, v) => new { il, v })
                .Where(x => x.v.CompanyId == companyId && x.il.StockItemId == i)
                .Select(x => x.v.Id).Distinct().CountAsync(ct);
        // Neither id was given, so nothing can reference it.
        return 0;
    }

    internal static async Task<(BaseAuditableEntity? Entity, string Kind)> LoadMasterAsync(
        IApplicationDbContext db, Guid id, Guid companyId, bool track, CancellationToken ct)
    {
        // Sets are probed in order (ledgers, stock items, groups, categories, units, account
        // groups), and the first match stops the chain, so a miss costs six queries; track decides
        // whether the result is change-tracked.
        BaseAuditableEntity? e =
            (BaseAuditableEntity?)await (track ? db.Ledgers : db.Ledgers.AsNoTracking())
                .FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == companyId, ct) ??
            await (track ? db.StockItems : db.StockItems.AsNoTracking())
                .FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == companyId, ct) ??
            await (track ? db.StockItemGroups : db.StockItemGroups.AsNoTracking())
                .FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == companyId, ct) ??
            await (track ? db.StockCategories : db.StockCategories.AsNoTracking())
                .FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == companyId, ct) ??
            await (track ? db.Units : db.Units.AsNoTracking())
                .FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == companyId, ct) ??
            (BaseAuditableEntity?)await (track ? db.AccountGroups : db.AccountGroups.AsNoTracking())
                .FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == companyId, ct);

        if (e is null)
        {
            // An empty kind together with null marks "not found".
            return (null, "");
        }

        // Maps the concrete type to its kind; any other type falls back to the account-group kind.
        var kind = e switch
        {
            Ledger => RecycleKinds.Ledger,
            StockItem => RecycleKinds.StockItem,
            StockItemGroup => RecycleKinds.StockGroup,
            StockCategory => RecycleKinds.StockCategory,
            AccountGroup => RecycleKinds.AccountGroup,
            UnitOfMeasure => RecycleKinds.Unit,
            _ => RecycleKinds.AccountGroup
        };

        return (e, kind);
    }
}
