/*
 * Exchanges a branch device's credential id and secret for an access token. The validator requires
 * both ids and a secret of at most 200 characters. The handler then loads the credential by id and
 * company and verifies the secret against its stored hash. It checks that the credential and its
 * branch are both active, generates a token pair limited to that one company with only the
 * "Branches.Sync" permission, and stamps the credential with the current time. It returns the
 * access token with the branch's identity, number series and policy.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Branches.Dtos;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Branches.Commands;

/// <summary>Exchange the branch's long-lived credential (its activation secret) for a short-lived Branch JWT.</summary>
public record IssueBranchTokenCommand(Guid CompanyId, Guid CredentialId, string Secret, string? IpAddress = null)
    : IRequest<BranchTokenDto>;

public class IssueBranchTokenCommandValidator : AbstractValidator<IssueBranchTokenCommand>
{
    public IssueBranchTokenCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.CredentialId).NotEmpty();
        RuleFor(x => x.Secret).NotEmpty().MaximumLength(200);
    }
}

public class IssueBranchTokenCommandHandler : IRequestHandler<IssueBranchTokenCommand, BranchTokenDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IPasswordHasher _passwordHasher;
    private readonly ITokenService _tokenService;

    public IssueBranchTokenCommandHandler(IApplicationDbContext db, IPasswordHasher passwordHasher, ITokenService tokenService)
    {
        _db = db;
        _passwordHasher = passwordHasher;
        _tokenService = tokenService;
    }

    public async Task<BranchTokenDto> Handle(IssueBranchTokenCommand request, CancellationToken cancellationToken)
    {
        // No tenant filter yet - the caller has no bearer token until this call succeeds. Authenticate explicitly.
        var credential = await _db.BranchSyncCredentials
                         .FirstOrDefaultAsync(c => c.Id == request.CredentialId && c.CompanyId == request.CompanyId, cancellationToken);

        // An unknown credential and a wrong secret throw the same exception and message, so the
        // caller cannot tell whether the id or the secret was wrong.
        if (credential is null || !_passwordHasher.Verify(request.Secret, credential.HashedSecret))
            throw new CredentialRejectedException(
                "Branch credential not recognised. Enrol this Sync Center again with a new code from HQ.", "BRANCH_CREDENTIAL_UNKNOWN");
        // The revocation check runs only after the secret has verified, so the revocation reason
        // is shown only to a caller holding the correct secret.
        if (!credential.IsActive)
            throw new ForbiddenException(
                "This branch device was revoked at HQ" + (string.IsNullOrWhiteSpace(credential.RevocationReason) ? "." : ": " + credential.RevocationReason + ".") +
                " Enrol it again with a new code from HQ.", "BRANCH_DEVICE_REVOKED");

        var branch = await _db.Branches.FirstOrDefaultAsync(b => b.Id == credential.BranchId, cancellationToken)
                     ?? throw new ForbiddenException("The branch for this device no longer exists at HQ.", "BRANCH_MISSING");
        // Both conditions must hold: a branch with IsActive true is still refused if its
        // ActivationStatus is anything other than Active.
        if (!branch.IsActive || branch.ActivationStatus != BranchActivationStatus.Active)
            throw new ForbiddenException(
                $"Branch {branch.BranchCode} is {branch.ActivationStatus} at HQ - sync is paused until HQ re-activates it.", "BRANCH_INACTIVE");

        var pair = _tokenService.GenerateTokenPair(
            credential.Id, branch.BranchCode.ToLowerInvariant() + "@branch.elratro",
            new[] { "Branches.Sync" },
            request.CompanyId, new[] { request.CompanyId },
            hasAllCompanyAccess: false, deviceInfo: credential.DeviceIdentifier, ipAddress: request.IpAddress);

        // Touch and the save happen after the token is generated; if saving fails, the exception
        // propagates and the token is never returned.
        credential.Touch(DateTimeOffset.UtcNow);
        await _db.SaveChangesAsync(cancellationToken);

        // The branch's effective prefix and suffix are passed back in the DTO alongside its policy
        // JSON.
        var (prefix, suffix) = branch.EffectiveNumberSeries;

        return new BranchTokenDto(pair.AccessToken, pair.AccessTokenExpiresAtUtc,
            request.CompanyId, branch.Id, branch.BranchCode, branch.BranchName, prefix, suffix, branch.PolicyJson);
    }
}
