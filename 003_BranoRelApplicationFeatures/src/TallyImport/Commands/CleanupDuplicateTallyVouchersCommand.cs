/*
 * Defines a MediatR request for cleaning up duplicate Tally vouchers in one company, carrying a
 * dry-run flag, plus a FluentValidation validator that requires a company id.
 */
using FluentValidation;
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;

namespace BranoRel.Application.Features.TallyImport.Commands;

public record CleanupDuplicateTallyVouchersCommand(Guid CompanyId, bool DryRun)
    : IRequest<DuplicateVoucherCleanupResultDto>, ICompanyScopedRequest;

public class CleanupDuplicateTallyVouchersCommandValidator
    : AbstractValidator<CleanupDuplicateTallyVouchersCommand>
{
    public CleanupDuplicateTallyVouchersCommandValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty, so a defaulted CompanyId fails validation.
        RuleFor(x => x.CompanyId).NotEmpty();
    }
}
