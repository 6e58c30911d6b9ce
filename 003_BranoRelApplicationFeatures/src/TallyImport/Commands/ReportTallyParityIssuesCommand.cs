/*
 * Defines a MediatR request that carries a company's reported reconciliation extras for a date
 * window, and the FluentValidation rules that bound it.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.TallyImport.Commands;

/// <summary>
/// Reports the reconciliation scan's findings for a company and date window.
/// </summary>
public record ReportTallyParityIssuesCommand(
    Guid CompanyId,
    DateOnly WindowFrom,
    DateOnly WindowTo,
    bool Authoritative,
    IReadOnlyList<TallyReportedExtraDto> Extras) : IRequest<TallyParityReportResultDto>, ICompanyScopedRequest;

public class ReportTallyParityIssuesCommandValidator : AbstractValidator<ReportTallyParityIssuesCommand>
{
    public ReportTallyParityIssuesCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        // Equal dates pass as a one-day window; a WindowTo before WindowFrom fails.
        RuleFor(x => x.WindowTo).GreaterThanOrEqualTo(x => x.WindowFrom);
        // The null guard in Must stops a null list from throwing, since NotNull failing does not
        // stop later rules by default; 5,000 items pass, 5,001 fail.
        RuleFor(x => x.Extras)
            .NotNull()
            .Must(e => e is null || e.Count <= 5000)
            .WithMessage("At most 5,000 vouchers can be reported at once.");
    }
}
