using System.Text.Json;
using ElraTro.Desktop.Core.Settings;

namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// Persists per-document print profiles to the key-value settings store, one JSON entry
/// per document kind under <c>Print.Profile.&lt;document&gt;</c>.
/// </summary>
public static class PrintProfiles
{
    /// <summary>
    /// Compact output keeps each profile to a single settings value.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>Settings key for a document kind's profile.</summary>
    public static string Key(string document) => "Print.Profile." + document;

    /// <summary>Loads the saved profile, or the defaults when none has ever been saved.</summary>
    public static PrintProfile Load(ISettingsStore settings, string document)
    {
        // Store or JSON failures are swallowed here on purpose, so every failure path ends at the
        // defaults below.
        try
        {
            var raw = settings.Get<string>(Key(document), null);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                var p = JsonSerializer.Deserialize<PrintProfile>(raw, Json);
                // Stored JSON may carry a stale or different Document; the requested kind always
                // wins so the profile stays bound to its key.
                if (p is not null) return p with { Document = document };
            }
        }
        catch { /* corrupt/missing → fall back to defaults */ }

        // Reached for a missing, blank, null-deserialising or corrupt entry; a bad saved value
        // never stops printing.
        return PrintProfile.Default(document);
    }

    /// <summary>Persists a profile (clamping copies to 1-5).</summary>
    public static void Save(ISettingsStore settings, PrintProfile profile)
        => settings.Set(Key(profile.Document),
            JsonSerializer.Serialize(profile with { Copies = Math.Clamp(profile.Copies, 1, 5) }, Json));

    /// <summary>Maps a print category to its document kind; POS gets its own.</summary>
    public static string DocumentFor(string category, bool isPos = false) => isPos ? "POS" : category switch
    {
        "Sales" => "Sales",
        "PosInvoice" => "POS",
        "Purchase" or "PurchaseOrder" or "ReceiptNote" => "Purchase",
        "SalesOrder" => "Sales Order",
        "Quotation" => "Quotation",
        "DeliveryNote" => "Delivery Note",
        "CreditNote" => "Credit Note",
        "DebitNote" => "Debit Note",
        "Receipt" => "Receipt",
        "Payment" => "Payment",
        _ => "Journal / Other"
    };
}
