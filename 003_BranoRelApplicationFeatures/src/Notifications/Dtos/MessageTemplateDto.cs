/*
 * Immutable shape carrying one company's message template, as passed between application layers.
 */
namespace BranoRel.Application.Features.Notifications.Dtos;

public record MessageTemplateDto(
    Guid Id,
    Guid CompanyId,
    string Name,
    string Channel,
    string VoucherCategory,
    string TemplateText,
    bool IsDefault,
    DateTimeOffset CreatedAtUtc);
