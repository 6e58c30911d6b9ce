/*
 * Creates the GST ledgers a company lacks and returns them as DTOs, or returns an empty list with
 * a reason when it should not act. It runs checks in order, stopping at the first that fails: GST
 * must be enabled, the company must not be Tally-managed, and it must not be a branch whose policy
 * takes masters from HQ only. It then gathers the Duties & Taxes group and every group nested
 * under it. It asks GstLedgerNames which names are missing, creates the group if needed, adds the
 * ledgers and saves everything once.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Mappings;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Ledgers.Commands;

/// <summary>Creates any GST ledgers a company is missing — in the Duties & Taxes group.</summary>
public class EnsureGstLedgersCommandHandler : IRequestHandler<EnsureGstLedgersCommand, EnsureGstLedgersResult>
{
    private readonly IApplicationDbContext _db;
    private readonly ILedgerMapper _mapper;

    public EnsureGstLedgersCommandHandler(IApplicationDbContext db, ILedgerMapper mapper)
    {
        _db = db; _mapper = mapper;
    }

    public async Task<EnsureGstLedgersResult> Handle(EnsureGstLedgersCommand request, CancellationToken ct)
    {
        var companyId = request.CompanyId;

        var isGst = await _db.Companies.AsNoTracking().Where(c => c.Id == companyId)
            .Select(c => (bool?)c.IsGstEnabled).FirstOrDefaultAsync(ct);
        // The nullable cast makes an unknown company id come back as null, so it is skipped with
        // the GST message rather than throwing.
        if (isGst != true)
            return Skip("GST is not enabled for this company.");

        // A Tally-synced company's ledgers belong to Tally — its own GST ledgers are used, not ours.
        var tallyManaged = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == companyId && l.TallyGuid != null)
            .AnyAsync(ct)
            || await _db.TallySyncConfigurations.AsNoTracking()
                .Where(c => c.CompanyId == companyId && c.TallyCompanyName != null)
                .AnyAsync(ct);
        // Either signal is enough: any ledger carrying a Tally GUID, or a sync configuration
        // naming a Tally company.
        if (tallyManaged)
            return Skip("This company's ledgers come from Tally - its own GST ledgers are used.");

        // A branch does not create its own ledgers while HQ owns them — they arrive from HQ.
        var identity = await _db.BranchSyncIdentities.AsNoTracking()
            .Where(i => i.CompanyId == companyId && i.IsActive)
            .Select(i => new { i.PolicyJson })
            .FirstOrDefaultAsync(ct);
        // Only an active identity counts, and only the first one found is read.
        if (identity != null && Application.Features.BranchSync.Policy.BranchPolicy.FromJson(identity.PolicyJson).MastersFromHqOnly)
            return Skip("This branch receives its ledgers from HQ.");

        // The Duties & Taxes group and everything nested inside it.
        var groups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId)
            .Select(g => new { g.Id, g.Name, g.ParentGroupId })
            .ToListAsync(ct);

        // Only the first group matching either spelling is used as the root.
        var dutyGroup = groups.FirstOrDefault(g => IsDutiesName(g.Name));
        var dutyGroupIds = new HashSet<System.Guid>();
        if (dutyGroup != null)
        {
            dutyGroupIds.Add(dutyGroup.Id);
            // The loop makes repeated passes because the list is not ordered parent before child.
            // If B sits under A, A under Duty, and B is listed first, pass one adds A, pass two
            // adds B and pass three adds nothing. HashSet.Add returning false for known ids is
            // what ends the loop.
            bool grew = true;
            while (grew)
            {
                grew = false;
                foreach (var g in groups)
                    if (g.ParentGroupId.HasValue && dutyGroupIds.Contains(g.ParentGroupId.Value)
                        && dutyGroupIds.Add(g.Id))
                        grew = true;
            }
        }

        var existing = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == companyId)
            .Select(l => new { l.Name, l.AccountGroupId })
            .ToListAsync(ct);

        // Two name sets are passed: names of ledgers inside the Duties & Taxes subtree, and every
        // ledger name the company has.
        var missing = GstLedgerNames.Missing(
            existing.Where(l => dutyGroupIds.Contains(l.AccountGroupId)).Select(l => l.Name),
            existing.Select(l => l.Name));

        // With nothing missing, a null reason means complete, while a combined GST ledger in the
        // subtree yields a skip reason.
        if (missing.Count == 0)
            // Say why, so the client can tell "different set-up, no action needed" apart
            // from a company whose ledgers are complete.
            return existing.Any(l => dutyGroupIds.Contains(l.AccountGroupId)
                                  && GstLedgerNames.Classify(l.Name) == GstLedgerNames.Head.Combined)
                ? Skip("This company posts GST to its own combined GST ledger.")
                : new EnsureGstLedgersResult(System.Array.Empty<LedgerDto>(), null);

        // No Duties & Taxes group at all → create one under the balance sheet's Current
        // Liabilities.
        var target = dutyGroup;
        if (target == null)
        {
            // If no Current Liabilities group exists, the parent is null and the new group sits at
            // the top level.
            var liabilities = groups.FirstOrDefault(g => string.Equals(
                g.Name.Trim(), "Current Liabilities", System.StringComparison.OrdinalIgnoreCase));

            var created = new AccountGroup(companyId, "Duties & Taxes",
                Domain.Enums.GroupNature.Liabilities, Domain.Enums.BalanceType.Credit,
                parentGroupId: liabilities?.Id, isSystemDefined: true);
            _db.AccountGroups.Add(created);
            // Same anonymous shape as the list items, so target keeps one type.
            target = new { created.Id, created.Name, created.ParentGroupId };
        }

        // Falls back to the newly created group when none existed.
        var groupId = dutyGroup?.Id ?? target.Id;
        var groupName = dutyGroup?.Name ?? "Duties & Taxes";

        var added = new List<Ledger>();
        foreach (var (name, _) in missing)
        {
            // Each ledger starts at a zero opening balance on the credit side.
            var ledger = new Ledger(companyId, name, groupId, System.Decimal.Zero,
                Domain.Enums.BalanceType.Credit);
            _db.Ledgers.Add(ledger);
            added.Add(ledger);
        }

        // One save for the group (if new) and every ledger.
        await _db.SaveChangesAsync(ct);

        // The group name is passed explicitly so each DTO shows the group without loading it.
        return new EnsureGstLedgersResult(
            added.Select(l => _mapper.ToDto(l, groupName)).ToList(), null);
    }

    private static bool IsDutiesName(string name)
    {
        var n = name.Trim();
        return n.Equals("Duties & Taxes", System.StringComparison.OrdinalIgnoreCase)
            || n.Equals("Duties and Taxes", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A non-null reason marks a skip; the ledger list is always empty here.
    /// </summary>
    private static EnsureGstLedgersResult Skip(string reason) =>
        new(System.Array.Empty<LedgerDto>(), reason);
}
