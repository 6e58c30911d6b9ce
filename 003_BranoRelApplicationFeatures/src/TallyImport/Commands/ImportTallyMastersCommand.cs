using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.TallyImport.Commands;

/// <summary>
/// Imports Tally master data from a Tally backup file.
/// </summary>
/// <param name="CompanyId">The company the import is for.</param>
/// <param name="FilePath">Full file path to the Tally backup file on disk.</param>
/// <param name="LedgerOnly">When true, imports only Ledger (chart of accounts).</param>
public record ImportTallyMastersCommand(
    Guid CompanyId,
    string FilePath,
    bool? LedgerOnly = null
) : IRequest<TallyMastersImportResultDto>, ICompanyScopedRequest;


public class ImportTallyMastersCommandValidator : AbstractValidator<ImportTallyMastersCommand>
{
    public ImportTallyMastersCommandValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty, so a default-constructed command with no company
        // set fails validation.
        RuleFor(x => x.CompanyId).NotEmpty();
        // NotEmpty rejects null, empty and whitespace-only paths; whether the file exists is not
        // checked here.
        RuleFor(x => x.FilePath).NotEmpty();
    }
}
