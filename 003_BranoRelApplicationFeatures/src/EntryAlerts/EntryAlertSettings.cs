/*
 * Builds a company's entry-alert options from its stored JSON and two company fields, and bounds
 * the values before they are saved. For rebuilds the settings on every read. The set handler runs
 * Clean and then serializes with the shared Json options.
 */
using System.Text.Json;
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Features.EntryAlerts;

public sealed record EntryAlertSettings
{
    /// <summary>
    /// The property initializers supply the value when the JSON is absent or lacks a key.
    /// </summary>
    public bool PurchaseRateChange { get; init; }
    public decimal PurchaseRateChangePercent { get; init; }
    public bool PurchaseCheaperElsewhere { get; init; }
    public decimal PurchaseCheaperElsewherePercent { get; init; } = 2m;
    public bool PurchaseAboveMrp { get; init; }
    public bool PurchaseLowMargin { get; init; }
    public decimal PurchaseLowMarginPercent { get; init; } = 5m;
    public bool PurchaseDuplicateBill { get; init; } = true;
    public bool SaleBelowCost { get; init; }
    public bool SaleAboveMrp { get; init; }
    public bool SaleRateChange { get; init; }
    public decimal SaleRateChangePercent { get; init; } = 5m;
    public bool SaleHighDiscount { get; init; }
    public decimal SaleHighDiscountPercent { get; init; } = 10m;
    public bool SaleCreditLimit { get; init; } = true;
    public bool SaleOverdueBills { get; init; } = true;
    public int SaleOverdueDays { get; init; } = 30;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so saving and loading must
    /// share this instance.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static EntryAlertSettings For(Company c)
    {
        EntryAlertSettings saved;
        try
        {
            // A blank blob, or the JSON literal null, yields all defaults.
            saved = string.IsNullOrWhiteSpace(c.EntryAlertsJson)
                ? new EntryAlertSettings()
                : JsonSerializer.Deserialize<EntryAlertSettings>(c.EntryAlertsJson, Json) ?? new EntryAlertSettings();
        }
        catch (JsonException)
        {
            // Malformed JSON also falls back to defaults instead of failing the read.
            saved = new EntryAlertSettings();
        }
        // The company's own purchase-rate fields override whatever the blob holds for these two
        // values.
        return saved with
        {
            PurchaseRateChange = c.PurchaseRateAlertEnabled,
            PurchaseRateChangePercent = c.PurchaseRateAlertPercent
        };
    }

    public EntryAlertSettings Clean() => this with
    {
        PurchaseRateChangePercent = P(PurchaseRateChangePercent),
        PurchaseCheaperElsewherePercent = P(PurchaseCheaperElsewherePercent),
        PurchaseLowMarginPercent = P(PurchaseLowMarginPercent),
        SaleRateChangePercent = P(SaleRateChangePercent),
        SaleHighDiscountPercent = P(SaleHighDiscountPercent),
        SaleOverdueDays = Math.Clamp(SaleOverdueDays, 0, 3650)
    };

    /// <summary>
    /// Clamps to 0–100, then rounds to two places: 150 becomes 100, -3 becomes 0, and 12.345
    /// becomes 12.35.
    /// </summary>
    private static decimal P(decimal v) => Math.Round(Math.Clamp(v, 0m, 100m), 2, MidpointRounding.AwayFromZero);
}
