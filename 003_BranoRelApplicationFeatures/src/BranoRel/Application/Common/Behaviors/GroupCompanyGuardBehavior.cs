using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Common.Behaviors;

/// <summary>
/// A group company keeps no books of its own: a company-scoped request aimed at one is refused
/// unless the request is marked <see cref="IAllowedOnGroupCompany"/>.
/// </summary>
public class GroupCompanyGuardBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    where TRequest : notnull
{
    private readonly IApplicationDbContext _db;

    public GroupCompanyGuardBehavior(IApplicationDbContext db) => _db = db;

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        if (request is ICompanyScopedRequest scoped && scoped.CompanyId != Guid.Empty && request is not IAllowedOnGroupCompany
            && await _db.Companies.AsNoTracking().AnyAsync(c => c.Id == scoped.CompanyId && c.IsGroup, cancellationToken))
            throw new ForbiddenException(
                "This is a group company: it combines its member companies' reports and keeps no books of its own. Open a member company to do this.");
        return await next();
    }
}
