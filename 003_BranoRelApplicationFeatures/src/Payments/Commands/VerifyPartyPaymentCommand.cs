/*
 * Carries a Razorpay order id, payment id and signature, answered with a
 * PartyPaymentVerifyResultDto. The validator only requires each of the three strings to be
 * non-empty.
 */
using FluentValidation;
using BranoRel.Application.Features.Payments.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Payments.Commands;

public record VerifyPartyPaymentCommand(
    string RazorpayOrderId,
    string RazorpayPaymentId,
    string RazorpaySignature
) : IRequest<PartyPaymentVerifyResultDto>;

public class VerifyPartyPaymentCommandValidator : AbstractValidator<VerifyPartyPaymentCommand>
{
    public VerifyPartyPaymentCommandValidator()
    {
        RuleFor(x => x.RazorpayOrderId).NotEmpty();
        RuleFor(x => x.RazorpayPaymentId).NotEmpty();
        RuleFor(x => x.RazorpaySignature).NotEmpty();
    }
}
