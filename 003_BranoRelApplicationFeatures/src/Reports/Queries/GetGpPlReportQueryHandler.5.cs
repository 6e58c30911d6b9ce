using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Trading & P&L analytical report for a date range. Owns the
/// "is this account Trading or P&L?" decision: Sales / Purchase /
/// Manufacturing / Services groups are Trading; Direct- and Indirect-
/// Incomes / -Expenses groups are P&L. Falls back to ledger-name
/// heuristics for companies whose chart of accounts hasn't been
/// migrated to the canonical group names.
///
/// Currency: GrandNet on FilteredVoucher is already in base currency
/// at the moment of posting (see CreateVoucherCommandHandler), so the
/// report reads in that exact unit and stays immune to a future
/// ExchangeRate change. <c>ReportCurrencyCode</c> is the company's
/// base currency totalled (i.e. exactly what users see on screen).
/// </summary>
public partial class GetGpPlReportQueryHandler : IRequestHandler<GetGpPlReportQuery, GpPlReportDto>
{
    public async Task<GpPlReportDto> Handle(GetGpPlReportQuery request, CancellationToken cancellationToken)
    {
        // Only active ledgers are read into this list.
        var ledgers = await _db.AccountLedgers.AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId && l.IsActive)
            .Select(l => new { l.Id, l.Name, l.AccountGroupId })
            .ToListAsync(cancellationToken);

        var groups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .Select(g => new { g.Id, g.Name })
            .ToListAsync(cancellationToken);

        // Group-name lookup for the per-ledger pass. A ledger whose group isn't in this company's
        // master is labelled "(Unknown)", which matches no group rule, so only its ledger name can
        // classify it.
        var groupNameById = groups.ToDictionary(g => g.Id, g => g.Name);

        // Walk every voucher line in the period. Only GrandTotalLedgerId
        // tracks the per-voucher principal amount (the same convention
        // the Day Book uses) — the per-line taxable / CGST / SGST / IGST
        // are already inside GrandNet, so touching them again would
        // double-count.
        var voucherLines = await (
            from v in _db.FilteredVouchers
            join l in _db.AccountLedgers on v.GrandTotalLedgerId equals l.Id
            where v.CompanyId == request.CompanyId
                  && v.VoucherDate >= DateTime.SpecifyKind(request.FromDate.ToDateTime(TimeOnly.MinValue), DateTimeKind.Unspecified)
                  && v.VoucherDate <= DateTime.SpecifyKind(request.ToDate.ToDateTime(TimeOnly.MaxValue), DateTimeKind.Unspecified)
            select new
            {
                l.Id,
                l.Name,
                l.AccountGroupId,
                Amount = v.GrandNet
            }).ToListAsync(cancellationToken);

        // Per-ledger aggregation first (so the data dump can break
        // down by ultimate underlying account — e.g. three different
        // Purchase Zero Rated ledgers each show up as their own row
        // even though they all share the same group). Trading vs P&L
        // classification stays at group level — that part belongs to
        // the account-group master, not the per-account analytics.
        var perLedger = voucherLines
            .GroupBy(v => new { v.Id, v.Name, v.AccountGroupId })
            .Select(g => new
            {
                g.Key.Id,
                g.Key.Name,
                g.Key.AccountGroupId,
                GroupName = groupNameById.GetValueOrDefault(g.Key.AccountGroupId, "(Unknown)"),
                Amount = g.Sum(x => x.Amount),
            })
            .ToList();

        // Classify each ledger as Trading or P&L using its parent
        // group's name. The decision matrix below is fast and clear;
        // the fallback handles companies whose chart of accounts
        // hasn't been migrated to the canonical group names.
        static AnalyticsPattern ClassifyByGroupName(string groupName, string ledgerName)
        {
            // Matching is a case-insensitive substring test on the trimmed group name. The Trading
            // checks run first, so a group named like "Service Income" lands in Trading even
            // though it also names an income.
            var name = groupName.Trim().ToLowerInvariant();
            // A null ledger name becomes empty, so only the group name can classify that row.
            var ledger = (ledgerName ?? string.Empty).ToLowerInvariant();

            if (name.Contains("sale") || name.Contains("turnover")) return AnalyticsPattern.TradingAccount;
            if (name.Contains("purchase")) return AnalyticsPattern.TradingAccount;
            if (name.Contains("manufactur")) return AnalyticsPattern.TradingAccount;
            if (name.Contains("service")) return AnalyticsPattern.TradingAccount;

            if (name.Contains("indirect income") || name.Contains("indirect expense")) return AnalyticsPattern.ProfitAndLoss;
            // "indirect income" also contains "direct income", so either line can catch an
            // indirect group; both return ProfitAndLoss, so their order doesn't change the result.
            if (name.Contains("direct income") || name.Contains("direct expense")) return AnalyticsPattern.ProfitAndLoss;

            // Fallback for groups whose name doesn't disambiguate
            // (e.g. a single group called "Income" or with no
            // parent). Heuristics: ledger names containing
            // "purchase" / "cogs" / "freight" credited in a
            // Trading week lean Trading; "interest" / "rent" /
            // "commission" lean P&L.
            if (ledger.Contains("purchase") || ledger.Contains("cogs") || ledger.Contains("cost of goods")) return AnalyticsPattern.TradingAccount;
            if (ledger.Contains("interest") || ledger.Contains("rent") || ledger.Contains("commission")) return AnalyticsPattern.ProfitAndLoss;

            // A NotApplicable row takes the default branch and is left out of every total and out
            // of the data dump.
            return AnalyticsPattern.NotApplicable;
        }

