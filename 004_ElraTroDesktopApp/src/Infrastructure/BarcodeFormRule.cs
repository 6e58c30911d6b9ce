using System.Net.Http;
using ElraTro.Desktop.Client;
using BranoRel.Application.Features.Inventory.Barcodes;

namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>
/// Tells the forms whether their barcode box is something the user types.
/// <para>
/// When the company generates barcodes automatically, the server fills the barcode in at save, so the box
/// is locked and a hint explains why.
/// </para>
/// </summary>
public sealed record BarcodeFormRule(bool Known, bool Auto, string Describe)
{
    /// <summary>
    /// No rule has been read from the server, for example while offline. The box stays editable.
    /// </summary>
    public static BarcodeFormRule Unknown { get; } = new(false, false, string.Empty);

    /// <summary>True when the user types the barcode, false when it is generated automatically.</summary>
    public bool Editable => !Auto;

    /// <summary>
    /// Whether Generate may be pressed: always when barcodes are typed by hand, and with automatic generation
    /// only while editing a record that has no barcode yet.
    /// </summary>
    public bool CanGenerate(bool editing, string currentBarcode)
        => !Auto || (editing && string.IsNullOrWhiteSpace(currentBarcode));

    /// <summary>What to say next to the box.</summary>
    /// <param name="editing">Whether the form is editing an existing record.</param>
    /// <param name="currentBarcode">The value currently in the box, used only while editing.</param>
    public string Hint(bool editing, string currentBarcode)
    {
        // Manual entry, and any rule that could not be read, show no hint.
        if (Auto)
        {
            // While editing, Generate still works when the barcode is blank, so say so.
            if (editing)
            {
                return string.IsNullOrWhiteSpace(currentBarcode)
                    ? "No barcode yet - press Generate to give it one"
                    : "Locked - barcodes are generated automatically";
            }

            return "Generated automatically on save - " + Describe;
        }

        return string.Empty;
    }

    /// <summary>
    /// One call instead of every form restating the request. Unknown means offline or the endpoint is
    /// absent, so the box stays editable.
    /// </summary>
    public static async Task<BarcodeFormRule> LoadAsync(HttpClient http, Guid companyId)
    {
        // Without a company there is nothing to ask for, so no request is made.
        if (companyId == Guid.Empty)
            return Unknown;

        try
        {
            var settings = await ErpApi.GetAsync<BarcodeGenerationSettingsDto>(http,
                $"api/v1/companies/{companyId}/barcode-generation/settings");
            // A branch is never auto, even when the company turns automatic generation on.
            // Describe becomes the symbology and strategy joined by a comma, for the hint.
            return new BarcodeFormRule(
                Known: true,
                Auto: settings.AutoGenerateOnCreate && !settings.IsBranch,
                Describe: $"{settings.Symbology}, {settings.Strategy}");
        }
        catch
        {
            // Any failure, whether offline, a missing endpoint or a bad reply, gives Unknown, so
            // the box stays editable rather than locked.
            return Unknown;
        }
    }
}
