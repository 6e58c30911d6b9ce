/*
 * Builds a day-by-day production grid for one company and month, with one column per selected
 * finished-good stock item. Columns come from saved add-on item preferences or, for items without
 * one, from name keyword rules. Saved daily production records and posted inward voucher lines for
 * the month are then summed by date and item. Each cell uses the saved total when one exists and
 * otherwise the voucher total, and row, column and grand totals build up in the same pass.
 */
using MediatR;

using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AddOns.DailyTracking.Dtos;
using BranoRel.Domain.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.AddOns;
using BranoRel.Domain.Entities.Inventory;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Queries;

    public class GetDailyProductionMatrixQueryHandler : IRequestHandler<GetDailyProductionMatrixQuery, DailyProductionMatrixDto>
    {
        private readonly IApplicationDbContext _db;

        public GetDailyProductionMatrixQueryHandler(IApplicationDbContext db)
        {
            _db = db;
        }

        public async Task<DailyProductionMatrixDto> Handle(GetDailyProductionMatrixQuery request, CancellationToken cancellationToken)
        {
            // Start and end are both inclusive bounds for the month; for February 2024 this gives
            // 29 days, so the end date is the 29th.
            int daysInMonth = DateTime.DaysInMonth(request.Year, request.Month);
            DateOnly startDate = new(request.Year, request.Month, 1);
            DateOnly endDate = new(request.Year, request.Month, daysInMonth);

            var allItems = await _db.StockItems
                .AsNoTracking()
                .Where(s => s.CompanyId == request.CompanyId)
                .ToListAsync(cancellationToken);

            var allPrefs = await _db.AddOnItemPreferences
                .AsNoTracking()
                .Where(p => p.CompanyId == request.CompanyId)
                .ToListAsync(cancellationToken);

            // ToDictionary throws if two preferences in the company share a StockItemId, so one
            // preference per item is expected.
            var prefMap = allPrefs.ToDictionary(p => p.StockItemId);

            List<StockItem> filteredItems = allItems
                .Where(s =>
                {
                    // A preference overrides the name rules: it must be FinishedGood and, when
                    // OnlyFavourites is set, a favourite. Items without a preference ignore
                    // OnlyFavourites.
                    if (prefMap.TryGetValue(s.Id, out var pref))
                    {
                        if (request.OnlyFavourites && !pref.IsFavourite)
                        {
                            return false;
                        }
                        return pref.ItemType == AddOnItemType.FinishedGood;
                    }
                    // Exclusion words are checked before inclusion words, so "Coral Cap 500ml"
                    // matches "cap" and is dropped even though it also contains "coral".
                    string name = s.Name.ToLowerInvariant();
                    bool isRaw = name.Contains("raw") || name.Contains("label") || name.Contains("lable")
                                 || name.Contains("preform") || name.Contains("shrink") || name.Contains("cap")
                                 || name.Contains("roll") || name.Contains("glue");
                    if (isRaw)
                    {
                        return false;
                    }
                    return name.Contains("aqua") || name.Contains("coral") || name.Contains("water")
                           || name.Contains("bottle") || name.Contains("can") || name.Contains("jar")
                           || name.Contains("1000ml") || name.Contains("500ml") || name.Contains("300ml")
                           || name.Contains("200ml");
                })
                .ToList();

            // If nothing passes the filter, the first eight items are used unfiltered, in the
            // order the query returned them, so the grid is not empty when the company has stock
            // items.
            if (filteredItems.Count == 0)
            {
                filteredItems = allItems.Take(8).ToList();
            }

            var columns = filteredItems
                .Select(item =>
                {
                    // Items without a preference get DisplayOrder 0 and so sort before items with
                    // positive orders, with ties broken by name.
                    _ = prefMap.TryGetValue(item.Id, out var pref);
                    return new DailyProductionMatrixColumnDto(
                        item.Id,
                        item.Name,
                        GetShortCode(item.Name),
                        pref?.DisplayOrder ?? 0
                    );
                })
                .OrderBy(c => c.DisplayOrder)
                .ThenBy(c => c.ItemName)
                .ToList();

            // This id set limits both the production and voucher queries to the chosen columns.
            var columnItemIds = columns.Select(c => c.StockItemId).ToHashSet();

            var savedProductions = await _db.AddOnDailyProductions
                .AsNoTracking()
                .Where(p => p.CompanyId == request.CompanyId
                         && p.Date >= startDate
                         && p.Date <= endDate
                         && columnItemIds.Contains(p.StockItemId))
                .ToListAsync(cancellationToken);

            // Several saved records for the same day and item are added together rather than one
            // replacing another.
            var savedProducedMap = savedProductions
                .GroupBy(p => (p.Date, p.StockItemId))
                .ToDictionary(g => g.Key, g => g.Sum(x => x.QuantityProduced));

            // Only posted stock-journal or material-in vouchers dated in the month count, and only
            // their inward lines for column items.
            var voucherMovedData = await _db.Vouchers
                .AsNoTracking()
                .Include(v => v.VoucherType)
                .Include(v => v.ItemLines)
                .Where(v => v.CompanyId == request.CompanyId
                         && v.Status == Domain.Enums.VoucherStatus.Posted
                         && v.VoucherDate >= startDate
                         && v.VoucherDate <= endDate
                         && (v.VoucherType.Category == Domain.Enums.VoucherCategory.StockJournal || v.VoucherType.Category == Domain.Enums.VoucherCategory.MaterialIn))
                .SelectMany(v => v.ItemLines
                    .Where(il => il.IsInward && columnItemIds.Contains(il.StockItemId))
                    .Select(il => new
                    {
                        VoucherDate = v.VoucherDate,
                        StockItemId = il.StockItemId,
                        Quantity = il.Quantity
                    }))
                .ToListAsync(cancellationToken);

            var voucherMovedMap = voucherMovedData
                .GroupBy(m => (m.VoucherDate, m.StockItemId))
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));

            var rows = new List<DailyProductionMatrixRowDto>();
            // Every column total starts at zero, so columns with no data still appear in the
            // totals.
            var columnTotalsDict = columns.ToDictionary(c => c.StockItemId, _ => 0m);

            for (int d = 1; d <= daysInMonth; d++)
            {
                var currentDate = new DateOnly(request.Year, request.Month, d);
                string displayLabel = $"{currentDate:dd-MM-yyyy}";

                var rowCells = new Dictionary<Guid, decimal>();
                decimal rowTotal = 0m;

                foreach (var col in columns)
                {
                    decimal cellValue = 0m;
                    // Saved production replaces voucher data for that cell rather than adding to
                    // it. A saved 100 with vouchers of 40 gives 100, and a saved record summing to
                    // 0 still wins over vouchers.
                    if (savedProducedMap.TryGetValue((currentDate, col.StockItemId), out var val))
                    {
                        cellValue = val;
                    }
                    else if (voucherMovedMap.TryGetValue((currentDate, col.StockItemId), out var mVal))
                    {
                        cellValue = mVal;
                    }

                    // Every column gets an entry in every row, with 0 when neither source has
                    // data.
                    rowCells[col.StockItemId] = cellValue;
                    rowTotal += cellValue;
                    columnTotalsDict[col.StockItemId] += cellValue;
                }

                rows.Add(new DailyProductionMatrixRowDto(currentDate, displayLabel, rowCells, rowTotal));
            }

            // Summing the column totals gives the same value as summing the row totals, because
            // each cell was added to both.
            decimal grandTotal = columnTotalsDict.Values.Sum();

            return new DailyProductionMatrixDto(
                request.Year,
                request.Month,
                startDate,
                endDate,
                columns,
                rows,
                columnTotalsDict,
                grandTotal
            );
        }

        private static string GetShortCode(string name)
        {
            // The name is upper-cased, despite the variable name. SN checks run before CORAL
            // checks, so a name containing both gets the SN code. A name with "500ml" and "coral"
            // yields "500ml CORA".
            var lower = name.ToUpperInvariant();
            if (lower.Contains("1000ML") && lower.Contains("SN")) return "1000ml SN";
            if (lower.Contains("500ML") && lower.Contains("SN")) return "500ml SN";
            if (lower.Contains("300ML") && lower.Contains("SN")) return "300ml SN";
            if (lower.Contains("200ML") && lower.Contains("SN")) return "200ml SN";
            if (lower.Contains("1000ML") && lower.Contains("CORAL")) return "1000ml CORA";
            if (lower.Contains("500ML") && lower.Contains("CORAL")) return "500ml CORA";
            if (lower.Contains("300ML") && lower.Contains("CORAL")) return "300ml CORA";
            if (lower.Contains("200ML") && lower.Contains("CORAL")) return "200ml CORA";
            
            // Otherwise the first 12 characters are kept in their original casing; "Aqua Bottle
            // 20L" becomes "Aqua Bottle " with its trailing space.
            return name.Length > 12 ? name.Substring(0, 12) : name;
        }
    }
