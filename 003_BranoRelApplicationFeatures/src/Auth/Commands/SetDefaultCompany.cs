using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Auth.Commands;

/// <summary>
/// Persists the signed-in user's default company — the one their session opens automatically at the
/// next login — to the database.
/// Pass <see cref="CompanyId"/> = null to clear the preference. It operates on the caller's own account.
/// </summary>
public record SetDefaultCompanyCommand(Guid? CompanyId) : IRequest<Guid?>;

/// <summary>
/// Sets or clears the default company for the signed-in user and returns the value that was stored.
/// </summary>
public class SetDefaultCompanyCommandHandler : IRequestHandler<SetDefaultCompanyCommand, Guid?>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public SetDefaultCompanyCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<Guid?> Handle(SetDefaultCompanyCommand request, CancellationToken cancellationToken)
    {
        // Calls without a signed-in user are refused before any database work.
        if (_currentUser.UserId is not { } userId)
            throw new UnauthorizedAccessException("You must be logged in to choose a default company.");

        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken)
                   ?? throw new BranoRel.Shared.Exceptions.NotFoundException("ApplicationUser", userId);

        // A customer/vendor portal login is pinned to its own single company — it has no meaningful
        // "default company" to persist, so reject the request explicitly.
        if (user.PartyLedgerId != null)
            throw new BranoRel.Shared.Exceptions.ValidationAppException(new Dictionary<string, string[]>
            {
                ["CompanyId"] = new[] { "A customer or vendor login always opens its own company." }
            });

        // Only accept an existing company the caller can actually reach — enforced server-side
        // rather than trusting the client.
        if (request.CompanyId is { } companyId
            && (!_currentUser.HasAccessToCompany(companyId)
                || !await _db.Companies.AnyAsync(c => c.Id == companyId, cancellationToken)))
        {
            // An unreachable company and a company that does not exist give the same message, so
            // the reply does not show which companies exist.
            throw new BranoRel.Shared.Exceptions.ValidationAppException(new Dictionary<string, string[]>
            {
                ["CompanyId"] = new[] { "You do not have access to that company." }
            });
        }

        // A null CompanyId skips the access check above and clears the preference.
        user.SetDefaultCompany(request.CompanyId);
        await _db.SaveChangesAsync(cancellationToken);

        // The stored value is returned so the client can show what was actually saved.
        return user.DefaultCompanyId;
    }
}
