namespace BranoRel.Application.Features.CustomerSharing;

using System.Text.Json;

/// <summary>
/// The customer-sharing controls, stored per company in
/// Company.CustomerSharingJson. Every control except screenshot blocking
/// defaults ON, so sharing works out of the box; an administrator switches
/// off what a company should not expose.
///
/// Missing or unreadable stored values resolve to these defaults.
/// </summary>
public sealed class CustomerSharingSettings
{
    /// <summary>
    /// Whether the invoice PDF can be shared by link.
    /// </summary>
    public bool InvoicePdfLink { get; set; } = true;

    /// <summary>A party may download invoice PDFs from its portal.</summary>
    public bool PortalInvoiceDownload { get; set; } = true;

    /// <summary>A party may download its own statement.</summary>
    public bool PortalStatementDownload { get; set; } = true;

    /// <summary>A party may share invoices and statements from the portal.</summary>
    public bool PortalSharing { get; set; } = true;

    /// <summary>
    /// Asks the portal and shared links to resist screenshots and copying.
    /// A discouragement, not a guarantee — a client can always be
    /// photographed.
    /// </summary>
    public bool PortalBlockScreenshots { get; set; } = false;

    /// <summary>
    /// How many days a shared link lasts. Kept as a constant the Sent
    /// screen can display.
    /// </summary>
    public const int LinkDays = 7;

    /// <summary>
    /// Web defaults read property names case-insensitively and write them camelCased, so stored
    /// keys need not match the property casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Turns the stored value into settings; null, empty or whitespace input, a JSON null, or JSON
    /// that fails to parse all yield the defaults.
    /// </summary>
    public static CustomerSharingSettings Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new CustomerSharingSettings();

        try
        {
            return JsonSerializer.Deserialize<CustomerSharingSettings>(json, Json)
                   ?? new CustomerSharingSettings();
        }
        catch (JsonException)
        {
            // An unreadable value falls back to defaults rather than
            // failing a request.
            return new CustomerSharingSettings();
        }
    }

    /// <summary>
    /// LinkDays is a const, so it is never written here and never read back by Parse.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);
}
