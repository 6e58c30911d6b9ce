using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Branches.Dtos;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Branches.Commands;

/// <summary>
/// Anonymous first-boot endpoint. The branch PC trades its one-time enrolment code
/// for permanent synchronisation credentials bound to this branch's company / branch —
/// the operator never enters those GUIDs directly.
/// </summary>
public class ClaimBranchEnrollmentCommandHandler : IRequestHandler<ClaimBranchEnrollmentCommand, BranchEnrollmentResultDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IPasswordHasher _passwordHasher;

    public ClaimBranchEnrollmentCommandHandler(IApplicationDbContext db, IPasswordHasher passwordHasher)
    {
        _db = db;
        _passwordHasher = passwordHasher;
    }

    public async Task<BranchEnrollmentResultDto> Handle(ClaimBranchEnrollmentCommand request, CancellationToken cancellationToken)
    {
        // The code is trimmed and upper-cased before lookup, so " br01 " and "BR01" find the same
        // branch.
        var branchCode = request.BranchCode.Trim().ToUpperInvariant();
        var branch = await _db.Branches
            .FirstOrDefaultAsync(b => b.CompanyId == request.CompanyId && b.BranchCode == branchCode, cancellationToken);
        if (branch is null)
            throw new ValidationException("No valid enrolment code for this branch. Ask HQ to generate a new code (Branches > Enrol device).");
        if (!branch.IsActive)
            throw new ValidationException($"Branch '{branch.BranchName}' is {branch.ActivationStatus} at HQ and cannot enrol devices.");

        var nowUtc = DateTimeOffset.UtcNow;
        // Only the newest unclaimed, unexpired challenge is checked, so an older code stops
        // working once HQ generates a newer one.
        var challenge = await _db.BranchEnrollmentChallenges
            .Where(c => c.BranchId == branch.Id && !c.IsClaimed && c.ExpiresAtUtc > nowUtc)
            .OrderByDescending(c => c.CreatedAtUtc)
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new ValidationException("No valid enrolment code for this branch. Ask HQ to generate a new code (Branches > Enrol device).");

        // The challenge is claimed in memory here but persisted only by the SaveChangesAsync
        // below, together with the credential and deliveries, so a failure before that leaves the
        // code unclaimed.
        if (!challenge.VerifyAndClaim(request.OtpCode, request.DeviceIdentifier, nowUtc, out var failureReason))
        {
            // Failed attempts are saved before the throw, so whatever VerifyAndClaim recorded on
            // the challenge is kept even though the request fails.
            await _db.SaveChangesAsync(cancellationToken);
            throw new ValidationException(failureReason!);
        }

        // Issue this device its own sync credential. A second device simply adds another
        // row (many-to-one).
        var installSecret = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        var credential = BranchSyncCredential.Create(request.CompanyId, branch.Id, request.DeviceIdentifier,
            request.DeviceLabel, _passwordHasher.Hash(installSecret));
        _db.BranchSyncCredentials.Add(credential);
        // The credential Id is bound to the branch before any save, so it must already be assigned
        // by Create.
        branch.BindInstallation(credential.Id);

        // "Sync later" capture: this device may have been skipped by a master push that fired while
        // it was unreachable. First-contact is the natural recovery point — capture every published
        // master package (company-wide or targeted at this branch) that this branch hasn't been
        // delivered yet.
        var published = await _db.MasterDistributionPackages
            .Where(p => p.CompanyId == request.CompanyId && p.Status == MasterPackageStatus.Published &&
                        (p.TargetBranchId == null || p.TargetBranchId == branch.Id))
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);

        // Deliveries that already exist for this branch are skipped, so enrolling a second device
        // never queues a package twice.
        var existingPackageIds = await _db.MasterBranchDeliveries
            .Where(d => d.BranchId == branch.Id && published.Contains(d.PackageId))
            .Select(d => d.PackageId)
            .ToListAsync(cancellationToken);

        foreach (var packageId in published.Except(existingPackageIds))
            _db.MasterBranchDeliveries.Add(MasterBranchDelivery.Create(request.CompanyId, packageId, branch.Id));

        await _db.SaveChangesAsync(cancellationToken);

        // The company name is display-only, so a missing company row falls back to "HQ" instead of
        // failing the enrolment.
        var companyName = await _db.Companies
            .Where(c => c.Id == request.CompanyId)
            .Select(c => c.Name)
            .FirstOrDefaultAsync(cancellationToken) ?? "HQ";

        // The plain install secret appears only in this result; only its hash is stored, so it
        // cannot be shown again later.
        return new BranchEnrollmentResultDto(
            request.CompanyId, companyName,
            branch.Id, branch.BranchCode, branch.BranchName,
            credential.Id, installSecret, credential.DeviceIdentifier, credential.DeviceLabel,
            branch.EffectiveNumberSeries.Prefix, branch.EffectiveNumberSeries.Suffix);
    }
}
