/*
 * Defines the parity-audit apply command, scoped to one company and carrying voucher IDs, Tally
 * GUIDs and a manual-inclusion flag.
 */
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using FluentValidation;

namespace BranoRel.Application.Features.TallyImport.Commands;

public record ApplyTallyParityAuditCommand(
    Guid CompanyId,
    IReadOnlyList<Guid> VoucherIds,
    IReadOnlyList<string> TallyGuids,
    bool IncludeManual) : IRequest<TallyParityApplyResultDto>, ICompanyScopedRequest;

public class ApplyTallyParityAuditCommandValidator : AbstractValidator<ApplyTallyParityAuditCommand>
{
    public ApplyTallyParityAuditCommandValidator()
    {
        // Only the company is validated here; empty ID lists are still accepted.
        RuleFor(x => x.CompanyId).NotEmpty();
    }
}
