namespace BranoRel.Application.Features.Notifications.Queries;

/// <summary>
/// Which messaging paths (SMS, WhatsApp API) are available for this company, each with an
/// optional note explaining its state.
/// </summary>
public record MessagingChannelsDto(
    bool SmsReady,
    string? SmsNote,
    bool WhatsAppApiReady,
    string? WhatsAppNote);
