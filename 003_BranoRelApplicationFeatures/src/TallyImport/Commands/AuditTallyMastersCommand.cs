/*
 * Defines the request to audit imported masters against a Tally export file, with Apply and
 * optional LedgerOnly flags. Its validator requires a company id and a path.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.TallyImport.Commands;

/// <summary>
/// Audits the imported masters against a Tally export file.
/// </summary>
public record AuditTallyMastersCommand(
    Guid CompanyId,
    string FilePath,
    bool Apply,
    bool? LedgerOnly = null) : IRequest<TallyMastersAuditDto>, ICompanyScopedRequest;

public class AuditTallyMastersCommandValidator : FluentValidation.AbstractValidator<AuditTallyMastersCommand>
{
    public AuditTallyMastersCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        // NotEmpty rejects a null, empty or whitespace path, but it doesn't check that the file
        // exists.
        RuleFor(x => x.FilePath).NotEmpty();
    }
}
