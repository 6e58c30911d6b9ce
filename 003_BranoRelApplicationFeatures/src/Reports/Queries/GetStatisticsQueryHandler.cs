/*
 * Builds a statistics summary for one company over a date period. It first settles the period,
 * then counts non-cancelled vouchers per voucher type and counts the company's master records, and
 * returns everything in a StatisticsDto. All data is read through the injected context, and each
 * query is awaited before the next one starts.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetStatisticsQueryHandler : IRequestHandler<GetStatisticsQuery, StatisticsDto>
{
    private readonly IApplicationDbContext _context;

    public GetStatisticsQueryHandler(IApplicationDbContext context)
        => _context = context;

    public async Task<StatisticsDto> Handle(GetStatisticsQuery request, CancellationToken ct)
    {
        // If no explicit dates, use the MIN-to-MAX voucher dates so historical data is never missed.
        DateOnly fromDate, toDate;
        // When neither date is given, the period spans the company's earliest to latest
        // non-cancelled voucher. Casting to DateOnly? makes MinAsync and MaxAsync return null for
        // a company with no vouchers, so the code falls back to the current financial-year start
        // through today.
        if (request.FromDate == null && request.ToDate == null)
        {
            var minDate = await _context.Vouchers
                .Where(v => v.CompanyId == request.CompanyId && v.Status != VoucherStatus.Cancelled)
                .MinAsync(v => (DateOnly?)v.VoucherDate, ct);
            var maxDate = await _context.Vouchers
                .Where(v => v.CompanyId == request.CompanyId && v.Status != VoucherStatus.Cancelled)
                .MaxAsync(v => (DateOnly?)v.VoucherDate, ct);
            fromDate = minDate ?? BranoRel.Application.Features.Reports.Common.FinancialYearHelper.GetCurrentFinancialYearStart(BusinessClock.Today);
            toDate   = maxDate ?? BusinessClock.Today;
        }
        else
        {
            // With only FromDate given, the period ends today. With only ToDate given, it starts
            // at the financial year that contains ToDate.
            toDate   = request.ToDate   ?? BusinessClock.Today;
            fromDate = request.FromDate ?? BranoRel.Application.Features.Reports.Common.FinancialYearHelper.GetCurrentFinancialYearStart(toDate);
        }

        // Voucher counts by type (within period)
        var voucherTypes = await _context.VoucherTypes
            .AsNoTracking()
            .Where(vt => vt.CompanyId == request.CompanyId && vt.IsActive)
            .OrderBy(vt => vt.Name)
            .ToListAsync(ct);

        // Both date bounds are inclusive. Grouping produces one dictionary entry per voucher type
        // id that has at least one voucher in the period.
        var voucherCounts = await _context.Vouchers
            .AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId
                     && v.VoucherDate >= fromDate
                     && v.VoucherDate <= toDate
                     && v.Status != VoucherStatus.Cancelled)
            .GroupBy(v => v.VoucherTypeId)
            .Select(g => new { VoucherTypeId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.VoucherTypeId, x => x.Count, ct);

        // Every active type gets a row, sorted by name, with a count of 0 when it has no vouchers
        // in the period.
        var voucherTypeStats = voucherTypes.Select(vt => new VoucherTypeStatDto(
            vt.Id,
            vt.Name,
            vt.Category,
            voucherCounts.TryGetValue(vt.Id, out var cnt) ? cnt : 0
        )).ToList();

        // Include voucher type IDs that have vouchers but no voucher type in the list
        foreach (var kvp in voucherCounts)
        {
            // Counts belonging to types outside the active list are appended after the sorted
            // rows, using one lookup per such id. If no type row is found, the row is labelled
            // "Other" with the Journal category.
            if (!voucherTypes.Any(vt => vt.Id == kvp.Key))
            {
                var unknownType = await _context.VoucherTypes
                    .AsNoTracking()
                    .FirstOrDefaultAsync(t => t.Id == kvp.Key, ct);

                voucherTypeStats.Add(new VoucherTypeStatDto(
                    kvp.Key,
                    unknownType?.Name ?? "Other",
                    unknownType?.Category ?? VoucherCategory.Journal,
                    kvp.Value
                ));
            }
        }

        // Master counts
        var totalVouchers = await _context.Vouchers.CountAsync(v =>
            v.CompanyId == request.CompanyId &&
            v.VoucherDate >= fromDate &&
            v.VoucherDate <= toDate &&
            v.Status != VoucherStatus.Cancelled, ct);

        // Groups, ledgers, stock items and bills of materials are counted regardless of any active
        // flag, while stock groups and units count only active rows.
        var totalGroups = await _context.AccountGroups.CountAsync(g => g.CompanyId == request.CompanyId, ct);

        var totalLedgers = await _context.Ledgers.CountAsync(l => l.CompanyId == request.CompanyId, ct);

        var totalStockGroups = await _context.StockItemGroups.CountAsync(sg => sg.CompanyId == request.CompanyId && sg.IsActive, ct);

        var totalStockItems = await _context.StockItems.CountAsync(s => s.CompanyId == request.CompanyId, ct);

        // This reuses the loaded list, so it counts only active types and excludes the appended
        // rows.
        var totalVoucherTypes = voucherTypes.Count;

        var totalUnits = await _context.Units.CountAsync(u => u.CompanyId == request.CompanyId && u.IsActive, ct);

        var totalBillOfMaterials = await _context.BillOfMaterials.CountAsync(b => b.CompanyId == request.CompanyId, ct);

        var masterCounts = new MasterStatsDto(
            totalGroups,
            totalLedgers,
            totalStockGroups,
            totalStockItems,
            1,
            totalVoucherTypes,
            totalUnits,
            totalBillOfMaterials
        );

        // The resolved dates are returned so the caller sees the period actually used.
        return new StatisticsDto(fromDate, toDate, voucherTypeStats, totalVouchers, masterCounts);
    }
}
