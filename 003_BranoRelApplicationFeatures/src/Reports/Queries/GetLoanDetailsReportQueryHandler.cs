/*
 * Builds a loan-ledger report for one company. It first resolves which account groups count as
 * loans, either a configured or requested group with its subgroups, or every group whose name
 * matches a loan pattern. Each ledger's balance at the start of the period comes from its
 * configured opening balance plus earlier voucher lines. The period's lines are then replayed in
 * date order to produce running balances, with particulars built from the other ledgers on each
 * voucher. Per-ledger rows are summed into signed company totals, with credit counted as positive.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// MediatR handler: the request carries the company, an optional group, an optional ledger and an
/// optional date range, and the handler answers with one report DTO.
/// </summary>
public class GetLoanDetailsReportQueryHandler : IRequestHandler<GetLoanDetailsReportQuery, LoanDetailsReportDto>
{
    private readonly IApplicationDbContext _db;

    public GetLoanDetailsReportQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<LoanDetailsReportDto> Handle(GetLoanDetailsReportQuery request, CancellationToken cancellationToken)
    {
        // The resolver's nullable result chooses the path below: a value restricts the report to
        // that group's subtree, and null falls back to matching groups by name.
        var effectiveAccountGroupId = await ReportConfigurationResolver.ResolveAccountGroupIdAsync(
            _db, request.CompanyId, "LoanDetails", request.AccountGroupId, cancellationToken);

        // Resolve the Loans account group and all its child groups
        var allGroups = await _db.AccountGroups
            .AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .Select(g => new { g.Id, g.Name, g.ParentGroupId, g.Nature })
            .ToListAsync(cancellationToken);

        // Filled by CollectChildGroups. If it stays empty, because the resolved id is not in the
        // company's groups or no name matches, the ledger query finds nothing and the empty report
        // is returned.
        var targetGroupIds = new HashSet<Guid>();
        // Default title, kept when no group is found; it also appears in the empty-report result.
        var accountGroupName = "Loans (Liability)";

        if (effectiveAccountGroupId.HasValue)
        {
            // Look up specific group and collect its subtree
            var targetGroup = allGroups.FirstOrDefault(g => g.Id == effectiveAccountGroupId.Value);
            if (targetGroup != null)
            {
                accountGroupName = targetGroup.Name;
                // Called before its declaration below, which C# allows for local functions once
                // the captured variables are assigned.
                CollectChildGroups(targetGroup.Id);
            }
        }
        else
        {
            // Auto-detect Loans group by known naming patterns
            var loanGroups = allGroups
                .Where(g =>
                    g.Name.Equals("Loans (Liability)", StringComparison.OrdinalIgnoreCase) ||
                    g.Name.Equals("Loans Liability", StringComparison.OrdinalIgnoreCase) ||
                    g.Name.Equals("Loans", StringComparison.OrdinalIgnoreCase)
                    || (g.Nature == Domain.Enums.GroupNature.Liabilities && g.Name.Contains("Loan", StringComparison.OrdinalIgnoreCase))
                )
                .ToList();

            // Every matching group and its subtree is included, but only the first match supplies
            // the report's group name.
            if (loanGroups.Count > 0)
            {
                accountGroupName = loanGroups[0].Name;
                foreach (var lg in loanGroups)
                {
                    CollectChildGroups(lg.Id);
                }
            }
        }

        // Depth-first walk over the in-memory group list. The parent is added before its children
        // are visited, and the Contains check stops re-entry, so a repeated or cyclic parent link
        // cannot recurse forever.
        void CollectChildGroups(Guid parentId)
        {
            targetGroupIds.Add(parentId);
            foreach (var child in allGroups.Where(g => g.ParentGroupId == parentId))
            {
                if (!targetGroupIds.Contains(child.Id))
                {
                    CollectChildGroups(child.Id);
                }
            }
        }

        // --- Date range ---
        var today = BusinessClock.Today;
        // The financial year starts on April 1. In months 1 to 3 the start falls back to April of
        // the previous calendar year, and from April onward it is April of the current year.
        var currentFinancialYearStart = today.Month >= 4
            ? new DateOnly(today.Year, 4, 1)
            : new DateOnly(today.Year - 1, 4, 1);

        var fromDate = request.FromDate ?? currentFinancialYearStart;
        var toDate = request.ToDate ?? today;

        // Swap dates so FromDate <= ToDate
        if (toDate < fromDate)
        {
            (fromDate, toDate) = (toDate, fromDate);
        }

        // --- Load Ledgers ---
        var ledgerQueryable = _db.Ledgers
            .AsNoTracking()
            .Include(l => l.AccountGroup)
            .Where(l => l.CompanyId == request.CompanyId && targetGroupIds.Contains(l.AccountGroupId));

        // A LedgerId outside the target groups yields no ledgers, so an empty report is returned.
        if (request.LedgerId.HasValue)
        {
            ledgerQueryable = ledgerQueryable.Where(l => l.Id == request.LedgerId.Value);
        }

        var ledgers = await ledgerQueryable
            .OrderBy(l => l.Name)
            .ToListAsync(cancellationToken);

        // All amounts are zero and both balance types default to Credit.
        if (ledgers.Count == 0)
        {
            return new LoanDetailsReportDto(
                fromDate, toDate,
                accountGroupName, effectiveAccountGroupId,
                0m, Domain.Enums.BalanceType.Credit, 0m, 0m, 0m, Domain.Enums.BalanceType.Credit,
                0,
                Array.Empty<LoanLedgerDetailDto>());
        }

        // Materialised so the Contains calls below translate to a SQL IN list.
        var ledgerIds = ledgers.Select(l => l.Id).ToList();

        // --- Opening balances ---
        var openingVoucherLines = _db.VoucherLines
            .AsNoTracking()
            .Join(_db.Vouchers.AsNoTracking(), line => line.VoucherId, voucher => voucher.Id, (line, voucher) => new { line, voucher })
            .Where(x =>
                x.voucher.CompanyId == request.CompanyId &&
                (int)x.voucher.Status == 4 &&
                ledgerIds.Contains(x.line.LedgerId) &&
                x.voucher.VoucherDate < fromDate &&
                (int)x.voucher.VoucherType.Category != 24 &&
                (int)x.voucher.VoucherType.Category != 25);

        // Sums debit and credit per ledger for lines dated before fromDate. A ledger with no such
        // lines has no entry, and TryGetValue below treats it as zero.
        var openingRows = await openingVoucherLines
            .GroupBy(x => x.line.LedgerId)
            .Select(g => new
            {
                LedgerId = g.Key,
                Debit = g.Where(x => x.line.Side == Domain.Enums.BalanceType.Debit).Sum(x => x.line.Amount),
                Credit = g.Where(x => x.line.Side == Domain.Enums.BalanceType.Credit).Sum(x => x.line.Amount)
            })
            .ToDictionaryAsync(x => x.LedgerId, cancellationToken);

        // --- Period transactions ---
        var transactionRowsRaw = await _db.VoucherLines
            .AsNoTracking()
            .Join(_db.Vouchers.AsNoTracking(), line => line.VoucherId, voucher => voucher.Id, (line, voucher) => new { line, voucher })
            .Where(x =>
                x.voucher.CompanyId == request.CompanyId &&
                (int)x.voucher.Status == 4 &&
                ledgerIds.Contains(x.line.LedgerId) &&
                x.voucher.VoucherDate >= fromDate &&
                x.voucher.VoucherDate <= toDate &&
                (int)x.voucher.VoucherType.Category != 24 &&
                (int)x.voucher.VoucherType.Category != 25)
            .OrderBy(x => x.voucher.VoucherDate)
            .ThenBy(x => x.voucher.VoucherNumber)
            .ThenBy(x => x.line.Id)
            .Select(x => new
            {
                x.voucher.Id,
                x.line.LedgerId,
                x.voucher.VoucherDate,
                x.voucher.VoucherNumber,
                VoucherTypeName = x.voucher.VoucherType.Name,
                Category = x.voucher.VoucherType.Category,
                Narration = x.line.Narration ?? x.voucher.Narration,
                x.line.Side,
                x.line.Amount
            })
            .ToListAsync(cancellationToken);

        // --- Split voucher particulars (contra ledger names) ---
        var voucherIds = transactionRowsRaw
            .Select(x => x.Id)
            .Distinct()
            .ToList();

        // Maps each voucher id to the ledgers on every one of its lines, including the loan ledger
        // itself, which is filtered out when particulars are built.
        var contraLedgerMap = new Dictionary<Guid, List<(Guid LedgerId, string LedgerName)>>();

        if (voucherIds.Count > 0)
        {
            var contraRows = await _db.VoucherLines
                .AsNoTracking()
                .Join(_db.Ledgers.AsNoTracking(), vl => vl.LedgerId, l => l.Id,
                    (vl, l) => new { vl, l })
                .Where(x => voucherIds.Contains(x.vl.VoucherId))
                .Select(x => new
                {
                    x.vl.VoucherId,
                    x.vl.LedgerId,
                    LedgerName = x.l.Name
                })
                .ToListAsync(cancellationToken);

            foreach (var row in contraRows)
            {
                if (!contraLedgerMap.TryGetValue(row.VoucherId, out var list))
                {
                    list = new List<(Guid LedgerId, string LedgerName)>();
                    contraLedgerMap[row.VoucherId] = list;
                }
                list.Add((row.LedgerId, row.LedgerName));
            }
        }

        // --- Aggregate loan-level totals ---
        var rows = new List<LoanLedgerDetailDto>(ledgers.Count);
        // The totals are signed, with credit counted as positive, so debit-balance ledgers reduce
        // them.
        decimal totalClosingBalance = 0m;
        decimal totalMovementClosingBalance = 0m;
        decimal totalPeriodDebit = 0m;
        decimal totalPeriodCredit = 0m;

        foreach (var ledger in ledgers)
        {
            openingRows.TryGetValue(ledger.Id, out var openingRow);
            var openingDebit = openingRow?.Debit ?? 0m;
            var openingCredit = openingRow?.Credit ?? 0m;

            // Adds the ledger's configured opening balance to its own side. For example, an
            // opening of 1000 Cr with earlier lines of 200 Dr and 50 Cr gives 200 debit against
            // 1050 credit, a net of 850, shown as 850 Cr.
            var totalDebit = (ledger.OpeningBalanceType == Domain.Enums.BalanceType.Debit ? ledger.OpeningBalance : 0m) + openingDebit;
            var totalCredit = (ledger.OpeningBalanceType == Domain.Enums.BalanceType.Credit ? ledger.OpeningBalance : 0m) + openingCredit;
            var closingNetBalance = totalCredit - totalDebit;
            var closingBalanceAmount = Math.Abs(closingNetBalance);
            var closingBalanceType = closingNetBalance >= 0m ? Domain.Enums.BalanceType.Credit : Domain.Enums.BalanceType.Debit;

            // Where keeps the query's order of date, then voucher number, then line id, and the
            // running balance below depends on that order.
            var ledgerTrans = transactionRowsRaw.Where(p => p.LedgerId == ledger.Id).ToList();
            var transactions = new List<LoanTransactionDto>(ledgerTrans.Count);
            decimal periodDebit = 0m;
            decimal periodCredit = 0m;

            foreach (var tx in ledgerTrans)
            {
                var debitAmt = tx.Side == Domain.Enums.BalanceType.Debit ? tx.Amount : 0m;
                var creditAmt = tx.Side == Domain.Enums.BalanceType.Credit ? tx.Amount : 0m;

                periodDebit += debitAmt;
                periodCredit += creditAmt;

                // Running balance continued from the opening net. From 850 Cr, a 300 debit leaves
                // 550 Cr, and a further 700 debit gives -150, shown as 150 Dr.
                closingNetBalance += creditAmt - debitAmt;

                // Resolve contra ledger particulars
                string particulars = "";
                // Particulars list the distinct names of the other ledgers on the same voucher,
                // joined with commas. When the voucher has no other ledger, the voucher type name
                // is used instead.
                if (contraLedgerMap.TryGetValue(tx.Id, out var contraLines))
                {
                    var contraNames = contraLines
                        .Where(x => x.LedgerId != tx.LedgerId)
                        .Select(x => x.LedgerName)
                        .Distinct()
                        .ToList();
                    if (contraNames.Count > 0)
                    {
                        particulars = string.Join(", ", contraNames);
                    }
                }

                if (string.IsNullOrWhiteSpace(particulars))
                {
                    particulars = tx.VoucherTypeName;
                }

                transactions.Add(new LoanTransactionDto(
                    tx.Id,
                    tx.VoucherDate,
                    tx.VoucherNumber,
                    tx.VoucherTypeName,
                    tx.Category,
                    particulars,
                    tx.Narration,
                    debitAmt,
                    creditAmt,
                    Math.Abs(closingNetBalance),
                    closingNetBalance >= 0m ? Domain.Enums.BalanceType.Credit : Domain.Enums.BalanceType.Debit
                ));
            }

            // The balance after all period lines; a ledger with no period transactions keeps its
            // opening value here.
            var rClosingBalance = Math.Abs(closingNetBalance);
            var rClosingBalanceType = closingNetBalance >= 0m ? Domain.Enums.BalanceType.Credit : Domain.Enums.BalanceType.Debit;

            // closingBalanceAmount/Type hold the balance as of fromDate, and rClosingBalance/Type
            // hold the balance after the period's movements.
            rows.Add(new LoanLedgerDetailDto(
                ledger.Id,
                ledger.Name,
                ledger.AccountGroupId,
                ledger.AccountGroup?.Name ?? "Loans (Liability)",
                closingBalanceAmount,
                closingBalanceType,
                periodDebit,
                periodCredit,
                rClosingBalance,
                rClosingBalanceType,
                transactions.Count,
                transactions
            ));

            // Aggregate totals
            totalClosingBalance += closingBalanceType == Domain.Enums.BalanceType.Credit ? closingBalanceAmount : -closingBalanceAmount;
            // Example: ledgers ending 500 Cr and 200 Dr add up to +300, which is reported as 300
            // Cr.
            totalMovementClosingBalance += rClosingBalanceType == Domain.Enums.BalanceType.Credit ? rClosingBalance : -rClosingBalance;
            totalPeriodDebit += periodDebit;
            totalPeriodCredit += periodCredit;
        }

        // Signed totals are turned back into an amount and a side, and a zero total is reported as
        // Credit.
        return new LoanDetailsReportDto(
            fromDate,
            toDate,
            accountGroupName,
            effectiveAccountGroupId,
            Math.Abs(totalClosingBalance),
            totalClosingBalance >= 0m ? Domain.Enums.BalanceType.Credit : Domain.Enums.BalanceType.Debit,
            totalPeriodDebit,
            totalPeriodCredit,
            Math.Abs(totalMovementClosingBalance),
            totalMovementClosingBalance >= 0m ? Domain.Enums.BalanceType.Credit : Domain.Enums.BalanceType.Debit,
            rows.Count,
            rows);
    }
}
