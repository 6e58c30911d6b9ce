namespace BranoRel.Application.Features.Companies.Dtos;

/// <summary>
/// Companies module — companies, fiscal years (financial years).
/// 
/// Secret masking convention: any credential column (*ApiSecret*, *Password*, *PaymentGatewayKeySecret*,
/// *GspApi*) returns with every character replaced by '•' except the last four, so the SPA can
/// detect "no change" on save without exposing the actual value. Empty secrets return as null.
/// </summary>
public static class CompanyDtoExtensions
{
    /// <summary>
    /// Keeps only the last four characters visible, e.g. a 10-character secret becomes six '•' plus
    /// its final four. A secret of four or fewer characters is fully masked, so none of it leaks.
    /// Null and empty both return null, so the screen cannot tell them apart.
    /// </summary>
    private static string? Mask(string? secret)
        => string.IsNullOrEmpty(secret) ? null : (secret.Length > 4 ? new string('•', secret.Length - 4) + secret[^4..] : new string('•', secret.Length));

    /// <summary>
    /// For round-trip Edit flows: produce a copy with all secret fields replaced by masked placeholders.
    /// </summary>
    public static CompanyDto WithMaskedSecrets(this CompanyDto dto) => dto with
    {
        GspApiKey = Mask(dto.GspApiKey),
        GspApiSecret = Mask(dto.GspApiSecret),
        EInvoicePassword = Mask(dto.EInvoicePassword),
        EWayBillPassword = Mask(dto.EWayBillPassword),
        SmsApiKey = Mask(dto.SmsApiKey),
        WhatsappApiKey = Mask(dto.WhatsappApiKey),
        PaymentGatewayKeySecret = Mask(dto.PaymentGatewayKeySecret),
        PaymentGatewayWebhookSecret = Mask(dto.PaymentGatewayWebhookSecret)
    };
}
