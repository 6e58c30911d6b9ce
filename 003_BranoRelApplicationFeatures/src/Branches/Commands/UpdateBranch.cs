using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Branches.Dtos;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Branches.Commands;

// Branch Code is immutable (it is the sync identity key), so it is not part of the update.

public record UpdateBranchCommand(
    Guid CompanyId,
    Guid BranchId,
    string BranchName,
    string? Address = null,
    string? City = null,
    string? State = null,
    string? Pincode = null,
    string? PhoneNumber = null,
    string? Email = null,
    string? Gstin = null,
    // Per-branch document number series override. Leave null to inherit HO's.
    string? NumberPrefix = null,
    string? NumberSuffix = null) : IRequest<BranchDto>, ICompanyScopedRequest;

public class UpdateBranchCommandValidator : AbstractValidator<UpdateBranchCommand>
{
    /// <summary>
    /// There are no rules for the number series here; the update path must run its own series check
    /// if it needs one.
    /// </summary>
    public UpdateBranchCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        // BranchId selects the row to update. BranchCode cannot be changed, so the duplicate-code
        // check used on create is not needed here.
        RuleFor(x => x.BranchId).NotEmpty();
        RuleFor(x => x.BranchName).NotEmpty().MaximumLength(200);
    }
}
