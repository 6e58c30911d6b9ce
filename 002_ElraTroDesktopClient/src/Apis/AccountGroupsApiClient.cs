/*
 * Wraps the company-scoped account-group REST endpoints for the desktop client: listing, creating,
 * updating and deleting all target paths under api/v1/companies/{companyId}/account-groups on the
 * injected HttpClient. Each method sends its request and turns any non-success status into an
 * exception built by ApiException.FromAsync with a fixed message. Only after that does it read the
 * body through ErpJson. The class holds nothing but the shared HttpClient, so its calls need no
 * particular order.
 */
using BranoRel.Application.Features.AccountGroups.Commands;
using BranoRel.Application.Features.AccountGroups.Dtos;
using System.Collections.Generic;
using System.Net.Http.Json;

namespace ElraTro.Desktop.Client.Apis;

internal class AccountGroupsApiClient : IAccountGroupsApi
{
    /// <summary>
    /// Paths below are relative, so they resolve against this HttpClient's BaseAddress, which must
    /// be set before any call.
    /// </summary>
    private readonly HttpClient _client;

    public AccountGroupsApiClient(HttpClient client)
    {
        _client = client;
    }

    public async Task<IReadOnlyCollection<AccountGroupDto>> GetAllAsync(
        Guid companyId, CancellationToken ct = default)
    {
        var response = await _client.GetAsync(
            $"api/v1/companies/{companyId}/account-groups",
            ct);

        if (!response.IsSuccessStatusCode)
        {
            throw await ApiException.FromAsync(
                response,
                "Failed to get account groups");
        }

        var dto =
            await ErpJson.ReadErpJsonAsync<IReadOnlyCollection<AccountGroupDto>>(
                response.Content, ct);

        // A null body yields an empty array rather than null, so callers can enumerate the result
        // directly.
        return dto ?? Array.Empty<AccountGroupDto>();
    }

    public async Task<AccountGroupDto?> CreateAsync(
        Guid companyId, CreateAccountGroupCommand command,
        CancellationToken ct = default)
    {
        var response = await ErpJson.PostAsErpJsonAsync(
            _client,
            $"api/v1/companies/{companyId}/account-groups",
            command,
            ct);

        if (!response.IsSuccessStatusCode)
        {
            throw await ApiException.FromAsync(
                response,
                "Failed to create account group");
        }

        // Unlike GetAllAsync, a null body is passed straight through, which is why create and
        // update return a nullable DTO.
        return await ErpJson.ReadErpJsonAsync<AccountGroupDto>(response.Content, ct);
    }

    public async Task<AccountGroupDto?> UpdateAsync(
        Guid companyId, Guid id, UpdateAccountGroupCommand command,
        CancellationToken ct = default)
    {
        var response = await ErpJson.PutAsErpJsonAsync(
            _client,
            $"api/v1/companies/{companyId}/account-groups/{id}",
            command,
            ct);

        if (!response.IsSuccessStatusCode)
        {
            throw await ApiException.FromAsync(
                response,
                "Failed to update account group");
        }

        return await ErpJson.ReadErpJsonAsync<AccountGroupDto>(response.Content, ct);
    }

    public async Task DeleteAsync(Guid companyId, Guid id, CancellationToken ct = default)
    {
        var response = await _client.DeleteAsync(
            $"api/v1/companies/{companyId}/account-groups/{id}",
            ct);

        if (!response.IsSuccessStatusCode)
        {
            // Delete reads no body; success is judged from the status code alone.
            throw await ApiException.FromAsync(
                response,
                "Failed to delete account group");
        }
    }
}
