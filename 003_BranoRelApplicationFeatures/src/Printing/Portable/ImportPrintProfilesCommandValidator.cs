/*
 * Checks an import request: a company id, file text that is not empty and has at most 40,000,000
 * characters, and for each decision an allowed action and a name length limit.
 */
using FluentValidation;

namespace BranoRel.Application.Features.Printing.Portable;

/// <summary>Validates a request to import printing profiles.</summary>
public class ImportPrintProfilesCommandValidator : AbstractValidator<ImportPrintProfilesCommand>
{
    public ImportPrintProfilesCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.FileText).NotEmpty().MaximumLength(40_000_000);

        RuleForEach(x => x.Decisions).ChildRules(d =>
        {
            // The comparison is exact, so "Copy" or a null action fails here.
            d.RuleFor(x => x.Action)
                .Must(a => a == "copy" || a == "replace" || a == "skip")
                .WithMessage("Choose copy, replace or skip.");
            d.RuleFor(x => x.Name).MaximumLength(200);
        });
    }
}
