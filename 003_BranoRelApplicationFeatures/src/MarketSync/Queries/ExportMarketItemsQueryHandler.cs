/*
 * Exports a company's stock items as market DTOs whose current stock is the opening quantity plus
 * the net of posted voucher movements. Handle filters and loads the items, then calls
 * LoadRunningBalancesAsync once with their ids and adds each balance to the item's opening
 * quantity. WithCurrentStockAsync applies the same balance logic to rows that span several
 * companies. It groups the rows by company, so each group is matched only against its own
 * company's vouchers. In both paths, an item with no movements gets a zero balance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.MarketSync.Queries;

public class ExportMarketItemsQueryHandler
    : IRequestHandler<ExportMarketItemsQuery, List<MarketStockItemDto>>
{
    private readonly IApplicationDbContext _db;

    public ExportMarketItemsQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<List<MarketStockItemDto>> Handle(
        ExportMarketItemsQuery request,
        CancellationToken cancellationToken)
    {
        // Unit and ItemGroup are loaded eagerly because the DTO reads their names and symbol.
        IQueryable<StockItem> query = _db.StockItems
            .AsNoTracking()
            .Include(s => s.Unit)
            .Include(s => s.ItemGroup)
            .Where(s => s.CompanyId == request.CompanyId);

        if (request.OnlyActive)
            query = query.Where(s => s.IsActive);

        if (request.StockGroupId is not null)
            query = query.Where(s => s.ItemGroupId == request.StockGroupId.Value);

        // The limit applies after the filters and only when positive, so a null, zero or negative
        // limit exports every matching item.
        if (request.Limit is { } limit && limit > 0)
            query = query.Take(limit);

        var items = await query.ToListAsync(cancellationToken);

        // The early return skips the movement query when nothing matched.
        if (items.Count == 0)
            return [];

        var itemIds = items.Select(i => i.Id).ToList();

        var runningBalances = await LoadRunningBalancesAsync(_db, request.CompanyId, itemIds, cancellationToken);

        var result = new List<MarketStockItemDto>();
        foreach (var item in items)
        {
            // An item missing from the dictionary had no posted movements. For example, an opening
            // stock of 10 with 5 inward and 3 outward gives a balance of 2 and a current stock of
            // 12.
            var runningBalance = runningBalances.TryGetValue(item.Id, out var bal) ? bal : 0m;
            var currentStock = item.OpeningStockQty + runningBalance;

            // A blank PartNumber falls back to the first eight characters of the id's string form,
            // uppercased. The unit name tries Symbol, then Name, then "Units". ReorderLevel is
            // always 0.
            result.Add(new MarketStockItemDto(
                Id: item.Id,
                Code: string.IsNullOrWhiteSpace(item.PartNumber) ? item.Id.ToString().Substring(0, 8).ToUpperInvariant() : item.PartNumber,
                Name: item.Name,
                GroupId: item.ItemGroupId,
                GroupName: item.ItemGroup?.Name,
                UnitId: item.UnitId,
                UnitName: item.Unit?.Symbol ?? item.Unit?.Name ?? "Units",
                HsnCode: item.HsnCode,
                GstRate: item.GstRatePercent ?? 0m,
                StandardCost: item.PurchaseRate,
                StandardSellingPrice: item.SalesRate,
                OpeningStockQuantity: item.OpeningStockQty,
                CurrentStockQuantity: currentStock,
                ReorderLevel: 0,
                IsActive: item.IsActive
            ));
        }

        return result;
    }

    /// <summary>
    /// The net posted movement of each item (inward minus outward quantity) over the company's
    /// vouchers; items without movements have no entry. Current stock is opening stock plus this.
    /// </summary>
    internal static async Task<Dictionary<Guid, decimal>> LoadRunningBalancesAsync(
        IApplicationDbContext db,
        Guid companyId,
        List<Guid> itemIds,
        CancellationToken cancellationToken)
    {
        // The join keeps only lines on this company's posted vouchers that have a voucher type.
        // The rows are materialized and then summed in memory.
        var movements = await db.VoucherItemLines
            .AsNoTracking()
            .Where(il => itemIds.Contains(il.StockItemId))
            .Join(
                db.Vouchers.AsNoTracking()
                    .Include(v => v.VoucherType)
                    .Where(v => v.CompanyId == companyId
                                && v.Status == VoucherStatus.Posted
                                && v.VoucherType != null),
                il => il.VoucherId,
                v => v.Id,
                (il, v) => new
                {
                    il.StockItemId,
                    Category = v.VoucherType!.Category,
                    il.Quantity,
                    il.IsInward
                })
            .ToListAsync(cancellationToken);

        var runningBalances = new Dictionary<Guid, decimal>();

        foreach (var m in movements)
        {
            // Seeding the entry with zero lets the += and -= below work. An item whose movements
            // cancel out still gets an entry of 0.
            if (!runningBalances.ContainsKey(m.StockItemId))
                runningBalances[m.StockItemId] = 0m;

            // Inward lines add and all others subtract, so a balance can be negative.
            if (m.IsInward)
            {
                runningBalances[m.StockItemId] += m.Quantity;
            }
            else
            {
                runningBalances[m.StockItemId] -= m.Quantity;
            }
        }

        return runningBalances;
    }

    /// <summary>
    /// Sets the current stock of items that may belong to several companies: each item's opening
    /// stock plus its posted movements on its own company's vouchers.
    /// </summary>
    internal static async Task<List<MarketStockItemDto>> WithCurrentStockAsync(
        IApplicationDbContext db,
        IEnumerable<(Guid CompanyId, MarketStockItemDto Item)> rows,
        CancellationToken cancellationToken)
    {
        var result = new List<MarketStockItemDto>();
        // Each distinct company issues its own movement query. Output follows the grouping:
        // companies in order of first appearance, and rows within a company in input order.
        foreach (var company in rows.GroupBy(r => r.CompanyId))
        {
            var balances = await LoadRunningBalancesAsync(db, company.Key, company.Select(r => r.Item.Id).ToList(), cancellationToken);
            // The with expression copies each DTO and changes only CurrentStockQuantity.
            result.AddRange(company.Select(r => r.Item with
            {
                CurrentStockQuantity = r.Item.OpeningStockQuantity + (balances.TryGetValue(r.Item.Id, out var bal) ? bal : 0m)
            }));
        }

        return result;
    }
}
