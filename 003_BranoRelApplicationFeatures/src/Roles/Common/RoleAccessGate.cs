using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Auth.Common;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Roles.Common;

/// <summary>
/// Resolves the CURRENT user's role-based facility rights and enforces them on
/// sensitive operations through a single reusable call.
///
/// Access aggregation across multiple roles is MOST-permissive-wins: an action
/// is permitted if ANY of the user's roles grants it. Users with no role
/// assignment stay fully unrestricted.
/// </summary>
public sealed class RoleAccessGate
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _user;
    /// <summary>
    /// Cached result of the first LoadAsync, so repeated checks on this instance query the database
    /// only once. It is null until the first load.
    /// </summary>
    private (List<Guid> RoleIds, Dictionary<Guid, ApplicationRole> Roles, bool Unrestricted)? _loaded;

    public RoleAccessGate(IApplicationDbContext db, ICurrentUserService user)
    {
        _db = db;
        _user = user;
    }

    /// <summary>True when the request is a real logged-in user (owners included).</summary>
    public bool Applies => _user.IsAuthenticated && _user.UserId is not null;

    /// <summary>
    /// Requires Applies to be true, because UserId is unwrapped with "!". Both public callers check
    /// Applies before calling this.
    /// </summary>
    private async Task<(List<Guid> RoleIds, Dictionary<Guid, ApplicationRole> Roles, bool Unrestricted)> LoadAsync(CancellationToken ct)
    {
        // Later calls return the cached tuple, so changes to roles made after the first load are
        // not seen by this instance.
        if (_loaded is { } cached)
            return cached;

        var userId = _user.UserId!.Value;
        var roleIds = await _db.UserRoles.Where(ur => ur.UserId == userId).Select(ur => ur.RoleId).ToListAsync(ct);
        var roles = await UserAccessResolver.LoadRolesAsync(_db, ct);
        var email = await _db.Users.Where(u => u.Id == userId).Select(u => u.NormalizedEmail).FirstOrDefaultAsync(ct);
        // A single role marked unrestricted lifts every restriction. Assigned role ids with no
        // entry in the loaded role map are skipped rather than failing.
        var unrestricted = _user.HasAllCompanyAccess
            || email == "CONNECT@BRANOREL.LOCAL"
            || roleIds.Any(id => roles.TryGetValue(id, out var r) && SecurityRuleEvaluator.IsUnrestrictedRole(r));
        _loaded = (roleIds, roles, unrestricted);
        return _loaded.Value;
    }

    /// <summary>
    /// Enforces that the current user's role(s) permit <paramref name="access"/>
    /// on <paramref name="facilityId"/>, throwing <see cref="ForbiddenException"/>
    /// otherwise. No-op for unauthenticated callers, super-admins, the
    /// Administrator email, or unrestricted (role-less) users.
    /// </summary>
    public async Task EnsureAllowedAsync(string facilityId, SecurityAccessType access, string what, CancellationToken ct)
    {
        if (!Applies)
            return;

        var (roleIds, roles, unrestricted) = await LoadAsync(ct);
        // With no role assignment at all, nothing is checked.
        if (unrestricted || roleIds.Count == 0)
            return;

        if (SecurityRuleEvaluator.IsAllowedForAnyRole(roleIds, facilityId, access, roles))
            return;

        // An id not found in the catalog still produces a readable message by showing the raw id.
        var facilityName = SecurityFacilitiesCatalog.Find(facilityId)?.Name ?? facilityId;
        throw new ForbiddenException(
            $"Your role does not allow you to {what} ({facilityName}: {AccessText(access)} is disallowed). Ask the owner or an administrator.");
    }

    /// <summary>
    /// The current user's effective policies, most-permissive across all of
    /// their roles (or an unrestricted bundle when they have no role
    /// assignment).
    /// </summary>
    public async Task<RolePolicies> PoliciesAsync(CancellationToken ct)
    {
        if (!Applies)
            return RolePolicies.Unrestricted;

        var (roleIds, roles, unrestricted) = await LoadAsync(ct);
        return unrestricted ? RolePolicies.Unrestricted : UserAccessResolver.ResolvePolicies(roleIds, roles);
    }

    /// <summary>
    /// Any access type not listed falls back to the generic word "access".
    /// </summary>
    private static string AccessText(SecurityAccessType a) => a switch
    {
        SecurityAccessType.Create => "creating",
        SecurityAccessType.Alter => "altering",
        SecurityAccessType.CreateAlter => "creating / altering",
        SecurityAccessType.Display => "display",
        SecurityAccessType.Preview => "preview",
        SecurityAccessType.PrintExport => "printing / exporting",
        SecurityAccessType.DisplayPrintExport => "display / print / export",
        SecurityAccessType.DeleteCancel => "deleting / cancelling",
        _ => "access",
    };
}
