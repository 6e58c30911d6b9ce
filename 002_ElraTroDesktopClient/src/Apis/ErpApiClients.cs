/*
 * Typed HTTP clients for a multi-tenant ERP API, grouped by area: cost centres, salesmen,
 * contacts, voucher types, administration, health and the recycle bin. Each class keeps the
 * HttpClient it is given and sends requests to relative routes, most of them under
 * api/v1/companies/{companyId}. Most methods follow the same steps: send the request, build an
 * ApiException from the response if the status is not a success, then read the body through
 * ErpJson. The administration client hands the whole round trip to ErpApi helpers instead. The
 * health client does not throw: it turns a failed status or any exception into false.
 */
using BranoRel.Application.Features.CostCentres.Commands;
using BranoRel.Application.Features.CostCentres.Dtos;
using BranoRel.Application.Features.Contacts.Commands;
using BranoRel.Application.Features.Contacts.Dtos;
using BranoRel.Application.Features.Roles.Commands;
using BranoRel.Application.Features.Roles.Dtos;
using BranoRel.Application.Features.Roles.Queries;
using BranoRel.Application.Features.Salesmen.Commands;
using BranoRel.Application.Features.Salesmen.Dtos;
using BranoRel.Application.Features.Users.Commands;
using BranoRel.Application.Features.Users.Dtos;
using BranoRel.Application.Features.RecycleBin.Dtos;
using BranoRel.Application.Features.Vouchers.Dtos;
using System.Net.Http.Json;

namespace ElraTro.Desktop.Client.Apis;

/// <summary>
/// Implements <see cref="ICostCentresApi"/> against the
/// Cost Categories and Cost Centres endpoints.
///
/// Routes:
///
///     GET  api/v1/companies/{companyId}/cost-categories
///     POST api/v1/companies/{companyId}/cost-categories
///     GET  api/v1/companies/{companyId}/cost-centres
///     POST api/v1/companies/{companyId}/cost-centres
///     PUT  api/v1/companies/{companyId}/cost-centres/{id}
///     DELETE api/v1/companies/{companyId}/cost-centres/{id}
/// </summary>
internal class CostCentresApiClient : ICostCentresApi
{
    /// <summary>
    /// Set once in the constructor and used by every call on this instance; routes are relative, so
    /// they resolve against the client's base address.
    /// </summary>
    private readonly HttpClient _client;

