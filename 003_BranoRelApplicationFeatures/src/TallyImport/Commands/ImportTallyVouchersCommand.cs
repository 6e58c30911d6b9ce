/*
 * Defines a MediatR request to import Tally vouchers from a file for one company, with an optional
 * audit date range and audit mode, plus a validator requiring both company and path.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.TallyImport.Commands;

public record ImportTallyVouchersCommand(
    Guid CompanyId,
    string FilePath,
    DateOnly? AuditFrom = null,
    DateOnly? AuditTo = null,
    TallyAuditMode Audit = TallyAuditMode.Off,
    bool? LedgerOnly = null) : IRequest<TallyVouchersImportResultDto>, ICompanyScopedRequest;

public class ImportTallyVouchersCommandValidator : AbstractValidator<ImportTallyVouchersCommand>
{
    public ImportTallyVouchersCommandValidator()
    {
        // NotEmpty rejects Guid.Empty here, and rejects null, empty or whitespace-only strings for
        // FilePath below.
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.FilePath).NotEmpty();
    }
}
