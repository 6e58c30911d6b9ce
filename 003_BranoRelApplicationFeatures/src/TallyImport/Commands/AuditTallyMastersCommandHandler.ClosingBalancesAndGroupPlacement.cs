/*
 * Audits a company's ledgers against a Tally export: closing balances in AuditClosingBalancesAsync
 * and the parent of each group and ledger in AuditGroupPlacementAsync. Amounts are signed
 * throughout, debit positive and credit negative. Names are matched case-insensitively after Norm.
 * The closing audit works out ERP balances and sorts the differences into kinds. It then calls
 * GetErpActivityAsync only for the mismatched ledgers that exist in ERP, and attaches their
 * entered/deleted voucher figures. Both audits report the full mismatch count but return at most
 * 200 items.
 */
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.TallyImport.Commands;

public partial class AuditTallyMastersCommandHandler : IRequestHandler<AuditTallyMastersCommand, TallyMastersAuditDto>
{
    // Per ledger: vouchers entered directly in ERP (not by the Tally importer) and imported vouchers since deleted in ERP,
    // each as distinct voucher count plus net amount (debit positive), up to and including asOf.
    private async Task<Dictionary<Guid, ErpActivity>> GetErpActivityAsync(List<Guid> ledgerIds, Guid cid, DateOnly asOf, CancellationToken ct)
    {
        var result = new Dictionary<Guid, ErpActivity>();
        // An empty id list returns an empty dictionary without touching the database.
        if (ledgerIds.Count == 0) return result;

        var importerId = SystemUsers.TallyImportUserId;
        try
        {
            // This query keeps the global query filters on Vouchers, unlike the deleted query
            // below.
            var entered = await _db.VoucherLines.AsNoTracking()
                .Where(l => ledgerIds.Contains(l.LedgerId))
                .Join(_db.Vouchers.Where(v => v.CompanyId == cid && v.Status == VoucherStatus.Posted && v.VoucherDate <= asOf
                        && v.CreatedByUserId != importerId),
                    l => l.VoucherId, v => v.Id,
                    (l, v) => new { l.LedgerId, l.VoucherId, l.Side, l.Amount })
                .ToListAsync(ct);

            // IgnoreQueryFilters is needed here so vouchers flagged IsDeleted can be read at all.
            // Only the importer's own vouchers count as deleted imports.
            var deleted = await _db.VoucherLines.AsNoTracking()
                .Where(l => ledgerIds.Contains(l.LedgerId))
                .Join(_db.Vouchers.IgnoreQueryFilters().Where(v => v.CompanyId == cid && v.IsDeleted && v.Status == VoucherStatus.Posted
                        && v.VoucherDate <= asOf && v.CreatedByUserId == importerId),
                    l => l.VoucherId, v => v.Id,
                    (l, v) => new { l.LedgerId, l.VoucherId, l.Side, l.Amount })
                .ToListAsync(ct);

            // Only ledgers with at least one line in either list get an entry. The caller reads
            // missing ids with GetValueOrDefault.
            foreach (var id in entered.Select(x => x.LedgerId).Concat(deleted.Select(x => x.LedgerId)).Distinct())
            {
                var enteredLines = entered.Where(x => x.LedgerId == id).ToList();
                var deletedLines = deleted.Where(x => x.LedgerId == id).ToList();
                // For example, a debit line of 100 and a credit line of 30 give a net of 70.
                var enteredNet = enteredLines.Sum(x => x.Side == BalanceType.Debit ? x.Amount : -x.Amount);
                var deletedNet = deletedLines.Sum(x => x.Side == BalanceType.Debit ? x.Amount : -x.Amount);
                // Vouchers are counted distinct because one voucher can post several lines to the
                // same ledger.
                result[id] = new ErpActivity(
                    enteredLines.Select(x => x.VoucherId).Distinct().Count(), enteredNet,
                    deletedLines.Select(x => x.VoucherId).Distinct().Count(), deletedNet);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failure is logged rather than thrown, so the closing audit still completes with
            // whatever activity was gathered. Cancellation is not caught and still propagates.
            _logger.LogWarning(ex, "Looking up the vouchers entered/deleted in ConnectERP for the mismatched ledgers of company {CompanyId} failed", cid);
        }

        return result;
    }
}

public partial class AuditTallyMastersCommandHandler
{
    /// <summary>
    /// Each ledger's closing balance (opening plus posted vouchers up to today) against the closing
    /// figure Tally exported; ledgers Tally sent without a closing balance are not compared. A
    /// mismatch is put down to the opening balance when the opening audit already lists that
    /// ledger, else to the vouchers, with ConnectERP's own entries and deletions counted.
    /// </summary>
    private async Task<TallyClosingAuditDto> AuditClosingBalancesAsync(
        Guid cid,
        IReadOnlyList<ParsedTallyLedger> tallyLedgers,
        TallyOpeningAuditDto? opening,
        IReadOnlyDictionary<string, DateTimeOffset?> deletedLedgers,
        CancellationToken ct)
    {
        // Differences smaller than half of a two-decimal unit count as equal.
        const decimal eps = 0.005m;
        var asOf = BranoRel.Application.Common.BusinessClock.Today;
        // Tally ledgers are keyed by normalized name. The first ledger with a given name wins, and
        // blank names or missing closing balances are skipped. Credit closings are stored
        // negative.
        var tally = new Dictionary<string, (decimal Closing, string Group, string Display)>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in tallyLedgers)
        {
            var key = Norm(l.Name);
            if (key.Length == 0 || l.ClosingBalance is not { } closing || tally.ContainsKey(key)) continue;
            tally[key] = (l.ClosingBalanceIsDebit ? closing : -closing, l.ParentGroupName, l.Name.Trim());
        }

