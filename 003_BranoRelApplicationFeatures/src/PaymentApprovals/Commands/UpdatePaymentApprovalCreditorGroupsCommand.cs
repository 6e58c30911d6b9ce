/*
 * Sets which account groups count as creditor groups for a company's payment approval setting. The
 * submitted ids are cleaned of empty and duplicate values, checked against the company's account
 * groups in one query, and handed to SetCreditorAccountGroups on the setting, which the helper
 * creates on demand. After saving, the response comes from sending the creditor-groups query
 * through ISender rather than being built here.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PaymentApprovals.Common;
using BranoRel.Application.Features.PaymentApprovals.Dtos;
using BranoRel.Application.Features.PaymentApprovals.Queries;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PaymentApprovals.Commands;

public record UpdatePaymentApprovalCreditorGroupsCommand(
    Guid CompanyId,
    IReadOnlyList<Guid> AccountGroupIds) : IRequest<PaymentApprovalCreditorGroupsDto>, ICompanyScopedRequest;

public class UpdatePaymentApprovalCreditorGroupsCommandHandler
    : IRequestHandler<UpdatePaymentApprovalCreditorGroupsCommand, PaymentApprovalCreditorGroupsDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ISender _sender;

    public UpdatePaymentApprovalCreditorGroupsCommandHandler(IApplicationDbContext db, ISender sender)
    {
        _db = db;
        _sender = sender;
    }

    public async Task<PaymentApprovalCreditorGroupsDto> Handle(UpdatePaymentApprovalCreditorGroupsCommand request, CancellationToken cancellationToken)
    {
        // Empty Guids are dropped rather than rejected; filtering them before
        // the check below keeps them from ever reading as "unknown id".
        var distinctIds = request.AccountGroupIds.Where(id => id != Guid.Empty).Distinct().ToList();

        // An empty list after cleaning skips the lookup and still reaches SetCreditorAccountGroups
        // with no ids; for example, [Guid.Empty] becomes [].
        if (distinctIds.Count > 0)
        {
            // Every submitted id has to be a real AccountGroup in THIS company.
            // A stale or cross-company id is refused rather than saved.
            var validIds = await _db.AccountGroups.AsNoTracking()
                .Where(g => g.CompanyId == request.CompanyId && distinctIds.Contains(g.Id))
                .Select(g => g.Id)
                .ToListAsync(cancellationToken);

            // For example, cleaned ids {A, B} with only A found gives B, which is thrown;
            // Guid.Empty here can only mean none is missing.
            var missingId = distinctIds.FirstOrDefault(id => !validIds.Contains(id));
            if (missingId != Guid.Empty)
            {
                throw new NotFoundException("AccountGroup", missingId);
            }
        }

        var setting = await PaymentApprovalSettingHelper.GetOrCreateAsync(_db, request.CompanyId, cancellationToken);
        setting.SetCreditorAccountGroups(distinctIds);
        await _db.SaveChangesAsync(cancellationToken);

        return await _sender.Send(new GetPaymentApprovalCreditorGroupsQuery(request.CompanyId), cancellationToken);
    }
}
