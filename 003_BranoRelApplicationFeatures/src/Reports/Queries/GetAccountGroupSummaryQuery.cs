using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Master rollup: one row per Trial-Balance heading (root <c>AccountGroup</c>)
/// with the net of every closing balance that sits anywhere in that group's
/// subtree. A heading's figure includes its sub-groups and their own balances,
/// and the sub-groups are listed beneath it at increasing depth.
/// </summary>
public record GetAccountGroupSummaryQuery(
    Guid CompanyId,
    DateOnly? AsOfDate = null) : IRequest<AccountGroupSummaryDto>, ICompanyScopedRequest;

public class GetAccountGroupSummaryQueryHandler
    : IRequestHandler<GetAccountGroupSummaryQuery, AccountGroupSummaryDto>
{
    private readonly IApplicationDbContext _db;

    public GetAccountGroupSummaryQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<AccountGroupSummaryDto> Handle(
        GetAccountGroupSummaryQuery request,
        CancellationToken cancellationToken)
    {
        // An unknown company throws NotFoundException before any group or balance is read.
        var company = await _db.Companies
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException("Company", request.CompanyId);

        var asOf = request.AsOfDate ?? BusinessClock.Today;

        // Pull every AccountGroup of the company and the closing balances from the
        // shared calculator. AsOfDate defaults to today.
        var groups = await _db.AccountGroups
            .AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        var closings = await LedgerBalanceCalculator.GetClosingBalancesAsync(
            _db, request.CompanyId, asOf, cancellationToken);

        // Signed net per group, straight from the calculator.
        var directNet = new Dictionary<Guid, decimal>();
        // A group can appear in several closing rows, so their nets are added together rather than
        // overwritten.
        foreach (var b in closings)
        {
            directNet[b.AccountGroupId] = directNet.GetValueOrDefault(b.AccountGroupId) + b.Net;
        }

        // Children keyed by their parent — we need this both to roll a group's full
        // subtree up into its heading and to flatten the rolled-up tree.
        var childrenByParent = groups
            .Where(g => g.ParentGroupId.HasValue && g.ParentGroupId.Value != Guid.Empty)
            .GroupBy(g => g.ParentGroupId!.Value)
            .ToDictionary(gr => gr.Key, gr => gr.ToList());

        // A parent of Guid.Empty counts as "no parent". This mirrors the childrenByParent filter,
        // so each group is either a root or some parent's child, never both.
        var roots = groups
            .Where(g => !g.ParentGroupId.HasValue || g.ParentGroupId.Value == Guid.Empty)
            .ToList();

        // Rolled-up signed net per group = its own direct net + every descendant's
        // rolled-up net. Computed bottom-up via recursion.
        var rolledUpNet = new Dictionary<Guid, decimal>();
        // Roll fills rolledUpNet for every group it reaches, and AddLine reads from it, so Roll
        // must run for all roots before flattening. For example, a root with direct net 100 and
        // one child with -30 rolls up to 70.
        decimal Roll(AccountGroup group)
        {
            var net = directNet.GetValueOrDefault(group.Id);
            if (childrenByParent.TryGetValue(group.Id, out var kids))
            {
                foreach (var k in kids) net += Roll(k);
            }
            rolledUpNet[group.Id] = net;
            return net;
        }
        // Sibling order does not matter here; sorting by name only happens when the lines are
        // built.
        foreach (var root in roots) Roll(root);

        // Depth-flattened lines: a root at depth 0, its children at depth 1, etc.,
        // each child listed right after its parent, siblings sorted by name.
        var lines = new List<AccountGroupSummaryLineDto>();
        void AddLine(AccountGroup group, int depth)
        {
            // GetValueOrDefault gives 0 for a group that Roll never reached.
            var net = rolledUpNet.GetValueOrDefault(group.Id);
            lines.Add(new AccountGroupSummaryLineDto(
                GroupId:        group.Id,
                GroupName:      group.Name,
                ParentGroupId:  group.ParentGroupId,
                Depth:          depth,
                Nature:         group.Nature,
                Debit:          net > 0 ? net : 0m,
                Credit:         net < 0 ? -net : 0m));

            if (childrenByParent.TryGetValue(group.Id, out var kids))
            {
                foreach (var k in kids.OrderBy(c => c.Name))
                {
                    AddLine(k, depth + 1);
                }
            }
        }
        foreach (var root in roots.OrderBy(r => r.Name))
        {
            AddLine(root, 0);
        }

        // Totals are the depth-0 headings only, so nothing is summed twice (a
        // sub-group's amount is already inside its root ancestor's net).
        var topLevel = lines.Where(l => l.Depth == 0).ToList();

        // Using the roots above, a single root with 70 gives TotalDebit 70 and TotalCredit 0,
        // whatever its children show.
        var result = new AccountGroupSummaryDto(
            AsOfDate:    asOf,
            Lines:       lines,
            TotalDebit:  topLevel.Sum(l => l.Debit),
            TotalCredit: topLevel.Sum(l => l.Credit));
        return result;
    }
}
