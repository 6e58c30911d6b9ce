/*
 * Creates a numbered master data package for a company and returns it as a DTO. The validator
 * accepts a payload only if it deserializes to a master package with a schema of at least 1 and a
 * positive total count. The handler gives the package the company's highest package number plus
 * one and hashes the payload for its checksum. It adds the entity, looks up the name of the
 * optional target branch, then saves once and returns the DTO with two zero counts.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Application.Features.MasterDistribution.Dtos;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MasterDistribution.Commands;

public record CreateMasterPackageCommand(
    Guid CompanyId,
    string Title,
    string PayloadJson,
    Guid? TargetBranchId = null) : IRequest<MasterDistributionPackageDto>, ICompanyScopedRequest;

public class CreateMasterPackageCommandValidator : AbstractValidator<CreateMasterPackageCommand>
{
    public CreateMasterPackageCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Title).NotEmpty().MaximumLength(250);
        RuleFor(x => x.PayloadJson)
            .NotEmpty()
            .Must(BeAMasterPackage)
            .WithMessage("The package must be master data in the ElraTro master package format (use 'Build from HQ masters').");
    }

    private static bool BeAMasterPackage(string json)
    {
        // Any exception thrown while deserializing makes the payload invalid rather than failing
        // the request. A parsed payload with schema 1 but a total count of 0 is also rejected.
        try
        {
            MasterPackagePayload? p = SyncJson.Deserialize<MasterPackagePayload>(json);
            return p is not null && p.Schema >= 1 && p.TotalCount > 0;
        }
        catch
        {
            return false;
        }
    }
}

public class CreateMasterPackageCommandHandler : IRequestHandler<CreateMasterPackageCommand, MasterDistributionPackageDto>
{
    private readonly IApplicationDbContext _db;
    public CreateMasterPackageCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<MasterDistributionPackageDto> Handle(CreateMasterPackageCommand request, CancellationToken cancellationToken)
    {
        // The cast to long? makes MaxAsync return null instead of throwing when the company has no
        // packages, so the first package gets number 1. Numbering is per company: if the highest
        // existing number is 7, the new package is 8.
        var last = await _db.MasterDistributionPackages
            .Where(p => p.CompanyId == request.CompanyId)
            .MaxAsync(p => (long?)p.PackageNumber, cancellationToken) ?? 0;
        var next = last + 1;

        var checksum = SyncJson.Sha256(request.PayloadJson);
        var package = MasterDistributionPackage.Create(
            request.CompanyId, next, request.Title, request.PayloadJson, checksum, request.TargetBranchId);

        _db.MasterDistributionPackages.Add(package);

        string? targetBranchName = null;
        if (request.TargetBranchId.HasValue)
        {
            // The lookup is limited to the request's company, so a branch id from another company
            // throws NotFoundException. This happens before SaveChangesAsync, so the package added
            // above is not saved.
            Branch branch = await _db.Branches.FirstOrDefaultAsync(
                b => b.CompanyId == request.CompanyId && b.Id == request.TargetBranchId.Value, cancellationToken)
                ?? throw new NotFoundException(nameof(Branch), request.TargetBranchId.Value);
            targetBranchName = branch.BranchName;
        }

        await _db.SaveChangesAsync(cancellationToken);

        return new MasterDistributionPackageDto(
            package.Id, package.CompanyId, package.PackageNumber, package.TargetBranchId, targetBranchName,
            package.Title, package.Status, package.PublishedAtUtc, package.ChecksumSha256,
            0, 0, package.CreatedAtUtc);
    }
}
