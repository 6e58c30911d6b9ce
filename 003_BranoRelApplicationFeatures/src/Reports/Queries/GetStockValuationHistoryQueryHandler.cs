/*
 * Builds a company's stock valuation history. It confirms the company exists, resolves the stock
 * basis and the company's stock ledger ids, then loads the active stock ledgers, their closing
 * balances as of today and their dated value entries. Each ledger gets a summary with its current
 * balance and entry count. Each value entry becomes a history row whose effective period ends the
 * day before that ledger's next entry. The rows are returned newest first.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetStockValuationHistoryQueryHandler
    : IRequestHandler<GetStockValuationHistoryQuery, StockValuationHistoryDto>
{
    private readonly IApplicationDbContext _db;

    public GetStockValuationHistoryQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<StockValuationHistoryDto> Handle(
        GetStockValuationHistoryQuery request,
        CancellationToken cancellationToken)
    {
        // Only the id and the financials flag are projected. A missing company throws
        // NotFoundException before any other query runs.
        var companyData = await _db.Companies
            .AsNoTracking()
            .Where(c => c.Id == request.CompanyId)
            .Select(c => new { c.Id, c.UseStockLedgerForFinancials })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Company", request.CompanyId);

        var basis = await StockBasisResolver.ResolveAsync(_db, request.CompanyId, cancellationToken);

        var stockLedgerIds = await StockBasisResolver.GetStockLedgerIdsAsync(_db, request.CompanyId, cancellationToken);

        // Get all stock ledgers
        var stockLedgers = await _db.Ledgers
            .AsNoTracking()
            .Include(l => l.AccountGroup)
            .Where(l => l.CompanyId == request.CompanyId && l.IsActive && stockLedgerIds.Contains(l.Id))
            .OrderBy(l => l.Name)
            .ToListAsync(cancellationToken);

        var asOf = BusinessClock.Today;

        var curBalances = await LedgerBalanceCalculator.GetClosingBalancesForLedgersAsync(
            _db,
            request.CompanyId,
            stockLedgerIds,
            asOf,
            cancellationToken);

        // Ledgers with no closing balance row get the default value through GetValueOrDefault in
        // the summaries below.
        var curBalMap = curBalances.ToDictionary(b => b.LedgerId, b => b.Net);

        // Get all stock value entries ordered by date
        var query = _db.LedgerStockValueEntries
            .AsNoTracking()
            .Where(e => e.CompanyId == request.CompanyId && stockLedgerIds.Contains(e.LedgerId));
        
        // A null or empty Guid means no ledger filter. The summaries still cover every stock
        // ledger, so ledgers that were filtered out show an entry count of zero.
        if (request.LedgerId is not null && request.LedgerId != Guid.Empty)
            query = query.Where(e => e.LedgerId == request.LedgerId.Value);

        var allEntries = await query
            .OrderBy(e => e.LedgerId)
            .ThenBy(e => e.AsOfDate)
            .ToListAsync(cancellationToken);

        // Calculate entries count per ledger
        var entriesCountByLedger = allEntries
            .GroupBy(e => e.LedgerId)
            .ToDictionary(g => g.Key, g => g.Count());

        // Create ledger summary DTOs
        var ledgerSummaries = stockLedgers.Select(l => new StockLedgerSummaryDto(
            l.Id,
            l.Name,
            l.AccountGroupId,
            l.AccountGroup?.Name ?? "Stock-in-Hand",
            l.OpeningBalance,
            l.OpeningBalanceType,
            CurrentBalance: curBalMap.GetValueOrDefault(l.Id),
            EntryCount: entriesCountByLedger.GetValueOrDefault(l.Id, 0)
        )).ToList();

        var ledgerNames = stockLedgers.ToDictionary(l => l.Id, l => l.Name);

        var historyEntries = new List<StockValuationHistoryEntryDto>();

        foreach (var group in allEntries.GroupBy(e => e.LedgerId))
        {
            var entries = group.OrderBy(e => e.AsOfDate).ToList();

            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                // For example, if one ledger has entries dated 1 March and 15 March, the first row
                // runs to 14 March. The last row gets null, meaning it is still in effect.
                var effectiveTo = i + 1 < entries.Count
                    ? entries[i + 1].AsOfDate.AddDays(-1)
                    : (DateOnly?)null;

                historyEntries.Add(new StockValuationHistoryEntryDto(
                    entry.Id,
                    entry.LedgerId,
                    ledgerNames.GetValueOrDefault(entry.LedgerId, "Stock Ledger"),
                    entry.AsOfDate,
                    entry.Value,
                    entry.Narration,
                    effectiveTo,
                    entry.CreatedAtUtc));
            }
        }

        // Rows from all ledgers are merged newest first, and rows on the same date are ordered by
        // ledger name.
        var ordered = historyEntries
            .OrderByDescending(e => e.AsOfDate)
            .ThenBy(e => e.LedgerName)
            .ToList();

        return new StockValuationHistoryDto(
            request.CompanyId,
            basis.UseLedger,
            companyData.UseStockLedgerForFinancials,
            ledgerSummaries,
            ordered);
    }
}
