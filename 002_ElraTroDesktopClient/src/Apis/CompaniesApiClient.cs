/*
 * Client for the api/v1/companies endpoints: listing, fetching one company, reading its branch
 * settings, creating and updating. Each method checks the status first and, on failure, reads the
 * body as text into an ApiException with a fixed message, which includes the id where one is
 * given. Only then is the body deserialized through ErpJson. The list call turns a null body into
 * an empty array, while each single-object call treats a null body as an error, so those methods
 * never return null.
 */
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Application.Features.Companies.Commands;
using BranoRel.Application.Features.Companies.Dtos;
using System.Collections.Generic;
using System.Net.Http.Json;

namespace ElraTro.Desktop.Client.Apis;

internal class CompaniesApiClient : ICompaniesApi
{
    private readonly HttpClient _client;

    public CompaniesApiClient(HttpClient client)
    {
        _client = client;
    }

    public async Task<IReadOnlyCollection<CompanyDto>> GetAllAsync(
    CancellationToken cancellationToken = default)
    {
        // A relative path, so the HttpClient's BaseAddress decides which server is reached.
        var response = await _client.GetAsync("api/v1/companies", cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync(cancellationToken);

            throw new ApiException(
                response.StatusCode,
                "Failed to load companies",
                content);
        }

        var companies =
            await ErpJson.ReadErpJsonAsync<IReadOnlyCollection<CompanyDto>>(
                response.Content, cancellationToken);

        // Null becomes an empty array, so a null reply and an empty list look the same to callers.
        return companies ?? Array.Empty<CompanyDto>();
    }

    public async Task<CompanyDto> GetByIdAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        var response =
            await _client.GetAsync(
                $"api/v1/companies/{id}",
                cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var content =
                await response.Content.ReadAsStringAsync(
                    cancellationToken);

            throw new ApiException(
                response.StatusCode,
                $"Failed to load company {id}",
                content);
        }

        var companies =
            await ErpJson.ReadErpJsonAsync<CompanyDto>(
                response.Content, cancellationToken);

        // A success status whose body deserializes to null, such as the JSON literal null, is
        // still raised as an ApiException.
        if (companies is null)
        {
            throw await ApiException.FromAsync(
                response,
                "Empty company response");
        }

        return companies;
    }

    /// <summary>
    /// Reads the company's branch-settings sub-resource and applies the same null rule as
    /// GetByIdAsync, written as a throw expression.
    /// </summary>
    public async Task<BranchMasterSettingsDto> GetBranchSettingsAsync(
        Guid id, CancellationToken cancellationToken = default)
    {
        var response = await _client.GetAsync(
            $"api/v1/companies/{id}/branch-settings", cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new ApiException(response.StatusCode, "Failed to load branch settings", content);
        }

        var settings = await ErpJson.ReadErpJsonAsync<BranchMasterSettingsDto>(response.Content, cancellationToken);
        return settings ?? throw await ApiException.FromAsync(
            response, "Empty branch settings response");
    }

    public async Task<CompanyDto> CreateAsync(
        CreateCompanyCommand command,
        CancellationToken cancellationToken = default)
    {
        var response = await ErpJson.PostAsErpJsonAsync(
            _client,
            "api/v1/companies",
            command,
            cancellationToken);

        // Creation failures keep the server's response text, so validation messages reach the
        // caller through the exception.
        if (!response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync(cancellationToken);

            throw new ApiException(
                response.StatusCode,
                "Failed to create company",
                content);
        }

        var companys =
            await ErpJson.ReadErpJsonAsync<CompanyDto>(
                response.Content, cancellationToken);

        if (companys is null)
        {
            throw await ApiException.FromAsync(
                response,
                "Empty company response");
        }

        return companys;
    }

    public async Task<CompanyDto> UpdateAsync(Guid id, UpdateCompanyCommand command,
        CancellationToken cancellationToken = default)
    {
        var response = await ErpJson.PutAsErpJsonAsync(
            _client,
            $"api/v1/companies/{id}",
            command,
            cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            // The message carries the company id, so the exception shows which record the server
            // refused.
            throw new ApiException(
                response.StatusCode,
                $"Failed to update company {id}",
                content);
        }

        var updated =
            await ErpJson.ReadErpJsonAsync<CompanyDto>(
                response.Content, cancellationToken);

        if (updated is null)
        {
            throw await ApiException.FromAsync(
                response,
                "Empty company response");
        }

        return updated;
    }
}
