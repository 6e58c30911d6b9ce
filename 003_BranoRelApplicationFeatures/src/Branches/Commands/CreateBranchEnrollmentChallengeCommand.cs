/*
 * Issues a new six-digit enrolment code for one branch of the requesting company. The branch is
 * looked up by both company and branch id and must be active. Any live, unclaimed challenges for
 * it are marked deleted, and a new 15-minute challenge is saved in the same save call. The code
 * comes back in the DTO with the branch details and expiry.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Branches.Dtos;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;

namespace BranoRel.Application.Features.Branches.Commands;

/// <summary>
/// Issue a one-time enrolment code for a specific BRANCH. The branch must be active.
/// Invalidates any pending challenges for this branch.
/// </summary>
public record CreateBranchEnrollmentChallengeCommand(Guid CompanyId, Guid BranchId) : IRequest<BranchEnrollmentChallengeDto>, ICompanyScopedRequest;

public class CreateBranchEnrollmentChallengeCommandHandler : IRequestHandler<CreateBranchEnrollmentChallengeCommand, BranchEnrollmentChallengeDto>
{
    /// <summary>Short lifetime — long enough to read aloud on a call, short enough to be safe.</summary>
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(15);
    private readonly IApplicationDbContext _db;
    public CreateBranchEnrollmentChallengeCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task<BranchEnrollmentChallengeDto> Handle(CreateBranchEnrollmentChallengeCommand request, CancellationToken ct)
    {
        // Filtering on CompanyId as well means a branch id from another company gives NotFound
        // rather than that branch.
        var branch = await _db.Branches.FirstOrDefaultAsync(b => b.CompanyId == request.CompanyId && b.Id == request.BranchId, ct)
                     ?? throw new NotFoundException("Branch", request.BranchId);
        if (!branch.IsActive)
            throw new FluentValidation.ValidationException("Cannot generate an enrolment code for an inactive or suspended branch. Activate it first.");

        // One pending code per branch.
        var now = DateTimeOffset.UtcNow;
        // Only unclaimed, unexpired challenges are flagged, so expired or claimed ones stay as
        // they are.
        var pending = await _db.BranchEnrollmentChallenges
            .Where(c => c.BranchId == branch.Id && !c.IsClaimed && c.ExpiresAtUtc > now)
            .ToListAsync(ct);
        foreach (var p in pending) p.IsDeleted = true;

        // The upper bound is exclusive, so values run from 100000 to 999999: always six digits,
        // matching the claim validator's pattern.
        var otpCode = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        var challenge = BranchEnrollmentChallenge.Create(request.CompanyId, request.BranchId, otpCode, CodeLifetime, 3);
        _db.BranchEnrollmentChallenges.Add(challenge);
        await _db.SaveChangesAsync(ct);

        // The caller reads the code from this response to hand it to the branch.
        return new BranchEnrollmentChallengeDto(challenge.Id, branch.Id, branch.BranchCode, branch.BranchName, otpCode, challenge.ExpiresAtUtc, challenge.MaxAttempts);
    }
}
