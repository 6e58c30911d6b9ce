/*
 * Builds the data for picking creditor account groups in payment approval. It returns the group
 * ids already chosen in the company's payment approval setting, alongside every account group of
 * the company as an option. Each option carries its parent group's name and the number of ledgers
 * assigned directly to it, and options are sorted by name.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PaymentApprovals.Dtos;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PaymentApprovals.Queries;

public class GetPaymentApprovalCreditorGroupsQueryHandler
    : IRequestHandler<GetPaymentApprovalCreditorGroupsQuery, PaymentApprovalCreditorGroupsDto>
{
    private readonly IApplicationDbContext _db;

    public GetPaymentApprovalCreditorGroupsQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<PaymentApprovalCreditorGroupsDto> Handle(
        GetPaymentApprovalCreditorGroupsQuery request,
        CancellationToken cancellationToken)
    {
        var setting = await Common.PaymentApprovalSettingHelper.GetOrCreateAsync(
            _db,
            request.CompanyId,
            cancellationToken);

        var ids = setting.GetCreditorAccountGroupIds();

        var groups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);
        // Lookup by id, so parent names resolve from the loaded list with no extra query;
        // ToDictionary throws if two rows share an Id.
        var groupById = groups.ToDictionary(g => g.Id);

        // Counts are grouped in the database by AccountGroupId and cover only ledgers attached
        // directly to a group, not those under its child groups.
        var immediateLedgerCounts = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId)
            .GroupBy(l => l.AccountGroupId)
            .Select(g => new { GroupId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.GroupId, x => x.Count, cancellationToken);

        var options = groups
            .Select(g =>
            {
                // Stays null for a top-level group, and also when the parent id is not among this
                // company's groups.
                var parentName = g.ParentGroupId.HasValue
                    && groupById.TryGetValue(g.ParentGroupId.Value, out var p)
                        ? p.Name
                        : null;
                // Groups with no ledgers are missing from the count dictionary, so they get 0.
                var cnt = immediateLedgerCounts.TryGetValue(g.Id, out var c) ? c : 0;
                return new AccountGroupOptionDto(g.Id, g.Name, g.ParentGroupId, parentName, cnt);
            })
            .OrderBy(o => o.Name)
            .ToList();

        return new PaymentApprovalCreditorGroupsDto(ids, options);
    }
}
