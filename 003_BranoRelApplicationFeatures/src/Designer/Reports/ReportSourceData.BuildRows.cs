using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Designer.Reports;

/// <summary>
/// Fetches the same data the hardcoded export endpoints
/// produce, then flattens to <c>List&lt;Dictionary&lt;string, object?&gt;&gt;</c>
/// rows the key-driven Layout renderer consumes.
///
/// Each <c>ReportKey</c> routes to its own builder so the column
/// vocabulary in <see cref="ReportCatalog"/> can stay close to the
/// underlying DTO shape without forcing the report query handlers to
/// know about the designer. Lives in Application (not Infrastructure)
/// so it can carry the same MediatR + EF Core dependencies the
/// hardcoded endpoints already use — Application owns
/// <c>IApplicationDbContext</c> and the SenderSide handlers, so this
/// places the orchestration cost where the references already live.
/// </summary>
public sealed partial class ReportSourceData
{
    public async Task<List<Dictionary<string, object?>>> BuildRowsAsync(
        Guid companyId, DateOnly fromDate, DateOnly toDate, CancellationToken ct)
    {
        var stock = await _sender.Send(
            new GetStockMovementQuery(companyId, fromDate, toDate), ct);

        var ids = stock.Lines.Select(l => l.StockItemId).ToList();
        // Catalogue details come in one query keyed by item id, filtered by company as well as id,
        // so a stray id from the movement lines cannot pull in another company's item.
        var items = await _db.StockItems
            .AsNoTracking()
            .Where(s => s.CompanyId == companyId && ids.Contains(s.Id))
            .Select(s => new
            {
                s.Id, s.PartNumber, s.HsnCode, s.GstRatePercent, s.Mrp, s.SalesRate,
                s.PurchaseRate, s.ReorderLevel, s.Category,
                s.Aliases, s.Barcode, s.Description,
                StockCategory = s.StockCategory != null ? s.StockCategory.Name : null,
            })
            .ToDictionaryAsync(s => s.Id, ct);

        // One row is produced per movement line, in the order the movement query returned them.
        var rows = new List<Dictionary<string, object?>>(stock.Lines.Count);
        foreach (var l in stock.Lines)
        {
            // A movement line with no matching catalogue row (another company or a deleted item)
            // leaves meta null, and every catalogue column in the row becomes null.
            items.TryGetValue(l.StockItemId, out var meta);
            var row = Row();
            row["Item"]            = l.ItemName;
            row["ItemCode"]        = meta?.PartNumber;
            row["ItemGroup"]       = l.StockGroupName;
            // When the item has no category master record, the free-text category is used.
            row["ItemCategory"]    = meta?.StockCategory ?? meta?.Category; // category master preferred
            row["Unit"]            = l.UnitSymbol;
            row["HSN"]             = meta?.HsnCode;
            row["GSTPercent"]      = meta?.GstRatePercent;
            row["SalesRate"]       = meta?.SalesRate;
            row["PurchaseRate"]    = meta?.PurchaseRate;
            row["MRP"]             = meta?.Mrp;
            row["ReorderLevel"]    = meta?.ReorderLevel;
            row["OpeningQty"]      = l.OpeningQty;
            row["OpeningValue"]    = l.OpeningValue;
            row["InwardQty"]       = l.InwardQty;
            row["InwardValue"]     = l.InwardValue;
            row["OutwardQty"]      = l.OutwardQty;
            row["OutwardValue"]    = l.OutwardValue;
            row["ClosingQty"]      = l.ClosingQty;
            row["ClosingValue"]    = l.ClosingValue;
            // A zero closing quantity yields a rate of 0 rather than dividing by zero. Otherwise,
            // for example, a value of 100 over 3 units gives 33.33 after rounding half away from
            // zero.
            row["ClosingRate"]     = l.ClosingQty == 0m
                ? 0m : Math.Round(l.ClosingValue / l.ClosingQty, 2, MidpointRounding.AwayFromZero);
            row["Alias"]           = meta?.Aliases;
            row["Barcode"]         = meta?.Barcode;
            row["Description"]     = meta?.Description;
            // BelowReorder is "No" when the item has no catalogue match or a reorder level of zero
            // or less, so items with no level set are never flagged. For example, a level of 10
            // with a closing quantity of 9.5 gives "Yes".
            row["BelowReorder"]    = meta != null && meta.ReorderLevel > 0m && l.ClosingQty < meta.ReorderLevel
                ? "Yes" : "No";
            rows.Add(row);
        }
        return rows;
    }
}
