/*
 * Finds the user that matches a given identifier and returns their name and security question, or
 * a not-found result with a message. Blank input is rejected before any database access.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Auth.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Auth.Queries;

public record GetSecurityQuestionQuery(string Identifier) : IRequest<UserSecurityInfoDto>;

public class GetSecurityQuestionQueryHandler : IRequestHandler<GetSecurityQuestionQuery, UserSecurityInfoDto>
{
    private readonly IApplicationDbContext _db;

    public GetSecurityQuestionQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<UserSecurityInfoDto> Handle(GetSecurityQuestionQuery request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Identifier))
        {
            return new UserSecurityInfoDto(false, null, false, null, "Please provide a valid Username, Email, or Mobile number.");
        }

        // Matching the identifier to a user is handled by the shared lookup; this handler only
        // builds the result from what it returns.
        var user = await UserIdentifierLookup.FindAsync(_db, request.Identifier, cancellationToken);

        if (user is null)
        {
            return new UserSecurityInfoDto(false, null, false, null, "No account found matching this identifier.");
        }

        // A null, empty or whitespace-only question counts as absent, but the stored value is
        // still returned as it is.
        var hasQuestion = !string.IsNullOrWhiteSpace(user.SecurityQuestion);

        return new UserSecurityInfoDto(
            true,
            user.FullName,
            hasQuestion,
            user.SecurityQuestion
        );
    }
}
