/*
 * Reads and saves a company's entry-alert settings and asks the server which alerts a voucher
 * would raise. Each call checks the status through ErpApi.EnsureSuccessAsync before reading the
 * body via ErpJson, and a null body is replaced by a usable value rather than returned as null.
 */
using System.Net.Http.Json;
using BranoRel.Application.Features.EntryAlerts;

namespace ElraTro.Desktop.Client.Apis;

/// <summary>
/// Extension methods on IElraTroClient for a company's entry alerts; every call goes through the
/// client's shared HttpClient.
/// </summary>
public static class EntryAlertsApi
{
    /// <summary>
    /// All three endpoints share this prefix, for example
    /// api/v1/companies/{companyId}/entry-alerts/settings.
    /// </summary>
    private static string Base(Guid companyId) => $"api/v1/companies/{companyId}/entry-alerts";

    public static async Task<EntryAlertSettings> GetSettingsAsync(this IElraTroClient c, Guid companyId,
        CancellationToken ct = default)
    {
        var resp = await c.HttpClient.GetAsync($"{Base(companyId)}/settings", ct);
        await ErpApi.EnsureSuccessAsync(resp, "Could not read the alert settings", ct);
        // A null body yields a freshly constructed EntryAlertSettings, so callers never get null.
        return await ErpJson.ReadErpJsonAsync<EntryAlertSettings>(resp.Content, ct)
               ?? new EntryAlertSettings();
    }

    public static async Task<EntryAlertSettings> SetSettingsAsync(this IElraTroClient c, Guid companyId,
        EntryAlertSettings settings, CancellationToken ct = default)
    {
        var resp = await ErpJson.PutAsErpJsonAsync<EntryAlertSettings>(
            c.HttpClient, $"{Base(companyId)}/settings", settings, ct);
        await ErpApi.EnsureSuccessAsync(resp, "Could not save the alert settings", ct);
        // If the server sends nothing back, the settings that were sent are returned instead.
        return await ErpJson.ReadErpJsonAsync<EntryAlertSettings>(resp.Content, ct) ?? settings;
    }

    /// <summary>Preview the alerts for a voucher before it is saved.</summary>
    public static async Task<IReadOnlyList<EntryAlert>> CheckAsync(this IElraTroClient c, Guid companyId,
        string side, Guid? partyLedgerId, DateOnly voucherDate, string? supplierBillNumber, decimal billAmount,
        IReadOnlyList<EntryAlertLine> lines, Guid? editingVoucherId, CancellationToken ct = default)
    {
        // The anonymous object's property names become the JSON request body, so renaming one
        // changes what the server receives.
        var resp = await ErpJson.PostAsErpJsonAsync(c.HttpClient, $"{Base(companyId)}/check",
            new
            {
                Side = side,
                PartyLedgerId = partyLedgerId,
                VoucherDate = voucherDate,
                SupplierBillNumber = supplierBillNumber,
                BillAmount = billAmount,
                Lines = lines,
                EditingVoucherId = editingVoucherId
            }, ct);
        await ErpApi.EnsureSuccessAsync(resp, "Could not check the bill", ct);
        var dto = await ErpJson.ReadErpJsonAsync<EntryAlertsResult>(resp.Content, ct);
        // A null result and a null Alerts list both give an empty array, so "no alerts" and "no
        // answer" look the same to callers.
        return dto?.Alerts ?? Array.Empty<EntryAlert>();
    }
}
