using BranoRel.Application.Common.Interfaces;
using MediatR;
using FluentValidation;

namespace BranoRel.Application.Features.BankReconciliation;

// A browser spreadsheet is read into rows client-side - parsing CSV/XML text
// server-side would need a new dependency, and the existing import wizard
// already does exactly this. Rows are capped per request.
public record ImportBankStatementCommand(
    Guid CompanyId,
    string FileName,
    IReadOnlyList<BankLineInput> Lines,
    Guid? BankLedgerId
) : IRequest<ImportBankStatementResult>, ICompanyScopedRequest;

/// <summary>
/// Checks the row count only; individual lines are not validated here.
/// </summary>
public class ImportBankStatementCommandValidator : AbstractValidator<ImportBankStatementCommand>
{
    public const int MaxRows = 20000;

    public ImportBankStatementCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        // A null list fails NotNull, and the null guards in the Must rules keep those rules from
        // throwing on it. An empty list and one over MaxRows each give their own message.
        RuleFor(x => x.Lines).NotNull()
            .Must(l => l != null && l.Count > 0).WithMessage("The statement has no rows to import.")
            .Must(l => l == null || l.Count <= MaxRows).WithMessage($"A statement can hold at most {MaxRows:N0} rows; split the file and import it in parts.");
    }
}
