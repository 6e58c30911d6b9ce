using BranoRel.Application.Features.Roles.Rights;

namespace ElraTro.Desktop.Client.Apis;

/// <summary>
/// Extension methods on IElraTroClient for reading and saving role rights through its
/// HttpClient.
/// </summary>
public static class RoleRightsApi
{
    private const string Base = "api/v1/roles";

    /// <summary>
    /// The nullable result type lets a role without stored rights come back as null.
    /// </summary>
    public static Task<RoleRightsDto?> GetRoleRightsAsync(this IElraTroClient client, Guid roleId, CancellationToken ct = default)
        => ErpApi.GetAsync<RoleRightsDto?>(client.HttpClient, $"{Base}/{roleId}/rights", ct);

    /// <summary>
    /// Copy default rights from an existing role for initialization.
    /// </summary>
    public static Task<RoleRightsDto> GetRoleRightsTemplateAsync(this IElraTroClient client, string from, CancellationToken ct = default)
        => ErpApi.GetAsync<RoleRightsDto>(client.HttpClient, $"api/v1/roles/rights/template?from={Uri.EscapeDataString(from)}", ct);

    /// <summary>
    /// Fetch the rights starts from the backend.
    /// </summary>
    public static Task<List<RightsStartDto>> GetRightsStartsAsync(this IElraTroClient client, CancellationToken ct = default)
        => ErpApi.GetAsync<List<RightsStartDto>>(client.HttpClient, $"api/v1/roles/rights/starts", ct);

    /// <summary>
    /// A null RoleId means the role is new, so rights are created with POST; otherwise the existing
    /// role's rights are replaced with PUT.
    /// </summary>
    public static Task<RoleRightsDto> SaveRoleRightsAsync(this IElraTroClient client, SaveRoleRightsCommand command, CancellationToken ct = default)
    {
        if (command.RoleId is null) // create
            return ErpApi.PostAsync<RoleRightsDto>(client.HttpClient, $"api/v1/roles/rights", command, ct);
        
        return ErpApi.PutAsync<RoleRightsDto>(client.HttpClient, $"{Base}/{command.RoleId}/rights", command, ct);
    }
}
