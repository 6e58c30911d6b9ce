/*
 * Validates the pairing request a branch backend sends: company id, branch code, six-digit code,
 * device identifier and label are all required, and each string has a length cap.
 */
using BranoRel.Application.Features.Branches.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Branches.Commands;

/// <summary>
/// A branch's backend exchanges the owner's 6-digit code for a pairing with the cloud.
/// </summary>
public record ClaimBranchEnrollmentCommand(
    Guid CompanyId,
    string BranchCode,
    string OtpCode,
    string DeviceIdentifier,
    string DeviceLabel) : IRequest<BranchEnrollmentResultDto>;

public class ClaimBranchEnrollmentCommandValidator : AbstractValidator<ClaimBranchEnrollmentCommand>
{
    public ClaimBranchEnrollmentCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.BranchCode).NotEmpty().MaximumLength(50);
        // The regex alone rejects inputs such as 12a456, and the custom message replaces only the
        // Matches rule's default message.
        RuleFor(x => x.OtpCode).NotEmpty().Length(6).Matches(@"^[0-9]{6}$").WithMessage("The enrolment code is 6 digits.");
        RuleFor(x => x.DeviceIdentifier).NotEmpty().MaximumLength(150);
        RuleFor(x => x.DeviceLabel).NotEmpty().MaximumLength(200);
    }
}
