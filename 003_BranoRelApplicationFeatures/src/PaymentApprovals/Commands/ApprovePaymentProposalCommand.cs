/*
 * Carries a request to approve one payment proposal in a company, answered with the proposal's
 * DTO; the validator requires both identifiers and leaves the optional remarks unchecked.
 */
using MediatR;
using FluentValidation;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PaymentApprovals.Dtos;
using BranoRel.Application.Features.PaymentApprovals.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Payments;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PaymentApprovals.Commands;

public record ApprovePaymentProposalCommand(
    Guid CompanyId,
    Guid ProposalId,
    string? Remarks
) : IRequest<PaymentProposalDto>, ICompanyScopedRequest;

public class ApprovePaymentProposalCommandValidator : AbstractValidator<ApprovePaymentProposalCommand>
{
    public ApprovePaymentProposalCommandValidator()
    {
        // NotEmpty rejects Guid.Empty, the default value of an unset id.
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.ProposalId).NotEmpty();
    }
}
