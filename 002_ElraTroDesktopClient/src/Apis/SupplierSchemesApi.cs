/*
 * Lists, saves and deletes supplier tie-up schemes through IElraTroClient extensions. Each method
 * sends a request, passes the response to ErpApi.EnsureSuccessAsync with a message naming the
 * operation, and then reads the body with ErpJson.ReadErpJsonAsync. Listing turns a null body into
 * an empty list. Saving throws on a null body, and it uses PUT when an id is given and POST
 * otherwise.
 */
using System.Net.Http.Json;
using BranoRel.Application.Features.SupplierSchemes;

namespace ElraTro.Desktop.Client.Apis;

/// <summary>
/// Supplier tie-up schemes (/api/v1/companies/{c}/supplier-schemes).
/// </summary>
public static class SupplierSchemesApi
{
    private static string Base(Guid companyId) => $"api/v1/companies/{companyId}/supplier-schemes";

    public static async Task<IReadOnlyList<SupplierSchemeDto>> GetSupplierSchemesAsync(this IElraTroClient c, Guid companyId, CancellationToken ct = default)
    {
        var res = await c.HttpClient.GetAsync(Base(companyId), ct);
        await ErpApi.EnsureSuccessAsync(res, "Could not read the supplier tie-ups", ct);
        // A null body gives an empty list rather than null.
        return await ErpJson.ReadErpJsonAsync<List<SupplierSchemeDto>>(res.Content, ct) ?? new List<SupplierSchemeDto>();
    }

    public static async Task<SupplierSchemeDto> SaveSupplierSchemeAsync(this IElraTroClient c, Guid companyId, Guid? id, SaveSupplierSchemeInput input, CancellationToken ct = default)
    {
        // With an id the scheme is updated by a PUT to "/{id}"; without one it is created by a
        // POST to the collection root.
        var res = id is { } i
            ? await ErpJson.PutAsErpJsonAsync(c.HttpClient, $"{Base(companyId)}/{i}", input, ct)
            : await ErpJson.PostAsErpJsonAsync(c.HttpClient, Base(companyId), input, ct);
        await ErpApi.EnsureSuccessAsync(res, "Could not save the tie-up", ct);
        return await ErpJson.ReadErpJsonAsync<SupplierSchemeDto>(res.Content, ct) ?? throw new InvalidOperationException("The server returned no tie-up.");
    }

    public static async Task DeleteSupplierSchemeAsync(this IElraTroClient c, Guid companyId, Guid id, CancellationToken ct = default)
    {
        // The delete reads no body and returns nothing after the status check.
        var res = await c.HttpClient.DeleteAsync($"{Base(companyId)}/{id}", ct);
        await ErpApi.EnsureSuccessAsync(res, "Could not delete the tie-up", ct);
    }
}
