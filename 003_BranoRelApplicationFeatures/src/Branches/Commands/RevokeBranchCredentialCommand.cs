using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Branches.Commands;

/// <summary>
/// HQ Admin cuts a branch's access (lost / stolen machine, ex-employee). The device can no longer re-issue
/// a token; re-enrol it with a fresh one-time code to restore.
/// </summary>
public record RevokeBranchCredentialCommand(Guid CompanyId, Guid CredentialId, string? Reason) : IRequest<bool>, ICompanyScopedRequest;

public class RevokeBranchCredentialCommandHandler : IRequestHandler<RevokeBranchCredentialCommand, bool>
{
    private readonly IApplicationDbContext _db;

    public RevokeBranchCredentialCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<bool> Handle(RevokeBranchCredentialCommand request, CancellationToken cancellationToken)
    {
        // Filtering on the company makes another company's credential id come back as not found,
        // not revoked.
        var credential = await _db.BranchSyncCredentials
                             .FirstOrDefaultAsync(c => c.CompanyId == request.CompanyId && c.Id == request.CredentialId, cancellationToken)
                         ?? throw new NotFoundException(nameof(Domain.Entities.MultiBranch.BranchSyncCredential), request.CredentialId);

        // A blank or whitespace reason is stored as a default text, so a revoked row always
        // carries a reason.
        credential.Revoke(string.IsNullOrWhiteSpace(request.Reason) ? "Revoked at HQ" : request.Reason!.Trim());
        await _db.SaveChangesAsync(cancellationToken);
        return true;
    }
}