    public CostCentresApiClient(HttpClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Reads all cost categories for one company; if the body deserializes to nothing, it returns
    /// an empty array rather than null.
    /// </summary>
    public async Task<IReadOnlyCollection<CostCategoryDto>> GetCategoriesAsync(
        Guid companyId,
        CancellationToken ct = default)
    {
        var response = await _client.GetAsync(
            $"api/v1/companies/{companyId}/cost-categories",
            ct);

        // The status is checked before the body is read, so an error payload goes into
        // ApiException.FromAsync and is never deserialized as a category list.
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to get cost categories");

        var items = await ErpJson.ReadErpJsonAsync<IReadOnlyCollection<CostCategoryDto>>(
            response.Content,
            ct);

        // Callers can iterate the result without a null check; if the reader yields null (for
        // example a literal JSON null body), they get a zero-length array.
        return items ?? Array.Empty<CostCategoryDto>();
    }

    public async Task<CostCategoryDto> CreateCategoryAsync(
        Guid companyId,
        CreateCostCategoryCommand command,
        CancellationToken ct = default)
    {
        // The command goes through ErpJson's post helper, the counterpart of ReadErpJsonAsync,
        // rather than HttpClient's own JSON extensions.
        var response = await ErpJson.PostAsErpJsonAsync(
            _client,
            $"api/v1/companies/{companyId}/cost-categories",
            command,
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to create cost category");

        // Unlike the list readers, the single created item is returned as read, with no fallback
        // value.
        return await ErpJson.ReadErpJsonAsync<CostCategoryDto>(response.Content, ct);
    }

    /// <summary>
    /// Same flow as GetCategoriesAsync, but for the cost-centres route and DTO.
    /// </summary>
    public async Task<IReadOnlyCollection<CostCentreDto>> GetCentresAsync(
        Guid companyId,
        CancellationToken ct = default)
    {
        var response = await _client.GetAsync(
            $"api/v1/companies/{companyId}/cost-centres",
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to get cost centres");

        var items = await ErpJson.ReadErpJsonAsync<IReadOnlyCollection<CostCentreDto>>(
            response.Content,
            ct);

        return items ?? Array.Empty<CostCentreDto>();
    }

    /// <summary>
    /// Posts to the collection route; the created centre comes back in the response body.
    /// </summary>
    public async Task<CostCentreDto> CreateCentreAsync(
        Guid companyId,
        CreateCostCentreCommand command,
        CancellationToken ct = default)
    {
        var response = await ErpJson.PostAsErpJsonAsync(
            _client,
            $"api/v1/companies/{companyId}/cost-centres",
            command,
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to create cost centre");

        return await ErpJson.ReadErpJsonAsync<CostCentreDto>(response.Content, ct);
    }

    /// <summary>
    /// PUT to the item route built from both the company id and the centre id; the updated centre
    /// is read back from the body.
    /// </summary>
    public async Task<CostCentreDto> UpdateCentreAsync(
        Guid companyId,
        Guid id,
        UpdateCostCentreCommand command,
        CancellationToken ct = default)
    {
        var response = await ErpJson.PutAsErpJsonAsync(
            _client,
            $"api/v1/companies/{companyId}/cost-centres/{id}",
            command,
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to update cost centre");

        return await ErpJson.ReadErpJsonAsync<CostCentreDto>(response.Content, ct);
    }

    /// <summary>
    /// Only the status matters here: the body of a successful delete is never read, and a failure
    /// surfaces as an ApiException.
    /// </summary>
    public async Task DeleteCentreAsync(
        Guid companyId,
        Guid id,
        CancellationToken ct = default)
    {
        var response = await _client.DeleteAsync(
            $"api/v1/companies/{companyId}/cost-centres/{id}",
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to delete cost centre");
    }
}

/// <summary>
/// Implements <see cref="ISalesmenApi"/> against multi-tenant Salesmen endpoints.
/// </summary>
internal class SalesmenApiClient : ISalesmenApi
{
    /// <summary>
    /// Shared by all requests from this client; the constructor sets it and nothing changes it
    /// afterwards.
    /// </summary>
    private readonly HttpClient _client;

    public SalesmenApiClient(HttpClient client)
    {
        _client = client;
    }

    public async Task<IReadOnlyCollection<SalesmanDto>> GetAllAsync(
        Guid companyId,
        bool includeInactive = false,
        CancellationToken ct = default)
    {
        // The bool is interpolated with its default formatting, so false is sent as
        // "?includeInactive=False" and true as "?includeInactive=True".
        var response = await _client.GetAsync(
            $"api/v1/companies/{companyId}/salesmen?includeInactive={includeInactive}",
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to get salesmen");

        var items = await ErpJson.ReadErpJsonAsync<IReadOnlyCollection<SalesmanDto>>(
            response.Content,
            ct);

        // An empty array replaces a null deserialization result, so callers always receive a
        // collection.
        return items ?? Array.Empty<SalesmanDto>();
    }

    public async Task<SalesmanDto> CreateAsync(
        Guid companyId,
        CreateSalesmanCommand command,
        CancellationToken ct = default)
    {
        var response = await ErpJson.PostAsErpJsonAsync(
            _client,
            $"api/v1/companies/{companyId}/salesmen",
            command,
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to create salesman");

        return await ErpJson.ReadErpJsonAsync<SalesmanDto>(response.Content, ct);
    }

    public async Task<SalesmanDto> UpdateAsync(
        Guid companyId,
        Guid id,
        UpdateSalesmanCommand command,
        CancellationToken ct = default)
    {
        // The PUT targets the salesman's own route under the company; the server's copy of the
        // updated record is returned.
        var response = await ErpJson.PutAsErpJsonAsync(
            _client,
            $"api/v1/companies/{companyId}/salesmen/{id}",
            command,
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to update salesman");

        return await ErpJson.ReadErpJsonAsync<SalesmanDto>(response.Content, ct);
    }

    public async Task DeleteAsync(
        Guid companyId,
        Guid id,
        CancellationToken ct = default)
    {
        // No body is read back; the method completes only when the status is a success.
        var response = await _client.DeleteAsync(
            $"api/v1/companies/{companyId}/salesmen/{id}",
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to delete salesman");
    }
}

/// <summary>
/// Implements <see cref="IContactsApi"/> against multi-tenant Contacts endpoints.
/// </summary>
internal class ContactsApiClient : IContactsApi
{
    private readonly HttpClient _client;

    public ContactsApiClient(HttpClient client)
    {
        _client = client;
    }

    public async Task<IReadOnlyCollection<ContactDto>> GetAllAsync(
        Guid companyId,
        string? searchTerm = null,
        CancellationToken ct = default)
    {
        // Built in two steps: the base route is fixed, and a query string is appended only when
        // there is something to search for.
        var endpoint = $"api/v1/companies/{companyId}/contacts";

        // A null, empty or whitespace-only term such as "   " leaves out the query entirely, so
        // the unfiltered list is requested.
        if (!string.IsNullOrWhiteSpace(searchTerm))
            endpoint += $"?searchTerm={Uri.EscapeDataString(searchTerm)}";

        var response = await _client.GetAsync(endpoint, ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to get contacts");

        var items = await ErpJson.ReadErpJsonAsync<IReadOnlyCollection<ContactDto>>(
            response.Content,
            ct);

        // A null deserialization result becomes an empty array, matching the other list methods.
        return items ?? Array.Empty<ContactDto>();
    }

    public async Task<ContactDto> CreateAsync(
        Guid companyId,
        CreateContactCommand command,
        CancellationToken ct = default)
    {
        // Creates the contact under the company given; the server's representation of the new
        // contact is returned.
        var response = await ErpJson.PostAsErpJsonAsync(
            _client,
            $"api/v1/companies/{companyId}/contacts",
            command,
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to create contact");

        return await ErpJson.ReadErpJsonAsync<ContactDto>(response.Content, ct);
    }

    public async Task<ContactDto> UpdateAsync(
        Guid companyId,
        Guid id,
        UpdateContactCommand command,
        CancellationToken ct = default)
    {
        // The id in the route selects the contact; the command carries the new values.
        var response = await ErpJson.PutAsErpJsonAsync(
            _client,
            $"api/v1/companies/{companyId}/contacts/{id}",
            command,
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to update contact");

        return await ErpJson.ReadErpJsonAsync<ContactDto>(response.Content, ct);
    }

    public async Task DeleteAsync(
        Guid companyId,
        Guid id,
        CancellationToken ct = default)
    {
        // Completes on a success status and throws ApiException on any other; no response body is
        // read.
        var response = await _client.DeleteAsync(
            $"api/v1/companies/{companyId}/contacts/{id}",
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to delete contact");
    }
}

/// <summary>
/// Implements <see cref="IVoucherTypesApi"/> against multi-tenant Voucher Types endpoints.
///
/// Creates/updates carry a <see cref="CreateVoucherTypeRequest"/> / <see cref="UpdateVoucherTypeRequest"/>
/// body.
/// </summary>
internal class VoucherTypesApiClient : IVoucherTypesApi
{
    private readonly HttpClient _client;

    public VoucherTypesApiClient(HttpClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Lists voucher types for the company, falling back to an empty array on a null body.
    /// </summary>
    public async Task<IReadOnlyCollection<VoucherTypeDto>> GetAllAsync(
        Guid companyId,
        CancellationToken ct = default)
    {
        var response = await _client.GetAsync(
            $"api/v1/companies/{companyId}/voucher-types",
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to get voucher types");

        var items = await ErpJson.ReadErpJsonAsync<IReadOnlyCollection<VoucherTypeDto>>(
            response.Content,
            ct);

        return items ?? Array.Empty<VoucherTypeDto>();
    }

    public async Task<VoucherTypeDto> CreateAsync(
        Guid companyId,
        CreateVoucherTypeRequest request,
        CancellationToken ct = default)
    {
        // This client sends request objects as bodies, where the other clients send command
        // objects; the round trip is otherwise the same.
        var response = await ErpJson.PostAsErpJsonAsync(
            _client,
            $"api/v1/companies/{companyId}/voucher-types",
            request,
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to create voucher type");

        return await ErpJson.ReadErpJsonAsync<VoucherTypeDto>(response.Content, ct);
    }

    public async Task<VoucherTypeDto> UpdateAsync(
        Guid companyId,
        Guid id,
        UpdateVoucherTypeRequest request,
        CancellationToken ct = default)
    {
        var response = await ErpJson.PutAsErpJsonAsync(
            _client,
            $"api/v1/companies/{companyId}/voucher-types/{id}",
            request,
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to update voucher type");

        return await ErpJson.ReadErpJsonAsync<VoucherTypeDto>(response.Content, ct);
    }

    /// <summary>
    /// Promotes a type to default.
    /// </summary>
    public async Task<VoucherTypeDto> SetDefaultAsync(
        Guid companyId,
        Guid id,
        CancellationToken ct = default)
    {
        // Action-style POST with no body; the id in the route alone says which type to promote,
        // and the updated type is read back from the response.
        var response = await _client.PostAsync(
            $"api/v1/companies/{companyId}/voucher-types/{id}/set-default",
            content: null,
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to set default voucher type");

        return await ErpJson.ReadErpJsonAsync<VoucherTypeDto>(response.Content, ct);
    }

    public async Task DeleteAsync(
        Guid companyId,
        Guid id,
        CancellationToken ct = default)
    {
        // Deletes by id and reads no response body.
        var response = await _client.DeleteAsync(
            $"api/v1/companies/{companyId}/voucher-types/{id}",
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to delete voucher type");
    }
}

/// <summary>
/// Implements <see cref="IAdministrationApi"/> against:
///   api/v1/roles   — Roles, Permission Catalog, Security Facilities
///   api/v1/users   — Users
/// </summary>
internal class AdministrationApiClient : IAdministrationApi
{
    /// <summary>
    /// Administration routes are not company-scoped; they sit directly under api/v1/roles and
    /// api/v1/users.
    /// </summary>
    private readonly HttpClient _client;

    public AdministrationApiClient(HttpClient client)
    {
        _client = client;
    }

    public async Task<IReadOnlyList<RoleDto>> GetRolesAsync(
        CancellationToken ct = default)
    {
        // The generic ErpApi helper does the request and the deserialization; a null result is
        // replaced with a new empty list.
        var result = await ErpApi.GetAsync<List<RoleDto>>(
            _client, "api/v1/roles", ct);

        return result ?? new List<RoleDto>();
    }

    /// <summary>
    /// Expression-bodied: the helper's task is returned directly instead of being awaited here.
    /// </summary>
    public Task<RoleDto> CreateRoleAsync(
        CreateRoleCommand command,
        CancellationToken ct = default)
        => ErpApi.PostAsync<RoleDto>(_client, "api/v1/roles", command, ct);

    public Task<RoleDto> UpdateRoleAsync(
        Guid roleId,
        UpdateRoleCommand command,
        CancellationToken ct = default)
        => ErpApi.PutAsync<RoleDto>(
            _client, $"api/v1/roles/{roleId}", command, ct);

    /// <summary>
    /// Delete is delegated entirely to ErpApi, with no result value.
    /// </summary>
    public Task DeleteRoleAsync(
        Guid roleId,
        CancellationToken ct = default)
        => ErpApi.DeleteAsync(_client, $"api/v1/roles/{roleId}", ct);

    /// <summary>
    /// The permission catalog lives under the roles route; a null result becomes an empty list.
    /// </summary>
    public async Task<IReadOnlyList<PermissionDto>> GetPermissionCatalogAsync(
        CancellationToken ct = default)
    {
        var result = await ErpApi.GetAsync<List<PermissionDto>>(
            _client, "api/v1/roles/permissions", ct);

        return result ?? new List<PermissionDto>();
    }

    /// <summary>
    /// A single metadata object rather than a list, so no empty fallback is applied to the result.
    /// </summary>
    public Task<SecurityFacilityMetadataDto> GetSecurityFacilitiesAsync(
        CancellationToken ct = default)
        => ErpApi.GetAsync<SecurityFacilityMetadataDto>(
            _client, "api/v1/roles/security-facilities", ct);

    // ── Report Access Key catalog ──────────────────────────────────────
    public async Task<IReadOnlyList<ReportKeyDto>> GetReportKeyCatalogAsync(
        CancellationToken ct = default)
    {
        // Report keys are also served under the roles route and get the same empty-list fallback
        // as the other lists.
        var result = await ErpApi.GetAsync<List<ReportKeyDto>>(
            _client, "api/v1/roles/report-keys", ct);

        return result ?? new List<ReportKeyDto>();
    }

    public async Task<IReadOnlyList<UserDto>> GetUsersAsync(
        CancellationToken ct = default)
    {
        // Reads all users and replaces a null result with an empty list.
        var result = await ErpApi.GetAsync<List<UserDto>>(
            _client, "api/v1/users", ct);

        return result ?? new List<UserDto>();
    }

    public Task<UserDto> CreateUserAsync(
        CreateUserCommand command,
        CancellationToken ct = default)
        => ErpApi.PostAsync<UserDto>(_client, "api/v1/users", command, ct);

    /// <summary>
    /// PUT to the user's own route with the update command as the body.
    /// </summary>
    public Task<UserDto> UpdateUserAsync(
        Guid userId,
        UpdateUserCommand command,
        CancellationToken ct = default)
        => ErpApi.PutAsync<UserDto>(
            _client, $"api/v1/users/{userId}", command, ct);

    /// <summary>
    /// The body is an anonymous object whose single property takes its name from the parameter, so
    /// renaming newPassword changes the field name sent in the request.
    /// </summary>
    public Task ResetPasswordAsync(
        Guid userId,
        string newPassword,
        CancellationToken ct = default)
        => ErpApi.PostAsync(
            _client,
            $"api/v1/users/{userId}/reset-password",
            new { newPassword },
            ct);
}

/// <summary>
/// Minimal health probe client. Hits the Api's own health endpoints at
/// the host root.
/// </summary>
internal class SystemHealthApiClient : ISystemHealthApi
{
    private readonly HttpClient _client;

    public SystemHealthApiClient(HttpClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Uses "health/ready" with no api/v1 prefix, so it resolves against the base address; any
    /// non-success status, for example 503, returns false.
    /// </summary>
    public async Task<bool> IsReadyAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The response is checked only for its status; the body is never read.
            var response = await _client.GetAsync("health/ready", cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // Network error, timeout, DNS failure — all treated as "not
            // ready" rather than propagating, since callers are polling
            // and a thrown exception would just blow up the polling loop.
            return false;
        }
    }

    /// <summary>
    /// Same pattern as IsReadyAsync against "health/live".
    /// </summary>
    public async Task<bool> IsLiveAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Only the status code decides the result; no response content is inspected.
            var response = await _client.GetAsync("health/live", cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // The bare catch also catches cancellation, so a cancelled token produces false here
            // rather than an exception.
            return false;
        }
    }
}

/// <summary>
/// Implements <see cref="IRecycleBinApi"/> against the
/// deleted-items endpoints:
///
///     GET  api/v1/companies/{companyId}/recycle-bin
///     POST api/v1/companies/{companyId}/recycle-bin/vouchers/{voucherId}/restore
///     POST api/v1/companies/{companyId}/recycle-bin/ledgers/{ledgerId}/restore
/// </summary>
internal class RecycleBinApiClient : IRecycleBinApi
{
    /// <summary>
    /// Used for every recycle-bin request; these routes are all scoped to a company.
    /// </summary>
    private readonly HttpClient _client;

    public RecycleBinApiClient(HttpClient client)
    {
        _client = client;
    }

    public async Task<RecycleBinDto> GetRecycleBinAsync(
        Guid companyId,
        CancellationToken ct = default)
    {
        var response = await _client.GetAsync(
            $"api/v1/companies/{companyId}/recycle-bin",
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to get recycle bin items");

        // Reads the recycle-bin contents as one object, with no null fallback.
        return await ErpJson.ReadErpJsonAsync<RecycleBinDto>(
            response.Content,
            ct);
    }

    public async Task<RestoreResultDto> RestoreVoucherAsync(
        Guid companyId,
        Guid voucherId,
        bool acknowledgeWarnings = true,
        CancellationToken ct = default)
    {
        // The body carries one flag; because acknowledgeWarnings defaults to true, a call that
        // leaves it out asks for the restore to go ahead despite warnings.
        var response = await ErpJson.PostAsErpJsonAsync(
            _client,
            $"api/v1/companies/{companyId}/recycle-bin/vouchers/{voucherId}/restore",
            new { acknowledgeWarnings },
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to restore voucher");

        return await ErpJson.ReadErpJsonAsync<RestoreResultDto>(
            response.Content,
            ct);
    }

    /// <summary>
    /// Same request shape as RestoreVoucherAsync, but on the ledgers route.
    /// </summary>
    public async Task<RestoreResultDto> RestoreLedgerAsync(
        Guid companyId,
        Guid ledgerId,
        bool acknowledgeWarnings = true,
        CancellationToken ct = default)
    {
        var response = await ErpJson.PostAsErpJsonAsync(
            _client,
            $"api/v1/companies/{companyId}/recycle-bin/ledgers/{ledgerId}/restore",
            new { acknowledgeWarnings },
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to restore ledger");

        return await ErpJson.ReadErpJsonAsync<RestoreResultDto>(
            response.Content,
            ct);
    }

    public async Task<RestoreResultDto> PurgeVoucherAsync(
        Guid companyId,
        Guid voucherId,
        CancellationToken ct = default)
    {
        // Unlike the plain delete methods elsewhere, this DELETE reads its response body, which is
        // deserialized as a RestoreResultDto.
        var response = await _client.DeleteAsync(
            $"api/v1/companies/{companyId}/recycle-bin/vouchers/{voucherId}/purge",
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to purge voucher");

        return await ErpJson.ReadErpJsonAsync<RestoreResultDto>(
            response.Content,
            ct);
    }

    /// <summary>Previews the impact of restoring a voucher.</summary>
    public async Task<VoucherRestoreImpactDto> GetVoucherRestoreImpactAsync(
        Guid companyId,
        Guid voucherId,
        CancellationToken ct = default)
    {
        // A read-only GET that returns the expected impact of restoring the voucher and changes
        // nothing.
        var response = await _client.GetAsync(
            $"api/v1/companies/{companyId}/recycle-bin/vouchers/{voucherId}/restore-impact",
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to check the restore");

        return await ErpJson.ReadErpJsonAsync<VoucherRestoreImpactDto>(
            response.Content,
            ct);
    }

    /// <summary>Previews the impact of restoring a master.</summary>
    public async Task<MasterRestoreImpactDto> GetMasterRestoreImpactAsync(
        Guid companyId,
        string kind,
        Guid id,
        CancellationToken ct = default)
    {
        // The kind is escaped as one path segment: "cost centre" becomes "cost%20centre", and a
        // "/" becomes %2F, so kind cannot add extra segments to the route.
        var response = await _client.GetAsync(
            $"api/v1/companies/{companyId}/recycle-bin/masters/{Uri.EscapeDataString(kind)}/{id}/restore-impact",
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to check the restore");

        return await ErpJson.ReadErpJsonAsync<MasterRestoreImpactDto>(
            response.Content,
            ct);
    }

    /// <summary>
    /// Restores a master of the given kind.
    /// </summary>
    public async Task<RestoreResultDto> RestoreMasterAsync(
        Guid companyId,
        string kind,
        Guid id,
        bool acknowledgeWarnings,
        CancellationToken ct = default)
    {
        // Here acknowledgeWarnings has no default, so every caller must choose it; the same
        // escaped kind segment selects the master type.
        var response = await ErpJson.PostAsErpJsonAsync(
            _client,
            $"api/v1/companies/{companyId}/recycle-bin/masters/{Uri.EscapeDataString(kind)}/{id}/restore",
            new { acknowledgeWarnings },
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to restore");

        return await ErpJson.ReadErpJsonAsync<RestoreResultDto>(
            response.Content,
            ct);
    }

    /// <summary>Hard-deletes a master of the given kind.</summary>
    public async Task<RestoreResultDto> PurgeMasterAsync(
        Guid companyId,
        string kind,
        Guid id,
        CancellationToken ct = default)
    {
        // DELETE on the purge route for the escaped kind and id; the result body is read as a
        // RestoreResultDto.
        var response = await _client.DeleteAsync(
            $"api/v1/companies/{companyId}/recycle-bin/masters/{Uri.EscapeDataString(kind)}/{id}/purge",
            ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to delete permanently");

        return await ErpJson.ReadErpJsonAsync<RestoreResultDto>(
            response.Content,
            ct);
    }

    /// <summary>
    /// Previews (dry run) or performs emptying the Recycle Bin.
    /// </summary>
    public async Task<EmptyRecycleBinResultDto> EmptyRecycleBinAsync(
        Guid companyId,
        bool dryRun,
        CancellationToken ct = default)
    {
        // Only one branch runs: a dry run sends a GET to empty-preview, and a real run POSTs an
        // empty JSON object to empty. Both replies are read as the same result type.
        var response = dryRun
            ? await _client.GetAsync(
                $"api/v1/companies/{companyId}/recycle-bin/empty-preview",
                ct)
            : await ErpJson.PostAsErpJsonAsync(
                _client,
                $"api/v1/companies/{companyId}/recycle-bin/empty",
                new { },
                ct);

        // Both branches share one error message, so a failed preview is also reported as a failure
        // to empty the Recycle Bin.
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to empty the Recycle Bin");

        return await ErpJson.ReadErpJsonAsync<EmptyRecycleBinResultDto>(
            response.Content,
            ct);
    }
}
