using BranoRel.Application.Common.Interfaces;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Compliance.Commands;

/// <summary>
/// Marks the company's <c>EInvoiceRecord</c> for a voucher as CANCELLED with a reason.
/// </summary>
public record CancelEInvoiceRecordCommand(Guid CompanyId, Guid VoucherId, string Reason)
    : IRequest<Unit>, ICompanyScopedRequest;

/// <summary>
/// Validation for <see cref="CancelEInvoiceRecordCommand"/>.
/// </summary>
public class CancelEInvoiceRecordCommandValidator : AbstractValidator<CancelEInvoiceRecordCommand>
{
    public CancelEInvoiceRecordCommandValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty, so the company-scoped lookup never runs against
        // an all-zero id.
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.VoucherId).NotEmpty();
        // A whitespace-only reason also fails NotEmpty, so the record always carries a readable
        // reason.
        RuleFor(x => x.Reason).NotEmpty().WithMessage("A cancellation reason is required.");
    }
}
