/*
 * Handles user management by forwarding each request to IUserService, together with a company
 * scope that ResolveCallerCompanyId derives from the current user and the optional companyId query
 * value. Get and GetEffective turn a null result into 404. Every mutating action makes one service
 * call and then reads the user back through GetAsync with the same scope, so the response shows
 * the state after the change. Create is the only action that refuses a null scope.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using static BranoRel.Application.Features.Users.UserManagement;

namespace BranoRel.Api.Controllers;

/// <summary>
/// User management. All endpoints reflect the JWT by default; SUPER_ADMIN
/// may pass <c>?companyId=</c> to override the company scope for this call.
/// The targeted user must be a member of that company — otherwise 404 — so a
/// SUPER_ADMIN cannot reach a user of another company they don't belong to.
/// </summary>
[Route("api/v{version:apiVersion}/users")]
[Authorize]
[ApiVersion("1.0")]
public class UsersController : BaseApiController
{
    private readonly IUserService _svc;
    private readonly ICurrentUserService _current;

    public UsersController(IUserService svc, ICurrentUserService current)
    {
        _svc = svc;
        _current = current;
    }

    // ---------- route helpers ----------

    /// <summary>Resolve companyId: SUPER_ADMIN override or the caller's own JWT.</summary>
    private Guid? ResolveCallerCompanyId(Guid? overrideCompanyId)
    {
        // The override needs both conditions, so an ordinary user's companyId query value is
        // ignored. Example: a super admin with ?companyId=A is scoped to A, while an ordinary user
        // sending the same query is scoped to their own CompanyId.
        if (_current.IsSuperAdmin && overrideCompanyId.HasValue) return overrideCompanyId.Value;
        return _current.CompanyId; // null → SUPER_ADMIN global
    }

    // ---------- reads ----------

    [HttpGet]
    public async Task<ActionResult<List<UserRow>>> List(
        [FromQuery] Guid? companyId,
        [FromQuery] bool includeInactive,
        CancellationToken ct)
        => Ok(await _svc.ListAsync(ResolveCallerCompanyId(companyId), includeInactive, ct));

    [HttpGet("{id:guid}")]
    public async Task<ActionResult<UserDetail>> Get(
        Guid id, [FromQuery] Guid? companyId, CancellationToken ct)
    {
        var d = await _svc.GetAsync(id, ResolveCallerCompanyId(companyId), ct);
        // A null detail from the service becomes 404 rather than 200.
        return d is null ? NotFound() : Ok(d);
    }

    // ---------- creation ----------

    [HttpPost]
    public async Task<ActionResult<UserDetail>> Create(
        [FromQuery] Guid? companyId, [FromBody] CreateUserRequest req, CancellationToken ct)
    {
        var callerCompanyId = ResolveCallerCompanyId(companyId);
        // The scope is null only when the JWT has no CompanyId and no override was accepted.
        // CreateAsync takes a non-null Guid, so that case returns 400 before any write.
        if (callerCompanyId is null) return BadRequest("companyId is required.");
        var created = await _svc.CreateAsync(
            callerCompanyId.Value, req.UserName, req.Password,
            req.DisplayName, req.Phone, req.RoleIds, req.LapsedBillsPasswordAssistsEnabled,
            req.DefaultBillSettings, req.DefaultSalesmanId,
            req.BillOutDefaults, req.PrintLayoutIds, ct);
        // The scope is resolved again from the same inputs, so it matches callerCompanyId.
        // CreatedAtAction points the Location header at Get with the new user id.
        var d = await _svc.GetAsync(created.UserId, ResolveCallerCompanyId(companyId), ct);
        return CreatedAtAction(nameof(Get), new { id = created.UserId }, d);
    }

    // ---------- profile, status, reset, lapsed-bills ----------

    [HttpPut("{id:guid}")]
    public async Task<ActionResult<UserDetail>> UpdateProfile(
        Guid id, [FromQuery] Guid? companyId,
        [FromBody] UpdateUserProfileRequest req, CancellationToken ct)
    {
        // Of the request body, only DisplayName and Phone reach the service.
        await _svc.UpdateProfileAsync(id, ResolveCallerCompanyId(companyId),
            req.DisplayName, req.Phone, ct);
        return Ok(await _svc.GetAsync(id, ResolveCallerCompanyId(companyId), ct));
    }

    [HttpPost("{id:guid}/toggle")]
    public async Task<ActionResult<UserDetail>> Toggle(
        Guid id, [FromQuery] Guid? companyId, CancellationToken ct)
    {
        // The request supplies no target active state, so null is passed in its place and the
        // service decides the outcome.
        await _svc.SetActiveAsync(id, ResolveCallerCompanyId(companyId), null, ct);
        return Ok(await _svc.GetAsync(id, ResolveCallerCompanyId(companyId), ct));
    }

    [HttpPost("{id:guid}/reset-password")]
    public async Task<ActionResult<UserDetail>> ResetPassword(
        Guid id, [FromQuery] Guid? companyId,
        [FromBody] ResetPasswordRequest req, CancellationToken ct)
    {
        // The response is the refreshed user detail and does not include the password.
        await _svc.ResetPasswordAsync(id, ResolveCallerCompanyId(companyId), req.NewPassword, ct);
        return Ok(await _svc.GetAsync(id, ResolveCallerCompanyId(companyId), ct));
    }

    /// <summary>Mark/unmark the user as a cashier allowed to edit bills for which
    ///   a cashier (not admin) issued the lapsed-bills password assist.</summary>
    [HttpPost("{id:guid}/lapsed-bills")]
    public async Task<ActionResult<UserDetail>> SetLapsedBills(
        Guid id, [FromQuery] Guid? companyId,
        [FromBody] SetLapsedBillsRequest req, CancellationToken ct)
    {
        // req.Enabled is forwarded as given, so one endpoint both sets and clears the flag.
        await _svc.SetLapsedBillsAccessAsync(id, ResolveCallerCompanyId(companyId), req.Enabled, ct);
        return Ok(await _svc.GetAsync(id, ResolveCallerCompanyId(companyId), ct));
    }

    // ---------- roles / permissions ----------

    [HttpPost("{id:guid}/roles")]
    [ProducesResponseType(typeof(UserDetail), 200)]
    public async Task<ActionResult<UserDetail>> AssignRoles(
        Guid id, [FromQuery] Guid? companyId,
        [FromBody] AssignRolesRequest req, CancellationToken ct)
    {
        // The whole RoleIds list from the body goes in one call, whereas RevokeRole removes a
        // single role named in the path.
        await _svc.AssignRolesAsync(id, ResolveCallerCompanyId(companyId), req.RoleIds, ct);
        return Ok(await _svc.GetAsync(id, ResolveCallerCompanyId(companyId), ct));
    }

    [HttpDelete("{id:guid}/roles/{roleId:guid}")]
    [ProducesResponseType(typeof(UserDetail), 200)]
    public async Task<ActionResult<UserDetail>> RevokeRole(
        Guid id, Guid roleId, [FromQuery] Guid? companyId, CancellationToken ct)
    {
        await _svc.RevokeRoleAsync(id, ResolveCallerCompanyId(companyId), roleId, ct);
        return Ok(await _svc.GetAsync(id, ResolveCallerCompanyId(companyId), ct));
    }

    [HttpPost("{id:guid}/permissions")]
    [ProducesResponseType(typeof(UserDetail), 200)]
    public async Task<ActionResult<UserDetail>> AssignPermissions(
        Guid id, [FromQuery] Guid? companyId,
        [FromBody] AssignPermissionsRequest req, CancellationToken ct)
    {
        await _svc.AssignPermissionsAsync(id, ResolveCallerCompanyId(companyId), req.Permissions, ct);
        return Ok(await _svc.GetAsync(id, ResolveCallerCompanyId(companyId), ct));
    }

    [HttpDelete("{id:guid}/permissions/{permission}")]
    [ProducesResponseType(typeof(UserDetail), 200)]
    public async Task<ActionResult<UserDetail>> RevokePermission(
        Guid id, string permission, [FromQuery] Guid? companyId, CancellationToken ct)
    {
        // permission is an unconstrained string segment, unlike the GUID ids, so any path text
        // reaches RevokePermissionAsync.
        await _svc.RevokePermissionAsync(id, ResolveCallerCompanyId(companyId), permission, ct);
        return Ok(await _svc.GetAsync(id, ResolveCallerCompanyId(companyId), ct));
    }

    [HttpGet("{id:guid}/permissions/effective")]
    [ProducesResponseType(typeof(UserPermissionsView), 200)]
    public async Task<ActionResult<UserPermissionsView>> GetEffective(
        Guid id, [FromQuery] Guid? companyId, CancellationToken ct)
    {
        // This action returns the effective-permissions view instead of UserDetail.
        var v = await _svc.GetEffectivePermissionsAsync(id, ResolveCallerCompanyId(companyId), ct);
        return v is null ? NotFound() : Ok(v);
    }

    [HttpPost("{id:guid}/branches")]
    [ProducesResponseType(typeof(UserDetail), 200)]
    public async Task<ActionResult<UserDetail>> SetBranches(
        Guid id, [FromQuery] Guid? companyId,
        [FromBody] SetUserBranchesRequest req, CancellationToken ct)
    {
        // BranchIds are passed as given, and the user is then re-read like in the other mutations.
        await _svc.SetBranchesAsync(id, ResolveCallerCompanyId(companyId), req.BranchIds, ct);
        return Ok(await _svc.GetAsync(id, ResolveCallerCompanyId(companyId), ct));
    }
}
