/*
 * Immutable records describing master data (units, messaging settings, stock groups, categories
 * and items), where items refer to their unit, group and category by string values.
 */
namespace BranoRel.Application.Features.BranchSync.Services;

public sealed record MasterUnit(string Symbol, string Name, int DecimalPlaces);
public sealed record MasterMessaging(
    string? SmsProviderName,
    string? SmsApiKey,
    string? SmsSenderId,
    string? WhatsappProviderName,
    string? WhatsappApiKey,
    string? WhatsappPhoneNumberId,
    bool WhatsappNotificationsEnabled)
{
    /// <summary>
    /// True when the SMS key is non-blank, or when both the WhatsApp key and phone number id are; a
    /// WhatsApp key alone gives false, and the enabled flag and other fields are ignored.
    /// </summary>
    public bool HasAny => !string.IsNullOrWhiteSpace(SmsApiKey) ||
                          (!string.IsNullOrWhiteSpace(WhatsappApiKey) && !string.IsNullOrWhiteSpace(WhatsappPhoneNumberId));
}
public sealed record MasterStockGroup(string Name, string? ParentName, string? Code = null);
public sealed record MasterStockCategory(string Name, string? ParentName, string? Code = null, string? ProductType = null);

public sealed record MasterStockItem(
    string Name,
    string? UnitSymbol,
    string? GroupName,
    string? PartNumber,
    string? Aliases,
    string? Barcode,
    string? HsnCode,
    decimal? GstRatePercent,
    decimal SalesRate,
    decimal PurchaseRate,
    bool IsActive,
    string? CategoryName = null);
