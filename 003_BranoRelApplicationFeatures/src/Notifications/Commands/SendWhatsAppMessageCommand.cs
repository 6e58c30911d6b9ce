/*
 * Carries a text message request, with optional voucher and party ledger ids, and the result type
 * shared with the document-sending handler.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Notifications.Commands;

public record SendWhatsAppMessageCommand(
    Guid CompanyId,
    string RecipientPhone,
    string Message,
    Guid? VoucherId = null,
    Guid? PartyLedgerId = null
) : IRequest<SendWhatsAppMessageResultDto>, ICompanyScopedRequest;

/// <summary>
/// FormattedRecipientPhone is null only when the handler failed before normalizing the number.
/// </summary>
public record SendWhatsAppMessageResultDto(
    bool Success,
    string? ErrorMessage,
    string? FormattedRecipientPhone,
    string? MessageId = null,
    bool ViaTemplate = false);
