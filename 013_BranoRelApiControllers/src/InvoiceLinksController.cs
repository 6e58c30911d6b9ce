/*
 * Declares records for an invoice-link request carrying a base64 file, the link's status, and its
 * URL with expiry.
 */
namespace BranoRel.Api.Controllers;

public record CreateInvoiceLinkRequest(Guid VoucherId, string FileName, string ContentBase64);

public record InvoiceLinkStatusDto(bool Available, bool Enabled, int Days, string? Reason);

public record InvoiceLinkDto(string Url, DateTimeOffset ExpiresAt);
