using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Companies.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Companies.Commands;

/// <summary>
/// Splits a company's books at a date into a NEW company whose books start at
/// <paramref name="SplitFromDate"/>, using <paramref name="RetainedEarningsLedgerName"/>
/// as the retained earnings ledger.
/// </summary>
/// <remarks>
/// SplitFromDate is the first day of the new year. BooksBeginningFrom defaults to SplitFromDate
/// when null. RetainedEarningsLedgerName is matched case-insensitively against the source ledgers,
/// and it also names the ledger created when none matches. CopyMasterPreferences controls whether
/// price lists and BOMs are copied.
/// </remarks>
public record SplitCompanyYearEndCommand(
    Guid SourceCompanyId,
    string NewCompanyName,
    DateOnly SplitFromDate,
    DateOnly? BooksBeginningFrom = null,
    string RetainedEarningsLedgerName = "Reserves & Surplus",
    bool CopyMasterPreferences = true)
    : IRequest<SplitCompanyYearEndResultDto>, ICompanyScopedRequest
{
    /// <summary>
    /// Explicit interface implementation: company-scoped handling sees the source company as the
    /// request's company, while the new company has no id yet and is identified only by name.
    /// </summary>
    Guid ICompanyScopedRequest.CompanyId => SourceCompanyId;
}

/// <summary>
/// The optional books-start date and ledger name are not validated here.
/// </summary>
public class SplitCompanyYearEndCommandValidator : AbstractValidator<SplitCompanyYearEndCommand>
{
    public SplitCompanyYearEndCommandValidator()
    {
        RuleFor(x => x.SourceCompanyId).NotEmpty();
        RuleFor(x => x.NewCompanyName).NotEmpty().MaximumLength(300);
        // NotEmpty rejects default(DateOnly), so a split date left unset fails validation.
        RuleFor(x => x.SplitFromDate).NotEmpty();
    }
}