        var ledgers = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == cid)
            .Select(l => new { l.Id, l.Name, l.OpeningBalance, l.OpeningBalanceType, GroupName = l.AccountGroup.Name })
            .ToListAsync(ct);
        // Totals are summed per ledger and side in the database, then folded in memory into one
        // signed net. For example, debits of 500 and credits of 200 give 300.
        var movements = (await _db.VoucherLines.AsNoTracking()
                .Join(_db.Vouchers.Where(v => v.CompanyId == cid && v.Status == VoucherStatus.Posted && v.VoucherDate <= asOf),
                    l => l.VoucherId, v => v.Id, (l, v) => new { l.LedgerId, l.Side, l.Amount })
                .GroupBy(x => new { x.LedgerId, x.Side })
                .Select(g => new { g.Key.LedgerId, g.Key.Side, Total = g.Sum(x => x.Amount) })
                .ToListAsync(ct))
            .GroupBy(x => x.LedgerId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Side == BalanceType.Debit ? x.Total : -x.Total));
        // With no opening audit the set is empty, so every mismatch is attributed to vouchers.
        var openingMismatched = (opening?.Items ?? new List<TallyOpeningMismatchDto>())
            .Select(i => Norm(i.Name)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        decimal tallyDr = tally.Values.Where(t => t.Closing > 0).Sum(t => t.Closing);
        // The credit total is kept as a positive magnitude, matching erpCr.
        decimal tallyCr = -tally.Values.Where(t => t.Closing < 0).Sum(t => t.Closing);
        decimal erpDr = 0, erpCr = 0;
        var found = new List<(Guid? Id, string Name, string Group, decimal Tally, decimal Erp, string Kind)>();
        var matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in ledgers)
        {
            // For example, a credit opening of 1000 plus net movements of +300 gives -700, which
            // adds 700 to erpCr.
            var erp = (row.OpeningBalanceType == BalanceType.Debit ? row.OpeningBalance : -row.OpeningBalance)
                      + movements.GetValueOrDefault(row.Id);
            if (erp > 0) erpDr += erp; else erpCr += -erp;
            var key = Norm(row.Name);
            // Every ERP name is recorded, even when its balance matches, so the Tally pass below
            // skips it.
            matched.Add(key);
            if (tally.TryGetValue(key, out var t))
            {
                if (Math.Abs(t.Closing - erp) >= eps) found.Add((row.Id, row.Name, row.GroupName, t.Closing, erp, "Different"));
            }
            else if (Math.Abs(erp) >= eps && tally.Count > 0)
            {
                // ERP-only balances are reported only when Tally supplied at least one closing
                // balance.
                found.Add((row.Id, row.Name, row.GroupName, 0m, erp, "OnlyInErp"));
            }
        }
        foreach (var (key, t) in tally)
        {
            // A Tally ledger with no ERP match is labelled DeletedInErp when the caller's
            // deletedLedgers has its normalized name, and MissingInErp otherwise.
            if (matched.Contains(key) || Math.Abs(t.Closing) < eps) continue;
            found.Add((null, t.Display, t.Group, t.Closing, 0m, deletedLedgers.ContainsKey(key) ? "DeletedInErp" : "MissingInErp"));
        }

        // Rows without an ERP id (MissingInErp and DeletedInErp) are not looked up.
        var activity = await GetErpActivityAsync(found.Where(f => f.Id.HasValue).Select(f => f.Id!.Value).ToList(), cid, asOf, ct);
        var items = found.Select(f =>
        {
            var fromOpening = openingMismatched.Contains(Norm(f.Name));
            // Rows without an id, or ids with no activity, get the default ErpActivity.
            var a = f.Id is { } id ? activity.GetValueOrDefault(id) : default;
            // The last figure is entered net minus deleted net. For example, 200 entered and 50
            // deleted gives 150.
            return new TallyClosingMismatchDto(f.Name, f.Group, f.Tally, f.Erp, f.Kind,
                fromOpening ? "The opening balance differs from Tally's" : "The vouchers posted to it differ from Tally's",
                fromOpening ? "OpeningDifference" : "VoucherDifference",
                a.EnteredCount, a.DeletedCount, a.EnteredNet - a.DeletedNet);
        }).ToList();

        // The count covers all mismatches. The list is the 200 largest absolute gaps, ties ordered
        // by name.
        return new TallyClosingAuditDto(asOf, tallyDr, tallyCr, erpDr, erpCr, items.Count,
            items.OrderByDescending(i => Math.Abs(i.TallyClosing - i.ErpClosing)).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).Take(200).ToList());
    }

    /// <summary>
    /// The parent of every ledger and group found on both sides, against Tally's. Tally's
    /// "Primary" parent is a top-level group in ConnectERP.
    /// </summary>
    private async Task<TallyGroupPlacementAuditDto> AuditGroupPlacementAsync(Guid cid, ParsedTallyMasters parsed, CancellationToken ct)
    {
        var groups = await _db.AccountGroups.AsNoTracking().Where(g => g.CompanyId == cid)
            .Select(g => new { g.Id, g.Name, g.ParentGroupId }).ToListAsync(ct);
        // Maps ids to names so that parent ids and ledger group ids can be compared by name.
        var groupNames = groups.ToDictionary(g => g.Id, g => g.Name);
        var ledgers = await _db.Ledgers.AsNoTracking().Where(l => l.CompanyId == cid)
            .Select(l => new { l.Name, l.AccountGroupId }).ToListAsync(ct);

        // A blank name or Tally's "Primary" both become "Primary". An ERP group with no parent
        // therefore equals Tally's top level.
        static string Parent(string? name) =>
            string.IsNullOrWhiteSpace(name) || name.Trim().Equals("Primary", StringComparison.OrdinalIgnoreCase) ? "Primary" : Norm(name);

        var items = new List<TallyGroupPlacementMismatchDto>();
        // When ERP has duplicate normalized group names, the first group's parent is used.
        var erpGroupParent = groups.GroupBy(g => Norm(g.Name), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().ParentGroupId is { } p ? groupNames.GetValueOrDefault(p) : null, StringComparer.OrdinalIgnoreCase);
        foreach (var g in parsed.Groups)
        {
            // Tally groups missing from ERP are not reported here.
            if (erpGroupParent.TryGetValue(Norm(g.Name), out var erpParent)
                && !Parent(g.ParentName).Equals(Parent(erpParent), StringComparison.OrdinalIgnoreCase))
                items.Add(new TallyGroupPlacementMismatchDto("Group", g.Name.Trim(), Parent(g.ParentName), Parent(erpParent)));
        }
        // A group id not found in groupNames gives null, which Parent treats as "Primary".
        var erpLedgerGroup = ledgers.GroupBy(l => Norm(l.Name), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => groupNames.GetValueOrDefault(g.First().AccountGroupId), StringComparer.OrdinalIgnoreCase);
        foreach (var l in parsed.Ledgers)
        {
            if (erpLedgerGroup.TryGetValue(Norm(l.Name), out var erpGroup)
                && !Parent(l.ParentGroupName).Equals(Parent(erpGroup), StringComparison.OrdinalIgnoreCase))
                items.Add(new TallyGroupPlacementMismatchDto("Ledger", l.Name.Trim(), Parent(l.ParentGroupName), Parent(erpGroup)));
        }
        // Like the closing audit, the count is complete and the list is capped at 200.
        return new TallyGroupPlacementAuditDto(items.Count, items.Take(200).ToList());
    }
}
