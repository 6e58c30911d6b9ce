using BranoRel.Application.Common.Interfaces;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Compliance.Commands;

/// <summary>
/// Request an OTP at the government portal for GSTR filing,
/// through the IGspClient abstraction.
/// </summary>
public record RequestGstrOtpCommand(Guid CompanyId) : IRequest<Unit>, ICompanyScopedRequest;

/// <summary>
/// Validation for <see cref="RequestGstrOtpCommand"/>.
/// </summary>
public class RequestGstrOtpCommandValidator : AbstractValidator<RequestGstrOtpCommand>
{
    public RequestGstrOtpCommandValidator()
    {
        // Guid.Empty fails NotEmpty, so the company lookup never runs for an unset id.
        RuleFor(x => x.CompanyId).NotEmpty();
    }
}
