/*
 * Sends a fixed test WhatsApp message to a given phone number on behalf of a company. The
 * validator requires a non-empty company id and phone number. The handler does not deliver
 * anything itself: it dispatches a SendWhatsAppMessageCommand through MediatR and returns that
 * command's result unchanged.
 */
using BranoRel.Application.Common.Interfaces;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Notifications.Commands;

public record TestWhatsAppConfigurationCommand(
    Guid CompanyId,
    string TestPhone
) : IRequest<SendWhatsAppMessageResultDto>, ICompanyScopedRequest;

public class TestWhatsAppConfigurationCommandValidator : AbstractValidator<TestWhatsAppConfigurationCommand>
{
    public TestWhatsAppConfigurationCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.TestPhone).NotEmpty().WithMessage("Test recipient phone number is required.");
    }
}

public class TestWhatsAppConfigurationCommandHandler : IRequestHandler<TestWhatsAppConfigurationCommand, SendWhatsAppMessageResultDto>
{
    private readonly ISender _sender;

    public TestWhatsAppConfigurationCommandHandler(ISender sender)
    {
        _sender = sender;
    }

    public async Task<SendWhatsAppMessageResultDto> Handle(TestWhatsAppConfigurationCommand request, CancellationToken ct)
    {
        var testMessage = "Hello from ConnectERP! Your WhatsApp Business Cloud API integration is verified and working properly.";

        // Dispatching through ISender lets the send command's own handler perform the delivery.
        // The two trailing arguments are passed as null.
        return await _sender.Send(new SendWhatsAppMessageCommand(
            request.CompanyId,
            request.TestPhone,
            testMessage,
            null,
            null
        ), ct);
    }
}
