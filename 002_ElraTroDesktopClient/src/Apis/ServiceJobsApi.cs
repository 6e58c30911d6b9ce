/*
 * Exposes the service-desk endpoints as IElraTroClient extensions: the job board, single-job
 * reads, saves, status changes, notes, deletion, bill lookup, billing setup and the printable
 * card. Each method sends its request on c.HttpClient and passes the response to
 * ErpApi.EnsureSuccessAsync with a message naming the operation. It then reads the body through
 * ErpJson.ReadErpJsonAsync. Single-object reads turn a null body into an
 * InvalidOperationException, so they never return null. The bill search returns an empty list
 * instead, and the print call returns the raw text.
 */
using System.Net.Http.Json;
using BranoRel.Application.Features.ServiceDesk;

namespace ElraTro.Desktop.Client.Apis;

/// <summary>
/// Service-job board + job card + billing (/api/v1/companies/{c}/service-jobs).
/// </summary>
public static class ServiceJobsApi
{
    private static string Base(Guid companyId) => $"api/v1/companies/{companyId}/service-jobs";

    /// <summary>The board, filtered by <paramref name="view"/> and an optional search text.</summary>
    public static async Task<ServiceJobListDto> GetServiceJobsAsync(this IElraTroClient c, Guid companyId, string view, string? search, CancellationToken ct = default)
    {
        // View is escaped but not trimmed or checked, so an empty view still sends "view=".
        var url = Base(companyId) + "?view=" + Uri.EscapeDataString(view);
        // Search is added only when it has non-whitespace text. It is trimmed before escaping, so
        // "  AC 12 " becomes "search=AC%2012".
        if (!string.IsNullOrWhiteSpace(search))
        {
            url += "&search=" + Uri.EscapeDataString(search.Trim());
        }

        // Unlike the route-collection calls, these go through IElraTroClient and check status
        // themselves, so a failure surfaces as the message passed to EnsureSuccessAsync.
        var res = await c.HttpClient.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(res, "Could not read the service jobs", ct);
        // A body that deserialises to null becomes an exception, so callers always get a non-null
        // ServiceJobListDto.
        return await ErpJson.ReadErpJsonAsync<ServiceJobListDto>(res.Content, ct) ?? throw new InvalidOperationException("The server returned no jobs.");
    }

    public static async Task<ServiceJobDto> GetServiceJobAsync(this IElraTroClient c, Guid companyId, Guid id, CancellationToken ct = default)
    {
        // The job id goes in the path and no query string is added.
        var res = await c.HttpClient.GetAsync($"{Base(companyId)}/{id}", ct);
        await ErpApi.EnsureSuccessAsync(res, "Could not read the job", ct);
        return await ErpJson.ReadErpJsonAsync<ServiceJobDto>(res.Content, ct) ?? throw new InvalidOperationException("The server returned no job.");
    }

    public static async Task<ServiceJobDto> SaveServiceJobAsync(this IElraTroClient c, Guid companyId, Guid? id, SaveServiceJobInput input, CancellationToken ct = default)
    {
        // A present id sends a PUT to "/{id}" to update that job. A null id sends a POST to the
        // collection root to create one. Both paths return the saved job.
        var res = id is { } i
            ? await ErpJson.PutAsErpJsonAsync(c.HttpClient, $"{Base(companyId)}/{i}", input, ct)
            : await ErpJson.PostAsErpJsonAsync(c.HttpClient, Base(companyId), input, ct);
        await ErpApi.EnsureSuccessAsync(res, "Could not save the job", ct);
        return await ErpJson.ReadErpJsonAsync<ServiceJobDto>(res.Content, ct) ?? throw new InvalidOperationException("The server returned no job.");
    }

    public static async Task<ServiceJobDto> ChangeServiceJobStatusAsync(this IElraTroClient c, Guid companyId, Guid id, ChangeServiceJobStatusInput input, CancellationToken ct = default)
    {
        // A status change is posted to the "/status" sub-path of the job and carries the whole
        // ChangeServiceJobStatusInput.
        var res = await ErpJson.PostAsErpJsonAsync(c.HttpClient, $"{Base(companyId)}/{id}/status", input, ct);
        await ErpApi.EnsureSuccessAsync(res, "Could not change the job's status", ct);
        return await ErpJson.ReadErpJsonAsync<ServiceJobDto>(res.Content, ct) ?? throw new InvalidOperationException("The server returned no job.");
    }

    public static async Task<ServiceJobDto> AddServiceJobNoteAsync(this IElraTroClient c, Guid companyId, Guid id, string note, CancellationToken ct = default)
    {
        // The anonymous object gets a single property named after the parameter, so renaming the
        // parameter renames the JSON field.
        var res = await ErpJson.PostAsErpJsonAsync(c.HttpClient, $"{Base(companyId)}/{id}/notes", new
        {
            note,
        }, ct);
        await ErpApi.EnsureSuccessAsync(res, "Could not add the note", ct);
        return await ErpJson.ReadErpJsonAsync<ServiceJobDto>(res.Content, ct) ?? throw new InvalidOperationException("The server returned no job.");
    }

    public static async Task DeleteServiceJobAsync(this IElraTroClient c, Guid companyId, Guid id, CancellationToken ct = default)
    {
        // No body is read after the delete; the only outcome the caller sees is what
        // EnsureSuccessAsync does with the response.
        var res = await c.HttpClient.DeleteAsync($"{Base(companyId)}/{id}", ct);
        await ErpApi.EnsureSuccessAsync(res, "Could not delete the job", ct);
    }

    /// <summary>Sale bills matching <paramref name="number"/>.</summary>
    public static async Task<IReadOnlyList<ServiceBillDto>> FindServiceBillsAsync(this IElraTroClient c, Guid companyId, string number, CancellationToken ct = default)
    {
        // The number is trimmed and escaped before use, and a null number throws
        // NullReferenceException before any request is sent.
        var res = await c.HttpClient.GetAsync(Base(companyId) + "/bills?number=" + Uri.EscapeDataString(number.Trim()), ct);
        await ErpApi.EnsureSuccessAsync(res, "Could not look up the bill", ct);
        // A null body becomes an empty list, so "no match" and "nothing returned" look the same to
        // callers.
        return await ErpJson.ReadErpJsonAsync<List<ServiceBillDto>>(res.Content, ct) ?? new List<ServiceBillDto>();
    }

    /// <summary>Cash/bank ledgers for the balance-payment picker.</summary>
    public static async Task<ServiceBillingSetupDto> GetServiceBillingSetupAsync(this IElraTroClient c, Guid companyId, CancellationToken ct = default)
    {
        // The setup takes no id or query and covers the whole company.
        var res = await c.HttpClient.GetAsync(Base(companyId) + "/billing-setup", ct);
        await ErpApi.EnsureSuccessAsync(res, "Could not load the cash / bank accounts", ct);
        return await ErpJson.ReadErpJsonAsync<ServiceBillingSetupDto>(res.Content, ct) ?? throw new InvalidOperationException("The server returned nothing.");
    }

    /// <summary>The printable job card, as text returned by the server.</summary>
    public static async Task<string> GetServiceJobPrintAsync(this IElraTroClient c, Guid companyId, Guid id, CancellationToken ct = default)
    {
        var res = await c.HttpClient.GetAsync($"{Base(companyId)}/{id}/print", ct);
        await ErpApi.EnsureSuccessAsync(res, "Could not prepare the job card", ct);
        // The body is read as a plain string without JSON decoding, so the caller gets the card
        // exactly as the server sent it.
        return await res.Content.ReadAsStringAsync(ct);
    }
}
