using BranoRel.Application.Common.Interfaces;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Notifications.Commands;

// Sends a document (PDF) on WhatsApp to a phone number, with an optional caption.
//
// PartyLedgerId is OPTIONAL, like SendSmsMessageCommand.
public record SendWhatsAppDocumentCommand(
    Guid CompanyId,
    string RecipientPhone,
    string FileName,
    string ContentBase64,
    string? Caption,
    Guid? VoucherId = null,
    Guid? PartyLedgerId = null) : IRequest<SendWhatsAppMessageResultDto>, ICompanyScopedRequest;

public class SendWhatsAppDocumentCommandValidator : AbstractValidator<SendWhatsAppDocumentCommand>
{
    // 15 MB ceiling for a document. The Base64 payload is checked as a STRING before being decoded,
    // so a too-large value is rejected by a quick length check.
    public const int MaxBytes = 15 * 1024 * 1024;

    public SendWhatsAppDocumentCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.RecipientPhone).NotEmpty().WithMessage("Recipient phone number is required.");
        RuleFor(x => x.FileName).NotEmpty().MaximumLength(200);
        // The null check in Must keeps a missing value reported only by NotEmpty, not also as too
        // large.
        RuleFor(x => x.ContentBase64).NotEmpty().WithMessage("There is no PDF to send.")
            .Must(b => b is null || b.Length <= MaxBytes + MaxBytes / 3 + 4)
            .WithMessage("The PDF is too large to send on WhatsApp (15 MB at most).");
        // A null caption passes, since the length rule ignores null.
        RuleFor(x => x.Caption).MaximumLength(1024).WithMessage("The message sent with a PDF can be at most 1024 characters.");
    }
}
