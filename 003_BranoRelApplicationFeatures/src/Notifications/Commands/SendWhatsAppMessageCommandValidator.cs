/*
 * Declares FluentValidation rules for SendWhatsAppMessageCommand, requiring a non-empty company
 * id, recipient phone and message text.
 */
using FluentValidation;

namespace BranoRel.Application.Features.Notifications.Commands;

public class SendWhatsAppMessageCommandValidator : AbstractValidator<SendWhatsAppMessageCommand>
{
    public SendWhatsAppMessageCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.RecipientPhone).NotEmpty().WithMessage("Recipient phone number is required.");
        RuleFor(x => x.Message).NotEmpty().WithMessage("Message text is required.");
    }
}
