using MediatR;
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PaymentApprovals.Dtos;
using BranoRel.Application.Features.PaymentApprovals.Queries;
using BranoRel.Domain.Entities.Payments;

namespace BranoRel.Application.Features.GroupCompanies;

// ============================================================================
//  Group → Payment decisions
//
//  Every member's payment proposals in one queue. Pending proposals are the
//  ones someone has to act on, so they lead; each company's own ordering
//  (date, then creation) carries down within them.
//
//  Every row carries the member and whether the signed-in user may act on
//  ITS company.
// ============================================================================

public class GetGroupPaymentProposalsQueryHandler
    : IRequestHandler<GetGroupPaymentProposalsQuery, GroupPaymentProposalsDto>
{
    private readonly IGroupReportRunner _runner;
    private readonly IMediator _mediator;
    private readonly ICurrentUserService _currentUser;

    public GetGroupPaymentProposalsQueryHandler(
        IGroupReportRunner runner, IMediator mediator, ICurrentUserService currentUser)
    {
        _runner = runner;
        _mediator = mediator;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Loads the group once; the same group feeds the per-company run and the report header, so
    /// both see one member list.
    /// </summary>
    public async Task<GroupPaymentProposalsDto> Handle(GetGroupPaymentProposalsQuery request, CancellationToken ct)
    {
        var group = await _runner.LoadAsync(request.GroupId, ct);

        // The same inner query Payment Approvals uses, per company, with the
        // Status filter passed through.
        var results = await _runner.RunAsync(group, id => _mediator.Send(
            new GetPaymentProposalsQuery(id, request.Status, null), ct), ct);

        var rows = new List<GroupPaymentProposalDto>();
        var companies = new List<GroupPaymentCompanyDto>(results.Count);
        foreach (var r in results)
        {
            // Reported, not hidden: a member the user may not act on still
            // counts toward its own company totals.
            var canAct = _currentUser.HasAccessToCompany(r.Member.CompanyId);
            // A failed member contributes zero pending items and zero amount rather than being
            // dropped, so it still appears in the company list with Ok false.
            var pending = r.Ok
                ? r.Data.Where(p => p.Status == PaymentProposalStatus.PendingApproval).ToList()
                : new List<PaymentProposalDto>();
            companies.Add(new GroupPaymentCompanyDto(
                r.Member.CompanyId, r.Member.Name, r.Ok, canAct,
                pending.Count,
                pending.Sum(p => p.Amount)));

            // Rows come only from members whose inner query succeeded; a failed member shows up in
            // the company summary alone.
            if (r.Ok)
                rows.AddRange(r.Data.Select(p =>
                    new GroupPaymentProposalDto(r.Member.CompanyId, r.Member.Name, canAct, p)));
        }

        // Group totals are summed from the per-company figures, so they always match the company
        // list, including members the user may not act on.
        return new GroupPaymentProposalsDto(
            GroupReportMath.Header(group, results, null, BusinessClock.Today),
            Order(rows), companies,
            PendingCount: companies.Sum(c => c.PendingCount),
            PendingAmount: companies.Sum(c => c.PendingAmount));
    }

    /// <summary>
    /// Pending first — they are what someone has to act on, ordered by
    /// proposed payment date, then creation; then the decided ones, most
    /// recent first. Materialises the rows once and returns a list.
    /// </summary>
    internal static IReadOnlyList<GroupPaymentProposalDto> Order(IEnumerable<GroupPaymentProposalDto> rows)
    {
        // Materialised once so the two filtered passes below do not enumerate the source twice.
        var all = rows.ToList();
        // Company name is the last tie-break so rows from different members with equal date and
        // creation time keep a stable order.
        var pending = all.Where(r => r.Proposal.Status == PaymentProposalStatus.PendingApproval)
            .OrderBy(r => r.Proposal.ProposedPaymentDate)
            .ThenBy(r => r.Proposal.ProposedAtUtc)
            .ThenBy(r => r.CompanyName, StringComparer.OrdinalIgnoreCase);
        // Anything not Pending counts as decided here, whatever its exact status.
        var decided = all.Where(r => r.Proposal.Status != PaymentProposalStatus.PendingApproval)
            .OrderByDescending(r => r.Proposal.ProposedAtUtc)
            .ThenBy(r => r.CompanyName, StringComparer.OrdinalIgnoreCase);
        // Pending rows always precede decided ones, whatever their dates.
        return pending.Concat(decided).ToList();
    }
}
