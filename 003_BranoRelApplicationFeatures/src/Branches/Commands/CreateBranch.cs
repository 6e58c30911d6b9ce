using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Branches.Dtos;
using BranoRel.Application.Features.Branches.Queries;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Branches.Commands;

// -------- Command --------

public record CreateBranchCommand(
    Guid CompanyId,
    string BranchCode,
    string BranchName,
    string? Address = null,
    string? City = null,
    string? State = null,
    string? Pincode = null,
    string? PhoneNumber = null,
    string? Email = null,
    string? Gstin = null,
    bool IsHeadquarters = false,
    // Optional per-branch document number series. Operator-editable prefix/suffix
    // around the globally-managed numeric core. Leave null for inherit-from-HQ.
    string? NumberPrefix = null,
    string? NumberSuffix = null) : IRequest<BranchDto>, ICompanyScopedRequest;

// -------- Validator --------

public class CreateBranchCommandValidator : AbstractValidator<CreateBranchCommand>
{
    public CreateBranchCommandValidator()
    {
        // The Handle method trims BranchCode and calls ToUpperInvariant on it, so a null code must
        // be stopped here first.
        RuleFor(x => x.CompanyId).NotEmpty().WithMessage("CompanyId is required.");
        RuleFor(x => x.BranchCode).NotEmpty().MaximumLength(50).WithMessage("Branch code is required (max 50 chars).");
        RuleFor(x => x.BranchName).NotEmpty().MaximumLength(200).WithMessage("Branch name is required (max 200 chars).");
    }
}

// -------- Handler --------

public class CreateBranchCommandHandler : IRequestHandler<CreateBranchCommand, BranchDto>
{
    private readonly IApplicationDbContext _db;
    // Licence branch cap (null/unwired = unlimited).
    private readonly ILicenseGuard? _license;

    public CreateBranchCommandHandler(IApplicationDbContext db, ILicenseGuard? license = null)
    {
        _db = db;
        _license = license;
    }

    public async Task<BranchDto> Handle(CreateBranchCommand request, CancellationToken cancellationToken)
    {
        // The unique index is (CompanyId, BranchCode) — it does NOT filter by IsDeleted.
        // Soft-deleted rows keep their code, so re-creating a deleted branch's code would
        // hit the index with a raw 500. Check all rows and return a clean Conflict instead.
        var code = request.BranchCode.Trim().ToUpperInvariant();
        // This query does not filter by IsDeleted, so a code held by a soft-deleted branch still
        // counts as taken and yields a Conflict.
        var codeExists = await _db.Branches.AnyAsync(
            b => b.CompanyId == request.CompanyId && b.BranchCode == code, cancellationToken);
        if (codeExists)
            throw new ConflictException($"A branch with code '{code}' already exists for this company.");

        // A new satellite branch counts toward the licence branch cap (HO excluded).
        if (!request.IsHeadquarters)
            await BranchLicenseLimit.EnsureCanAddAsync(_db, _license, request.CompanyId, null, cancellationToken);

        // The untrimmed request.BranchCode is passed here, while the duplicate check and the
        // series check use the trimmed, upper-cased code.
        var branch = Branch.Create(
            request.CompanyId, request.BranchCode, request.BranchName,
            request.Address, request.City, request.State, request.Pincode,
            request.PhoneNumber, request.Email, request.Gstin, request.IsHeadquarters);

        // If the caller supplied an override, validate + persist it. Otherwise leave
        // null so the value inherits from HQ (or the code default if no HQ override).
        if (request.NumberPrefix is not null || request.NumberSuffix is not null)
        {
            // Validation runs before SaveChanges, so a bad or duplicate series throws and nothing
            // is persisted. branchId is null because the new branch has no row yet.
            await BranchNumberSeriesCheck.EnsureValidAndUniqueAsync(
                _db, request.CompanyId, branchId: null,
                branchCode: code, isHeadquarters: request.IsHeadquarters,
                request.NumberPrefix, request.NumberSuffix, cancellationToken,
                branchGstin: request.Gstin);
            // The raw override is stored, not the effective series, so a null part keeps
            // inheriting later changes to the HQ value.
            branch.SetNumberSeries(request.NumberPrefix, request.NumberSuffix);
        }
        else
        {
            // No per-branch override — but the INHERITED series (from company HQ or the
            // GSTIN-code default) must still be validated: a GSTIN-derived series can
            // carry characters outside the allowed set. Resolve-and-check here so a
            // bad derived value fails preflight, not a printed document.
            var (effPrefix, effSuffix) = branch.EffectiveNumberSeries;
            // This runs even when no override is given, so a derived series is checked before the
            // branch is saved.
            await BranchNumberSeriesCheck.EnsureValidAndUniqueAsync(
                _db, request.CompanyId, branchId: null,
                branchCode: code, isHeadquarters: request.IsHeadquarters,
                effPrefix, effSuffix, cancellationToken,
                branchGstin: request.Gstin);
        }

        // This is reached only after the code, licence and series checks have passed, so a
        // rejected request leaves no row behind.
        _db.Branches.Add(branch);
        await _db.SaveChangesAsync(cancellationToken);

        return new BranchDto(
            branch.Id, branch.CompanyId, branch.BranchCode, branch.BranchName,
            branch.Address, branch.City, branch.State, branch.Pincode,
            branch.PhoneNumber, branch.Email, branch.Gstin,
            branch.IsHeadquarters, branch.IsActive,
            // Mirror FromEntity — omitting these default a live/activated branch to "unactivated/disabled".
            branch.ActivationStatus, branch.LastSyncAtUtc, branch.SyncSchemaVersion, branch.InstallationId,
            // AttachedDevicesCount is a runtime aggregate, not a persisted property. A freshly
            // created branch has, by definition, no attached devices yet — pass 0 explicitly
            // rather than relying on the record's default parameter value.
            SiteCount: 0,
            // Effective (resolved) number series — same fallback the print layer uses,
            // so the FE always displays the actual series in effect, not the raw override.
            NumberPrefix: branch.EffectiveNumberSeries.Prefix,
            NumberSuffix: branch.EffectiveNumberSeries.Suffix);
    }
}