        // Keyed by ledger id, ledger name and group name. perLedger already holds one row per
        // ledger, so each key is normally written once, and GetValueOrDefault starts it from 0.
        var tradingAgg = new Dictionary<(Guid LedgerId, string Ledger, string Group), decimal>();
        var plAgg      = new Dictionary<(Guid LedgerId, string Ledger, string Group), decimal>();

        foreach (var row in perLedger)
        {
            var pattern = ClassifyByGroupName(row.GroupName, row.Name);
            var key = (row.Id, row.Name, row.GroupName);

            switch (pattern)
            {
                case AnalyticsPattern.TradingAccount:
                {
                    tradingAgg[key] = tradingAgg.GetValueOrDefault(key) + row.Amount;
                    break;
                }
                case AnalyticsPattern.ProfitAndLoss:
                {
                    plAgg[key] = plAgg.GetValueOrDefault(key) + row.Amount;
                    break;
                }
                default:
                {
                    // Tax / receivable / bank-only ledgers shouldn't
                    // appear on a Trading & P&L statement.
                    break;
                }
            }
        }

        // This gives one line per ledger, labelled with its group name. Ledgers sharing a group
        // give several lines with the same label, not one merged group line.
        var tradingGroupTotals = tradingAgg
            .Select(kv => new GpPlGroupLineDto(kv.Key.Group, kv.Value))
            .ToList();

        // This is the signed sum of the Trading amounts. For example, 500 + (-800) = -300, which
        // is reported as GrossLoss 300 on the Credit side; a sum of 0 counts as GrossProfit.
        var grossProfitSum = tradingGroupTotals.Sum(t => t.Amount);
        var grossProfit = grossProfitSum >= 0
            ? new GpPlMetricDto(GpPlMetricKey.GrossProfit, grossProfitSum, BalanceType.Debit)
            : new GpPlMetricDto(GpPlMetricKey.GrossLoss, Math.Abs(grossProfitSum), BalanceType.Credit);

        var plGroupTotals = plAgg
            .Select(kv => new GpPlGroupLineDto(kv.Key.Group, kv.Value))
            .ToList();

        // Only P&L lines with Amount >= 0 count toward revenue. For example, lines of 200, 50 and
        // -30 give a revenue of 250.
        var revenueGroupTotals = plGroupTotals.Where(t => t.Amount >= 0).ToList();
        var revenueSum = revenueGroupTotals.Sum(t => t.Amount);
        var revenue = revenueSum >= 0
            ? new GpPlMetricDto(GpPlMetricKey.TotalRevenue, revenueSum, BalanceType.Credit)
            : new GpPlMetricDto(GpPlMetricKey.TotalRevenue, Math.Abs(revenueSum), BalanceType.Debit);

        // This restores the sign that the metric stripped: GrossProfit 300 becomes +300 and
        // GrossLoss 300 becomes -300.
        var grossProfitDisplay = grossProfit.Key == GpPlMetricKey.GrossProfit
            ? Math.Abs(grossProfitSum)
            : -Math.Abs(grossProfitSum);
        // Every P&L line counts here, signed, so negative lines are subtracted. For example, lines
        // of 200, 50 and -30 (220) plus a gross loss of -300 give -80, which is reported as
        // PlAfterGross 80 on the Debit side.
        var plAfterGross = plGroupTotals.Sum(t => t.Amount) + grossProfitDisplay;

        var pl = plAfterGross >= 0
            ? new GpPlMetricDto(GpPlMetricKey.PlAfterGross, plAfterGross, BalanceType.Credit)
            : new GpPlMetricDto(GpPlMetricKey.PlAfterGross, Math.Abs(plAfterGross), BalanceType.Debit);

        // Data dump — one row per (ledger, pattern). Already in
        // descending Amount order for the UI to print as-is. Note we
        // surface ledger-level rows here too (not just group rows) so
        // the end-user can verify the totals tab-by-tab.
        var dataDump = tradingAgg
            .Select(kv => (kv.Key, kv.Value, Pattern: AnalyticsPattern.TradingAccount))
            .Concat(plAgg.Select(kv => (kv.Key, kv.Value, Pattern: AnalyticsPattern.ProfitAndLoss)))
            .Select(kv => new GpPlDataRowDto(
                kv.Key.Ledger,
                kv.Key.Group,
                kv.Value >= 0 ? BalanceType.Debit : BalanceType.Credit,
                Math.Abs(kv.Value),
                kv.Pattern,
                kv.Key.LedgerId))
            .OrderByDescending(r => r.Amount)
            .ToList();

        // Currency: GrandNet is already in base currency at post
        // time (see CreateVoucherCommandHandler), so the whole report
        // is totalled in the company's base currency. We still pass
        // the code through to the DTO so the UI can show "₹" with the
        // right glyph, even when the base currency isn't INR.
        string reportCurrencyCode = await _currentCompany.CompanyCurrencyCodeAsync(cancellationToken);

        // The four Direct/Indirect lists are always empty. The classified amounts reach the caller
        // only through tradingGroupTotals, plGroupTotals and dataDump.
        return new GpPlReportDto(
            grossProfit,
            pl,
            revenue,
            /* DirectIncomes */ Array.Empty<GpPlGroupLineDto>(),
            /* DirectExpenses */ Array.Empty<GpPlGroupLineDto>(),
            /* IndirectIncomes */ Array.Empty<GpPlGroupLineDto>(),
            /* IndirectExpenses */ Array.Empty<GpPlGroupLineDto>(),
            tradingGroupTotals,
            plGroupTotals,
            dataDump,
            reportCurrencyCode);
    }
}
