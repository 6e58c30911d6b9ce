using System.Globalization;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Application.Features.Reports;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// Sales pulse for the HQ "right now" dashboard, as of <see cref="AsOf"/> (defaults to today).
/// </summary>
public sealed record GetBranchSalesPulseQuery(Guid CompanyId, DateOnly? AsOf = null)
    : IRequest<BranchSalesPulseDto>, ICompanyScopedRequest;

/// <summary>
/// Sums each branch's POS sales (invoices minus credit notes, per Sales-Report semantics) over the
/// standard dashboard windows. Mirrors <see cref="GetBranchStockQueryHandler"/>: HQ sees every
/// reporting branch, others only themselves.
/// </summary>
public sealed class GetBranchSalesPulseQueryHandler(
    IApplicationDbContext db,
    ICurrentUserService? user = null)
    : IRequestHandler<GetBranchSalesPulseQuery, BranchSalesPulseDto>
{
    /// <summary>
    /// "Today" in India Standard Time, not the server's clock. The pulse windows are calendar
    /// days/weeks/months/years — keying "today" off UTC made the dashboard think today hadn't
    /// happened until 5:30am IST, so the very first hours of a new day showed all-zero sales.
    /// </summary>
    public static DateOnly IndiaToday()
    {
        // Asia/Kolkata on Linux/Mac/Docker, Windows' equivalent otherwise.
        TimeZoneInfo? ist = null;
        // Tries the IANA id first, then the Windows id; the first one the host knows wins.
        foreach (var id in new[] { "Asia/Kolkata", "India Standard Time" })
        {
            // A missing or corrupt zone is swallowed so the loop moves on to the next id or falls
            // back to the fixed offset.
            try { ist = TimeZoneInfo.FindSystemTimeZoneById(id); break; }
            catch (TimeZoneNotFoundException) { }
            catch (InvalidTimeZoneException) { }
        }
        // Fixed +5:30 fallback if tzdata is unavailable — IST has no DST, so it's always correct.
        var istNow = ist is not null
            ? TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, ist)
            : DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromMinutes(330));
        // Takes the local wall-clock date of the IST time, not the UTC date.
        return DateOnly.FromDateTime(istNow.DateTime);
    }

    public async Task<BranchSalesPulseDto> Handle(GetBranchSalesPulseQuery request, CancellationToken ct)
    {
        // Branch / HQ metadata is synced by design — hub-computed aggregates over it are allowed,
        // never field edits.
        var branches = await db.Branches.AsNoTracking()
            .Where(b => b.CompanyId == request.CompanyId && b.IsActive && !b.IsDeleted)
            .OrderByDescending(b => b.IsHeadquarters)
            .ThenBy(b => b.BranchName)
            .Select(b => new { b.Id, b.BranchCode, b.BranchName, b.IsHeadquarters, b.LastSyncAtUtc })
            .ToListAsync(ct);

        // Per-branch scope guard mirroring GetBranchStockQueryHandler / GetSyncHealthQueryHandler.
        if (user is not null)
        {
            // A user with branch grants sees only those branches; no grants means every branch.
            var granted = await BranchScope.AllowedAsync(db, user, request.CompanyId, ct);
            if (granted is not null)
                branches = branches.Where(b => granted.Contains(b.Id)).ToList();
        }
        // Membership set of the branches that survived the scope guard; every row is built only
        // from this list.
        var allowed = branches.Select(b => b.Id).ToHashSet();
        branches = branches.Where(b => allowed.Contains(b.Id)).ToList();

        // An explicit AsOf takes precedence over the IST clock, which lets the windows be
        // evaluated for any date.
        var today = request.AsOf ?? IndiaToday();
        // Windows: Today / This Week / This Month / This Financial Year / This Calendar Year. All
        // calendar-based, financial year being Apr-Mar (India's tax/business year).
        var week = ISOWeek.GetWeekOfYear(DateTime.SpecifyKind(today.ToDateTime(TimeOnly.MinValue), DateTimeKind.Unspecified));
        // The ISO week-based year can differ from the calendar year near New Year. Example: 1
        // January 2027 falls in week 53 of ISO year 2026, so the week start must use this year,
        // not today.Year.
        var isoYear = ISOWeek.GetYear(DateTime.SpecifyKind(today.ToDateTime(TimeOnly.MinValue), DateTimeKind.Unspecified));
        // ISO weeks run Monday to Sunday, so this is the Monday that starts the week containing
        // today.
        var weekStart = DateOnly.FromDateTime(ISOWeek.ToDateTime(isoYear, week, DayOfWeek.Monday));
        var prevWeekStart = weekStart.AddDays(-7);
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        var prevMonthStart = monthStart.AddMonths(-1);
        // Financial year runs April to March. Example: today 15 February 2025 gives a start of 1
        // April 2024, while 15 April 2025 gives 1 April 2025.
        var fyStart = today.Month >= 4
            ? new DateOnly(today.Year, 4, 1)
            : new DateOnly(today.Year - 1, 4, 1);
        var prevFyStart = fyStart.AddYears(-1);
        var calStart = new DateOnly(today.Year, 1, 1);
        var prevCalStart = new DateOnly(today.Year - 1, 1, 1);
        var yesterday = today.AddDays(-1);

        // "So far" in the previous period: as many days into it as today is into the current one,
        // never running past the previous period's end.
        DateOnly SameDayLast(DateOnly prevStart, DateOnly curStart, DateOnly prevEnd)
        {
            // Offset of today from the current period's start carried into the previous one.
            // Example: today 31 March, month start 1 March, so 30 days past 1 February lands on 3
            // March and is clamped to 28 February.
            var sameDay = prevStart.AddDays(today.DayNumber - curStart.DayNumber);
            return sameDay > prevEnd ? prevEnd : sameDay;
        }

        // Each previous period ends the day before the current one starts, which is the clamp for
        // the "so far" date.
        var prevWeekToDate = SameDayLast(prevWeekStart, weekStart, weekStart.AddDays(-1));
        var prevMonthToDate = SameDayLast(prevMonthStart, monthStart, monthStart.AddDays(-1));
        var prevFyToDate = SameDayLast(prevFyStart, fyStart, fyStart.AddDays(-1));

        // One query covers every branch + window: the earliest start of all the windows.
        var fromDate = prevFyStart < prevCalStart ? prevFyStart : prevCalStart;

        // Net sales per branch per date, returns tallied from the same set.
        var daily = await db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId
                && (v.VoucherType.Category == VoucherCategory.Sales
                    || v.VoucherType.Category == VoucherCategory.PosInvoice
                    || v.VoucherType.Category == VoucherCategory.CreditNote)
                && v.VoucherDate >= fromDate && v.VoucherDate <= today)
            .Select(v => new
            {
                v.BranchId,
                v.VoucherDate,
                Net = v.VoucherType.Category != VoucherCategory.CreditNote ? v.ItemLines.Sum(l => l.Amount) : -v.ItemLines.Sum(l => l.Amount),
                Returns = v.VoucherType.Category == VoucherCategory.CreditNote ? v.ItemLines.Sum(l => l.Amount) : 0m,
            })
            .ToListAsync(ct);

        // Bills issued this month, per branch.
        var bills = await db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId
                && (v.VoucherType.Category == VoucherCategory.Sales
                    || v.VoucherType.Category == VoucherCategory.PosInvoice)
                && v.VoucherDate >= monthStart && v.VoucherDate <= today)
            .GroupBy(v => v.BranchId)
            .Select(g => new { BranchId = g.Key, Count = g.Count() })
            .ToListAsync(ct);

        // Vouchers stored with BranchId null are the un-branched HQ ledger — treat as HQ.
        var hqId = branches.FirstOrDefault(b => b.IsHeadquarters)?.Id;

        // Vouchers with a null BranchId count toward HQ only; if no active HQ branch is listed,
        // hqId is null and those vouchers are dropped from every row.
        bool InScope(Guid? voucherBranch, Guid branchId) =>
            voucherBranch == branchId || (voucherBranch is null && branchId == hqId);

        // Runs in memory over the single fetched list, so each window is just a date filter with
        // both ends inclusive.
        decimal SumRange(Guid branchId, DateOnly start, DateOnly end) => daily
            .Where(d => InScope(d.BranchId, branchId) && d.VoucherDate >= start && d.VoucherDate <= end)
            .Sum(d => d.Net);

        var rows = branches.Select(b => new BranchSalesPulseRowDto(
            BranchId: b.Id,
            BranchCode: b.BranchCode,
            BranchName: b.BranchName,
            IsHeadquarters: b.IsHeadquarters,
            // The hub OWNS HQ: HQ's own sales (its walk-in POS) were just aggregated straight from this
            // DB above, so HQ's figures are always current — its LastSyncAtUtc is None by DESIGN (nothing
            // uploads from HQ). "Right now" = stamping it now rather than a misleading "never synced".
            DataAsOfUtc: b.IsHeadquarters ? DateTimeOffset.UtcNow : b.LastSyncAtUtc,
            Today: SumRange(b.Id, today, today),
            Yesterday: SumRange(b.Id, yesterday, yesterday),
            ThisWeek: SumRange(b.Id, weekStart, today),
            PreviousWeek: SumRange(b.Id, prevWeekStart, weekStart.AddDays(-1)),
            ThisMonth: SumRange(b.Id, monthStart, today),
            PreviousMonth: SumRange(b.Id, prevMonthStart, monthStart.AddDays(-1)),
            ThisFinancialYear: SumRange(b.Id, fyStart, today),
            PreviousFinancialYear: SumRange(b.Id, prevFyStart, fyStart.AddDays(-1)),
            ThisCalendarYear: SumRange(b.Id, calStart, today),
            PreviousCalendarYear: SumRange(b.Id, prevCalStart, calStart.AddDays(-1)),
            BillsThisMonth: bills.Where(x => InScope(x.BranchId, b.Id)).Sum(x => x.Count),
            ReturnsThisMonth: daily.Where(d => InScope(d.BranchId, b.Id) && d.VoucherDate >= monthStart).Sum(d => d.Returns),
            PreviousWeekToDate: SumRange(b.Id, prevWeekStart, prevWeekToDate),
            PreviousMonthToDate: SumRange(b.Id, prevMonthStart, prevMonthToDate),
            PreviousFinancialYearToDate: SumRange(b.Id, prevFyStart, prevFyToDate))).ToList();

        // Echoes the date actually used, so the caller can label the windows even when AsOf was
        // omitted.
        var total = new BranchSalesPulseRowDto(Guid.Empty, string.Empty, "All branches", false, null,
            rows.Sum(r => r.Today), rows.Sum(r => r.Yesterday), rows.Sum(r => r.ThisWeek), rows.Sum(r => r.PreviousWeek),
            rows.Sum(r => r.ThisMonth), rows.Sum(r => r.PreviousMonth),
            rows.Sum(r => r.ThisFinancialYear), rows.Sum(r => r.PreviousFinancialYear),
            rows.Sum(r => r.ThisCalendarYear), rows.Sum(r => r.PreviousCalendarYear),
            rows.Sum(r => r.BillsThisMonth), rows.Sum(r => r.ReturnsThisMonth),
            rows.Sum(r => r.PreviousWeekToDate), rows.Sum(r => r.PreviousMonthToDate),
            rows.Sum(r => r.PreviousFinancialYearToDate));
        return new BranchSalesPulseDto(today, weekStart, monthStart, fyStart, rows, total);
    }
}
