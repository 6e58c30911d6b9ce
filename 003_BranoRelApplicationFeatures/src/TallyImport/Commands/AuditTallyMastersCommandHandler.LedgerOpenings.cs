/*
 * Compares opening balances from parsed Tally ledgers with the company's ERP ledgers as signed
 * amounts, where debit is positive and credit negative. Tally ledgers are keyed by Norm of their
 * name. A pass over the ERP rows adds up their totals, flags differences and collects corrections.
 * Tally ledgers left unmatched that have a balance are then reported as missing or deleted. With
 * apply set, corrections are written in batches.
 */
using System.Linq.Expressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.TallyImport.Commands;

public partial class AuditTallyMastersCommandHandler : IRequestHandler<AuditTallyMastersCommand, TallyMastersAuditDto>
{
    private async Task<TallyOpeningAuditDto> AuditLedgerOpeningsAsync(
        Guid cid,
        IReadOnlyList<ParsedTallyLedger> tallyLedgers,
        IReadOnlyDictionary<string, DateTimeOffset?> deletedLedgers,
        bool apply,
        CancellationToken ct)
    {
        // Amounts within 0.005 of each other, or of zero, count as equal.
        const decimal eps = 0.005m;

        var tally = new Dictionary<string, (decimal Opening, string Root, string Display)>(StringComparer.OrdinalIgnoreCase);
        decimal tallyDr = 0, tallyCr = 0;
        foreach (var l in tallyLedgers)
        {
            var key = Norm(l.Name);
            // The first ledger with a given key wins, and later duplicates add nothing to the
            // totals.
            if (key.Length == 0 || tally.ContainsKey(key)) continue;
            var signed = l.OpeningBalanceIsDebit ? l.OpeningBalance : -l.OpeningBalance;
            tally[key] = (signed, l.ParentGroupName, l.Name.Trim());
            if (signed > 0) tallyDr += signed; else tallyCr += -signed;
        }

        var ledgers = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == cid)
            .Select(l => new
            {
                l.Id,
                l.Name,
                l.OpeningBalance,
                l.OpeningBalanceType,
                GroupName = l.AccountGroup != null ? l.AccountGroup.Name : null
            }).ToListAsync(ct);

        var mism = new List<TallyOpeningMismatchDto>();
        var erpIdsToFix = new Dictionary<Guid, decimal>();
        decimal erpDr = 0, erpCr = 0;
        var matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in ledgers)
        {
            // Same sign rule as the Tally side: 100 debit becomes +100 and 100 credit becomes
            // -100, so both sides compare directly.
            var erpAmt = row.OpeningBalanceType == BalanceType.Debit ? row.OpeningBalance : -row.OpeningBalance;
            if (erpAmt > 0) erpDr += erpAmt; else erpCr += -erpAmt;
            var key = Norm(row.Name);
            // Every ERP key is recorded, even unmatched ones, so the later loop reports only Tally
            // ledgers that have no ERP row.
            matched.Add(key);

            if (tally.TryGetValue(key, out var t))
            {
                if (Math.Abs(t.Opening - erpAmt) >= eps)
                {
                    mism.Add(new TallyOpeningMismatchDto(row.Name, row.GroupName, t.Opening, erpAmt, "Different"));
                    erpIdsToFix[row.Id] = t.Opening; // apply pushes Tally's figure back into the row
                }
            }
            else if (Math.Abs(erpAmt) >= eps)
            {
                // ERP-only ledgers are reported but never corrected.
                mism.Add(new TallyOpeningMismatchDto(row.Name, row.GroupName, 0m, erpAmt, "OnlyInErp"));
            }
        }

        foreach (var (key, t) in tally)
        {
            if (matched.Contains(key)) continue;
            if (Math.Abs(t.Opening) < eps) continue;
            var status = deletedLedgers.ContainsKey(key) ? "DeletedInErp" : "MissingInErp";
            mism.Add(new TallyOpeningMismatchDto(t.Display, t.Root, t.Opening, 0m, status));
        }

        int fixedCount = 0;
        if (apply && erpIdsToFix.Count > 0)
        {
            foreach (var batch in erpIdsToFix.Keys.Chunk(200))
            {
                // A failed batch is logged and skipped, while cancellation still propagates.
                try
                {
                    // Rows are reloaded with tracking because the earlier query used AsNoTracking.
                    var rows = await _db.Ledgers.Where(l => l.CompanyId == cid && batch.Contains(l.Id)).ToListAsync(ct);
                    foreach (var e in rows)
                    {
                        var amt = erpIdsToFix[e.Id];
                        // A Tally figure of -250 is stored as 250 Credit, and zero is stored as
                        // Debit.
                        e.SetOpeningBalance(Math.Abs(amt), amt >= 0 ? BalanceType.Debit : BalanceType.Credit);
                    }
                    await _db.SaveChangesAsync(ct);
                    fixedCount += rows.Count;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Setting {Count} ledger opening balances to Tally's failed - nothing of that batch was changed", batch.Length);
                }
                // Clearing after every batch, whether it failed or not, keeps a failed batch's
                // edits out of the next SaveChangesAsync.
                _db.ChangeTracker.Clear();
            }
        }

        // The count covers every mismatch, but the list keeps only the 200 largest gaps, with ties
        // ordered by name.
        return new TallyOpeningAuditDto(tallyDr, tallyCr, erpDr, erpCr, mism.Count, fixedCount,
            mism.OrderByDescending(i => Math.Abs(i.TallyOpening - i.ErpOpening)).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).Take(200).ToList());
    }
}
