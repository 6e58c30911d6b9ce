/*
 * Reads the signed-in user of the current HTTP request and answers identity, company and
 * permission questions from its claims. Each property reads the claims afresh on every access, and
 * with no request or no user they give null, false or an empty list.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Infrastructure.Services;

public class CurrentUserService : ICurrentUserService
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    public CurrentUserService(IHttpContextAccessor httpContextAccessor) => _httpContextAccessor = httpContextAccessor;

    private ClaimsPrincipal? User => _httpContextAccessor.HttpContext?.User;

    public bool IsAuthenticated => User?.Identity?.IsAuthenticated == true;
    /// <summary>
    /// The "sub" claim wins over NameIdentifier, and a value that is not a Guid gives null.
    /// </summary>
    public Guid? UserId => Guid.TryParse(
        User?.FindFirst("sub")?.Value
        ?? User?.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var id) ? id : null;
    public string? Email => User?.FindFirst("email")?.Value ?? User?.FindFirst(ClaimTypes.Email)?.Value;
    /// <summary>
    /// Without a companyId claim, the X-Company-Id request header is used instead.
    /// </summary>
    public Guid? CompanyId =>
        Guid.TryParse(User?.FindFirst("companyId")?.Value
            ?? _httpContextAccessor.HttpContext?.Request.Headers["X-Company-Id"].FirstOrDefault(), out var id) ? id : null;

    public IReadOnlyCollection<string> Permissions =>
        User?.FindAll("permission").Select(c => c.Value).ToList() ?? new List<string>();

    /// <summary>
    /// Any companyAccess value that does not parse as a Guid is skipped.
    /// </summary>
    public IReadOnlyCollection<Guid> AccessibleCompanyIds =>
        User?.FindAll("companyAccess")
            .Select(c => Guid.TryParse(c.Value, out var id) ? (Guid?)id : null)
            .Where(id => id != null)
            .Select(id => id!.Value)
            .ToList() ?? new List<Guid>();

    /// <summary>
    /// Only the exact lowercase string "true" grants it.
    /// </summary>
    public bool HasAllCompanyAccess => User?.FindFirst("allCompanyAccess")?.Value == "true";
    public string? IpAddress => _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString();
    public bool HasPermission(string permissionKey) => Permissions.Contains(permissionKey);
    public bool HasAccessToCompany(Guid companyId) => HasAllCompanyAccess || AccessibleCompanyIds.Contains(companyId);
}
