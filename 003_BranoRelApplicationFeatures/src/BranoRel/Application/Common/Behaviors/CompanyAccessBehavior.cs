using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using MediatR;

namespace BranoRel.Application.Common.Behaviors;

/// <summary>
/// Routed-company guard: a signed-in caller may act only on a company its token reaches.
/// Unauthenticated (internal) callers and requests with an empty CompanyId are not checked.
/// </summary>
public class CompanyAccessBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    where TRequest : notnull
{
    private readonly ICurrentUserService _user;

    public CompanyAccessBehavior(ICurrentUserService user) => _user = user;

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        if (request is ICompanyScopedRequest scoped && scoped.CompanyId != Guid.Empty
            && _user.IsAuthenticated && !_user.HasAccessToCompany(scoped.CompanyId))
            throw new ForbiddenException("You do not have access to this company.");
        return await next();
    }
}
