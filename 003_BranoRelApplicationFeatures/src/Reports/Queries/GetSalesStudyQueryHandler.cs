/*
 * Builds a month-by-month sales study for one company from its posted sales, POS invoice and
 * credit note vouchers in the date range. Each voucher's amount is credited to a ledger and that
 * ledger's account group, and added into per-month arrays for the ledger, the group and the
 * overall total. Credit notes subtract. BuildMonthList fixes the column order, and every monthly
 * array and the month labels follow that order.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetSalesStudyQueryHandler : IRequestHandler<GetSalesStudyQuery, SalesStudyDto>
{
    private readonly IApplicationDbContext _db;

    public GetSalesStudyQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<SalesStudyDto> Handle(GetSalesStudyQuery request, CancellationToken cancellationToken)
    {
        // A month's position in this list is its column in every monthly array; the dictionary
        // finds that column from a voucher's year and month.
        var months = BuildMonthList(request.FromDate, request.ToDate);
        var monthIndex = months
            .Select((m, i) => (m, i))
            .ToDictionary(x => (x.m.Year, x.m.Month), x => x.i);

        // The Include chain loads the type, lines, ledgers and groups with the vouchers, so the
        // loop reads them from the loaded objects.
        var vouchers = await _db.Vouchers.AsNoTracking()
            .Include(v => v.VoucherType)
            .Include(v => v.Lines).ThenInclude(l => l.Ledger).ThenInclude(l => l!.AccountGroup)
            .Where(v =>
                v.CompanyId == request.CompanyId &&
                v.Status == VoucherStatus.Posted &&
                v.VoucherDate >= request.FromDate &&
                v.VoucherDate <= request.ToDate &&
                v.VoucherType != null &&
                (v.VoucherType.Category == VoucherCategory.Sales
                 || v.VoucherType.Category == VoucherCategory.PosInvoice
                 || v.VoucherType.Category == VoucherCategory.CreditNote))
            .ToListAsync(cancellationToken);

        var ledgers = new Dictionary<Guid, LedgerAccumulator>();
        var groups  = new Dictionary<Guid, GroupAccumulator>();
        var monthly = new decimal[months.Count];

        foreach (var v in vouchers)
        {
            // The date filter keeps dates inside the built months, so this skip only drops a
            // voucher whose month has no column.
            if (!monthIndex.TryGetValue((v.VoucherDate.Year, v.VoucherDate.Month), out var mIdx)) continue;
            // Credit notes count as negative: a 1000 sale and a 200 credit note on the same ledger
            // in one month net to 800.
            var sign = v.VoucherType!.Category == VoucherCategory.CreditNote ? -1m : 1m;

            // Each voucher is classified on its single largest line, so a multi-entry
            // voucher (e.g. Sales + GST) contributes its amount ONCE, not split per tax.
            var partyLine = v.Lines.OrderByDescending(l => l.Amount).FirstOrDefault();
            // A voucher with no lines, or whose top line has no ledger, adds nothing to any total.
            if (partyLine?.Ledger is null) continue;

            var amount = partyLine.Amount * sign;
            var ledger = partyLine.Ledger;
            var groupId = ledger.AccountGroupId;
            var groupName = ledger.AccountGroup?.Name ?? "(no group)";

            {
                if (!ledgers.TryGetValue(ledger.Id, out var la))
                {
                    la = new LedgerAccumulator
                    {
                        Name = ledger.Name,
                        GroupId = groupId,
                        GroupName = groupName,
                        Monthly = new decimal[months.Count]
                    };
                }
                la.Monthly[mIdx] += amount;
                // The accumulator is a struct, so TryGetValue returns a copy. Its Monthly array is
                // still shared, but a new entry is only kept once it is written back here.
                ledgers[ledger.Id] = la;

                if (!groups.TryGetValue(groupId, out var ga))
                {
                    ga = new GroupAccumulator { Name = groupName, Monthly = new decimal[months.Count] };
                }
                ga.Monthly[mIdx] += amount;
                groups[groupId] = ga;

                monthly[mIdx] += amount;
            }
        }

        // Order sales ledgers by highest sales first, dropping zero-activity ledgers.
        // Order account groups by highest sales first, dropping zero-activity groups.
        var ledgerLines = ledgers
            .Select(kv => new SalesStudyLedgerLineDto(
                kv.Key, kv.Value.Name, kv.Value.GroupId, kv.Value.GroupName,
                kv.Value.Monthly, kv.Value.Monthly.Sum()))
            .Where(l => l.Total != 0m)
            .OrderByDescending(l => l.Total)
            .ToList();

        // Totals are net, so a group whose sales and credit notes cancel to zero is dropped even
        // though it had activity.
        var groupLines = groups
            .Select(kv => new SalesStudyGroupLineDto(
                kv.Key, kv.Value.Name, kv.Value.Monthly, kv.Value.Monthly.Sum()))
            .Where(g => g.Total != 0m)
            .OrderByDescending(g => g.Total)
            .ToList();

        // Labels use a three-letter month and a four-digit year in the current culture, one per
        // column.
        var monthLabels = months.Select(m => m.ToString("MMM-yyyy")).ToList();

        // Dropped ledgers and groups net to zero, so GrandTotal still equals the sum of the listed
        // ledger totals.
        return new SalesStudyDto(
            FromDate: request.FromDate,
            ToDate: request.ToDate,
            MonthLabels: monthLabels,
            Groups: groupLines,
            Ledgers: ledgerLines,
            MonthlyTotals: monthly,
            GrandTotal: monthly.Sum());
    }

    /// <summary>
    /// Both dates are moved to the first of their month and the range is inclusive: 15 March to 2
    /// May gives March, April and May. If FromDate falls in a later month than ToDate, the list is
    /// empty.
    /// </summary>
    private static List<DateOnly> BuildMonthList(DateOnly fromDate, DateOnly toDate)
    {
        var list = new List<DateOnly>();
        var cursor = new DateOnly(fromDate.Year, fromDate.Month, 1);
        var last = new DateOnly(toDate.Year, toDate.Month, 1);
        while (cursor <= last)
        {
            list.Add(cursor);
            cursor = cursor.AddMonths(1);
        }
        return list;
    }

    private struct LedgerAccumulator
    {
        public string Name;
        public Guid GroupId;
        public string GroupName;
        public decimal[] Monthly;
    }

    private struct GroupAccumulator
    {
        public string Name;
        public decimal[] Monthly;
    }
}
