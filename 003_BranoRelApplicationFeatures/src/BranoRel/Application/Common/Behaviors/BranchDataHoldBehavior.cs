/*
 * Blocks write requests for a company while any active sync identity of that company is under an
 * integrity hold. Before the handler runs, the pipeline step checks whether the request is
 * company-scoped and counts as a write, then looks up a hold reason. If one is found it throws
 * BranchDataOnHoldException, and otherwise it passes control on through next.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.MultiBranch;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Common.Behaviors;

public class BranchDataHoldBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    where TRequest : IRequest<TResponse>
{
    private readonly IApplicationDbContext _db;
    public BranchDataHoldBehavior(IApplicationDbContext db) => _db = db;

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        // Requests with an empty CompanyId skip the lookup.
        if (request is ICompanyScopedRequest scoped && scoped.CompanyId != Guid.Empty && BranchDataHold.IsWrite(typeof(TRequest)))
        {
            var reason = await _db.BranchSyncIdentities.AsNoTracking()
                .Where(i => i.CompanyId == scoped.CompanyId && i.IsActive && i.IntegrityHold)
                .Select(i => i.IntegrityHoldReason ?? string.Empty)
                .FirstOrDefaultAsync(cancellationToken);
            // Null means no held identity matched. An empty reason still throws, and HoldMessage
            // then uses its default sentence.
            if (reason != null) throw new BranchDataOnHoldException(BranchDataHold.HoldMessage(reason));
        }
        return await next();
    }
}

public static class BranchDataHold
{
    public static string HoldMessage(string reason) => $"{(string.IsNullOrWhiteSpace(reason) ? "This branch's data is being checked against HQ." : reason.Trim())} Open Sync Center on the branch server PC and let it finish the check with HQ - entries can be saved again as soon as the books match.";

    /// <summary>
    /// For example, CreateInvoiceCommand under .Features.Sales counts as a write, while the same
    /// name under .Features.BranchSync does not.
    /// </summary>
    public static bool IsWrite(Type requestType)
        => requestType.Name.EndsWith("Command", StringComparison.Ordinal)
           && !((requestType.Namespace ?? string.Empty).Contains(".Features.Auth", StringComparison.Ordinal)
                || (requestType.Namespace ?? string.Empty).Contains(".Features.BranchSync", StringComparison.Ordinal));
}
