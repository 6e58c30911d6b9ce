using BranoRel.Application.Common.Interfaces;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Compliance.Commands;

/// <summary>
/// Marks the company's <c>EWayBillRecord</c> (by record id) as CANCELLED with a reason.
/// </summary>
public record CancelEWayBillRecordCommand(Guid CompanyId, Guid RecordId, string Reason)
    : IRequest<Unit>, ICompanyScopedRequest;

/// <summary>
/// Validation for <see cref="CancelEWayBillRecordCommand"/>.
/// </summary>
public class CancelEWayBillRecordCommandValidator : AbstractValidator<CancelEWayBillRecordCommand>
{
    public CancelEWayBillRecordCommandValidator()
    {
        // Guid.Empty fails NotEmpty, so an unset id is rejected before any database query.
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.RecordId).NotEmpty();
        // A whitespace-only reason also fails NotEmpty, so the cancelled record always keeps a
        // readable reason.
        RuleFor(x => x.Reason).NotEmpty().WithMessage("A cancellation reason is required.");
    }
}
