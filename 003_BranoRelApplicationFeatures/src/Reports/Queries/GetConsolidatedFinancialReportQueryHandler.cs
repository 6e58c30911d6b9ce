/*
 * Builds a consolidated financial summary for one company over a date range, with figures for each
 * branch and company-wide sums of them. Handle loads the company, its active branches, the posted
 * vouchers in range with their lines and types, and every ledger of the company keyed by id. It
 * then sorts each voucher line into sales, purchases, receivables, payables, cash and GST buckets,
 * using the voucher category, the account group nature, and group or ledger names. Each branch
 * also gets a sync status from its last sync time, and any stale or never-synced branch makes the
 * report incomplete and is named in a warning.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetConsolidatedFinancialReportQueryHandler : IRequestHandler<GetConsolidatedFinancialReportQuery, ConsolidatedFinancialReportDto>
{
    private readonly IApplicationDbContext _db;

    public GetConsolidatedFinancialReportQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<ConsolidatedFinancialReportDto> Handle(GetConsolidatedFinancialReportQuery request, CancellationToken cancellationToken)
    {
        // 1. Verify company
        var company = await _db.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken);
        // A missing company stops the handler here, before any branch or voucher query runs.
        if (company == null)
            throw new NotFoundException("Company", request.CompanyId);

        // When dates are omitted the range ends on the business clock's today and starts on the
        // first of that month, so a ToDate on the 17th yields a FromDate on the 1st. Both bounds
        // are inclusive in the voucher filter.
        var toDate = request.ToDate ?? BusinessClock.Today;
        var fromDate = request.FromDate ?? new DateOnly(toDate.Year, toDate.Month, 1);

        // 2. Fetch Branches
        var allBranches = await _db.Branches.AsNoTracking()
            .Where(b => b.CompanyId == request.CompanyId && b.IsActive)
            .OrderBy(b => b.BranchCode)
            .ToListAsync(cancellationToken);

        // If BranchId names a branch that is inactive or belongs to another company, the list is
        // empty and every breakdown and total comes out zero.
        var filteredBranches = request.BranchId.HasValue
            ? allBranches.Where(b => b.Id == request.BranchId.Value).ToList()
            : allBranches;

        // 3. Query Vouchers
        var vouchersQuery = _db.Vouchers.AsNoTracking()
            .Include(v => v.Lines)
            .Include(v => v.VoucherType)
            .Where(v => v.CompanyId == request.CompanyId &&
                        v.Status == Domain.Enums.VoucherStatus.Posted &&
                        v.VoucherDate >= fromDate &&
                        v.VoucherDate <= toDate);

        if (request.BranchId.HasValue)
        {
            // The headquarters test uses the active branch list, so an unknown or non-HQ BranchId
            // limits vouchers to that exact branch. Only the HQ branch also takes vouchers with no
            // branch, which matches the per-branch grouping done later in memory.
            if (!allBranches.Any(b => b.Id == request.BranchId.Value && b.IsHeadquarters))
            {
                vouchersQuery = vouchersQuery.Where(v => v.BranchId == request.BranchId.Value);
            }
            else
            {
                // Head Office filter: Show HQ vouchers plus those with no BranchId
                vouchersQuery = vouchersQuery.Where(v => v.BranchId == request.BranchId.Value || v.BranchId == null);
            }
        }

        // All matching vouchers are materialised with their lines and types, and the split by
        // branch happens in memory.
        var vouchersData = await vouchersQuery.ToListAsync(cancellationToken);

        // 4. Ledgers & AccountGroups mapping for classification
        var ledgers = await _db.Ledgers.IgnoreQueryFilters()
            .AsNoTracking()
            .Include(l => l.AccountGroup)
            .Where(l => l.CompanyId == request.CompanyId)
            .ToDictionaryAsync(l => l.Id, cancellationToken);

        // 5. Build Branch Breakdown
        var now = DateTimeOffset.UtcNow;
        // Collects the names of branches whose data is stale or never synced, for the warning
        // message.
        var staleWarnings = new List<string>();
        var branchBreakdown = new List<ConsolidatedBranchFinancialDto>();

        foreach (var branch in filteredBranches)
        {
            // Vouchers whose branch is not in the filtered active list match no branch here, so
            // they are loaded but never counted.
            var branchVouchers = vouchersData.Where(v => v.BranchId == branch.Id || 
                                                        (branch.IsHeadquarters && v.BranchId == null)).ToList();

            decimal sales = 0, purchases = 0, receivables = 0, payables = 0, cash = 0, outputGst = 0, inputGst = 0;

            foreach (var v in branchVouchers)
            {
                // A DebitNote voucher sets both isSales and isPurchaseReverse, so its credit lines
                // on a qualifying group add to sales and also subtract from purchases.
                bool isSales = v.VoucherType?.Category == Domain.Enums.VoucherCategory.Sales ||
                               v.VoucherType?.Category == Domain.Enums.VoucherCategory.DebitNote;
                
                bool isSalesReverse = v.VoucherType?.Category == Domain.Enums.VoucherCategory.CreditNote;
                bool isPurchase = v.VoucherType?.Category == Domain.Enums.VoucherCategory.Purchase;
                bool isPurchaseReverse = v.VoucherType?.Category == Domain.Enums.VoucherCategory.DebitNote;

                foreach (var line in v.Lines)
                {
                    // Lines whose ledger is absent from the dictionary add nothing to any bucket.
                    // The ledger query ignores global query filters, so ledgers those filters
                    // would hide are still found.
                    if (ledgers.TryGetValue(line.LedgerId, out var ledger))
                    {
                        // With no account group the name is empty, so every name test fails and a
                        // null nature matches no nature test.
                        string groupName = ledger.AccountGroup?.Name ?? "";
                        GroupNature? groupNature = ledger.AccountGroup?.Nature;

                        // Sales/Purchases
                        if (isSales && line.Side == BalanceType.Credit)
                        {
                            // For example, a credit line of 500 on a group named Sales Accounts in
                            // a Sales voucher adds 500, and a debit line of 500 there in a
                            // CreditNote voucher subtracts 500.
                            if (groupNature == GroupNature.Income || groupName.Contains("Sales", StringComparison.OrdinalIgnoreCase))
                                sales += line.Amount;
                        }
                        else if (isSalesReverse && line.Side == BalanceType.Debit)
                        {
                            if (groupNature == GroupNature.Income || groupName.Contains("Sales", StringComparison.OrdinalIgnoreCase))
                                sales -= line.Amount;
                        }

                        // The purchase checks run independently of the sales checks, so a single
                        // line can affect both totals.
                        if (isPurchase && line.Side == BalanceType.Debit)
                        {
                            if (groupNature == GroupNature.Expenses || groupName.Contains("Purchase", StringComparison.OrdinalIgnoreCase))
                                purchases += line.Amount;
                        }
                        else if (isPurchaseReverse && line.Side == BalanceType.Credit)
                        {
                            if (groupNature == GroupNature.Expenses || groupName.Contains("Purchase", StringComparison.OrdinalIgnoreCase))
                                purchases -= line.Amount;
                        }

                        // Balances
                        if (groupName.Contains("Debtor", StringComparison.OrdinalIgnoreCase))
                        {
                            // Receivables are debit-positive movements within the date range only:
                            // a debit of 1000 and then a credit of 400 give 600.
                            receivables += (line.Side == BalanceType.Debit ? line.Amount : -line.Amount);
                        }
                        // Payables are credit-positive, the mirror of receivables.
                        if (groupName.Contains("Creditor", StringComparison.OrdinalIgnoreCase))
                        {
                            payables += (line.Side == BalanceType.Credit ? line.Amount : -line.Amount);
                        }
                        // These balance tests are separate ifs, so a line on a group whose name
                        // matches several words counts in each matching bucket.
                        if (groupName.Contains("Cash", StringComparison.OrdinalIgnoreCase) || groupName.Contains("Bank", StringComparison.OrdinalIgnoreCase))
                        {
                            cash += (line.Side == BalanceType.Debit ? line.Amount : -line.Amount);
                        }
                        if (groupName.Contains("Duties & Taxes", StringComparison.OrdinalIgnoreCase) || 
                            ledger.Name.Contains("GST", StringComparison.OrdinalIgnoreCase))
                        {
                            // Any credit on a matching tax ledger counts as output GST, and any
                            // debit counts as input credit.
                            if (line.Side == BalanceType.Credit) outputGst += line.Amount;
                            else inputGst += line.Amount;
                        }
                    }
                }
            }

            // Sync Status
            string status;
            bool isStale = false;
            // The headquarters branch is never marked stale, whatever its last sync time.
            if (branch.IsHeadquarters)
            {
                status = "HQ Realtime";
            }
            else if (!branch.LastSyncAtUtc.HasValue)
            {
                status = "Never Synced";
                isStale = true;
                staleWarnings.Add(branch.BranchName);
            }
            else
            {
                var diff = now - branch.LastSyncAtUtc.Value;
                // Only a gap of more than two hours is stale, and the casts truncate: 150 minutes
                // shows "Stale (2h ago)", while 90 minutes shows "Fresh (90m ago)".
                if (diff.TotalHours > 2)
                {
                    status = $"Stale ({(int)diff.TotalHours}h ago)";
                    isStale = true;
                    staleWarnings.Add(branch.BranchName);
                }
                else
                {
                    status = $"Fresh ({(int)diff.TotalMinutes}m ago)";
                }
            }

            branchBreakdown.Add(new ConsolidatedBranchFinancialDto(
                branch.Id,
                branch.BranchCode,
                branch.BranchName,
                branch.LastSyncAtUtc,
                status,
                isStale,
                sales,
                purchases,
                receivables,
                payables,
                cash,
                outputGst,
                inputGst,
                branchVouchers.Count));
        }

        // The report is complete only when no listed branch is stale or never synced.
        bool complete = staleWarnings.Count == 0;
        string? msg = complete ? null : $"Warning: Data from branch(es) {string.Join(", ", staleWarnings)} is stale or not yet synchronized. Consolidated totals may exclude recent offline activity.";

        // Consolidate overall for company scope
        var totalSales = branchBreakdown.Sum(s => s.TotalSales);
        var totalPurchases = branchBreakdown.Sum(s => s.TotalPurchases);
        // Gross is total sales less total purchases, so net credit notes or purchases can make it
        // negative.
        var totalGross = totalSales - totalPurchases;

        var totalReceivables = branchBreakdown.Sum(s => s.Receivables);
        var totalPayables = branchBreakdown.Sum(s => s.Payables);
        var totalCash = branchBreakdown.Sum(s => s.CashAndBankBalance);
        var totalOutputGst = branchBreakdown.Sum(s => s.OutputGst);
        var totalInputGst = branchBreakdown.Sum(s => s.InputGstItc);
        // Net GST liability is output less input: an output of 1800 against an input of 1200 gives
        // 600.
        var totalNetLiability = totalOutputGst - totalInputGst;
        var totalVouchers = branchBreakdown.Sum(s => s.VoucherCount);

        // BranchId is returned as requested and is null when the whole company was reported.
        return new ConsolidatedFinancialReportDto(
            request.CompanyId,
            fromDate,
            toDate,
            request.BranchId,
            complete,
            msg,
            totalSales,
            totalPurchases,
            totalGross,
            totalReceivables,
            totalPayables,
            totalCash,
            totalOutputGst,
            totalInputGst,
            totalNetLiability,
            totalVouchers,
            branchBreakdown);
    }
}
