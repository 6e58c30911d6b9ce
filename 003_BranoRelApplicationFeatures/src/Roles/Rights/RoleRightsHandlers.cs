using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Roles.Common;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Shared.Constants;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Roles.Rights;

/// <summary>
/// Role rights: read what a role may do, list the starting points for a new
/// role, build a new role from one of them, and save it. A save writes the
/// rights grid, the role's name and description, and its back-dated voucher
/// limits. The saver may only hand on rights they hold themselves.
/// </summary>
public sealed class RoleRightsHandlers :
    IRequestHandler<GetRoleRightsQuery, RoleRightsDto>,
    IRequestHandler<GetRoleRightsTemplateQuery, RoleRightsDto>,
    IRequestHandler<GetRightsStartsQuery, IReadOnlyList<RightsStartDto>>,
    IRequestHandler<SaveRoleRightsCommand, RoleRightsDto>
{
    /// <summary>Starting point with nothing ticked.</summary>
    public const string Blank = "blank";
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService? _user;

    public RoleRightsHandlers(IApplicationDbContext db, ICurrentUserService? user = null)
    {
        _db = db;
        _user = user;
    }

    private async Task<Dictionary<Guid, ApplicationRole>> RolesAsync(CancellationToken ct)
    {
        var all = await _db.Roles
            .Include(r => r.RolePermissions)
            .Include(r => r.SecurityRules)
            .Include(r => r.AllowedReportKeys)
            .ToListAsync(ct);
        return all.ToDictionary(r => r.Id);
    }

    /// <summary>The rights form of a role. An unsaved role is returned without
    /// an id and is never marked as system-defined.</summary>
    private static RoleRightsDto Dto(ApplicationRole role, IReadOnlyDictionary<Guid, ApplicationRole> roles, bool saved = true)
    {
        // Days and cutoff may come from inherited roles, so the whole role map is passed.
        var (days, cutoff) = RoleInheritanceResolver.ResolveBackdatedPolicy(role.Id, roles);
        return new RoleRightsDto(
            saved ? role.Id : null,
            role.Name,
            role.Description,
            saved && role.IsSystemDefined,
            SecurityRuleEvaluator.IsUnrestrictedRole(role),
            days,
            cutoff,
            RoleRightsGrid.Read(role.Id, roles));
    }

    public async Task<RoleRightsDto> Handle(GetRoleRightsQuery q, CancellationToken ct)
    {
        var roles = await RolesAsync(ct);
        var role = roles.GetValueOrDefault(q.RoleId) ?? throw new NotFoundException(nameof(ApplicationRole), q.RoleId);
        // A role that is only being viewed keeps its ticks; the locks only show what the viewer
        // could not grant.
        return Locked(Dto(role, roles), untick: false);
    }

    /// <summary>Marks on the grid the rights the signed-in user does not hold,
    /// so they cannot be handed on. Anonymous callers and roles with full
    /// access get the grid unchanged.</summary>
    private RoleRightsDto Locked(RoleRightsDto dto, bool untick)
    {
        var user = _user;
        // A full-access role is returned unlocked even to a signed-in user.
        if (user is not { IsAuthenticated: true } || dto.FullAccess) { return dto; }
        return dto with { Tabs = RoleRightsGrid.LockFor(dto.Tabs, user.HasPermission, untick) };
    }

    /// <summary>Starting points for a new role: blank, the ready-made roles,
    /// and a copy of each existing role.</summary>
    public async Task<IReadOnlyList<RightsStartDto>> Handle(GetRightsStartsQuery q, CancellationToken ct)
    {
        var starts = new List<RightsStartDto>
        {
            new(Blank, "Blank - tick what it can do", "Nothing ticked.", IsReadyMade: true),
        };
        starts.AddRange(DefaultRoleSetups.SupermarketRoles.Select(s => new RightsStartDto(
            $"ready:{s.Name}", $"{s.Name} (ready-made)", s.Description, IsReadyMade: true)));
        // Copies are listed after the built-in starts, ordered by name, with a null description
        // shown as empty text.
        var existing = await _db.Roles.AsNoTracking().OrderBy(r => r.Name)
            .Select(r => new { r.Id, r.Name, r.Description })
            .ToListAsync(ct);
        starts.AddRange(existing.Select(r => new RightsStartDto(
            $"role:{r.Id}", $"Copy of {r.Name}", r.Description ?? string.Empty, false)));
        return starts;
    }

    public async Task<RoleRightsDto> Handle(GetRoleRightsTemplateQuery q, CancellationToken ct)
    {
        var from = (q.From ?? Blank).Trim();

        // Text after "role:" that is not a GUID matches no branch and ends as "Unknown starting
        // point."
        if (from.StartsWith("role:", StringComparison.Ordinal) && Guid.TryParse(from[5..], out var existingId))
        {
            var roles = await RolesAsync(ct);
            var source = roles.GetValueOrDefault(existingId) ?? throw new NotFoundException(nameof(ApplicationRole), existingId);
            var copy = Dto(source, roles);
            // A copy drops its id, name and full-access flag and keeps only the description. Any
            // rights the caller lacks are unticked, so the copy cannot pass them on.
            return Locked(copy with { RoleId = null, Name = string.Empty, Description = source.Description, IsSystemDefined = false, FullAccess = false }, untick: true);
        }

        if (from.StartsWith("ready:", StringComparison.Ordinal))
        {
            var setup = DefaultRoleSetups.SupermarketRoles.FirstOrDefault(s => s.Name == from[6..])
                ?? throw new NotFoundException("Ready-made role", from[6..]);
            var built = DefaultRoleSetups.Build(setup);
            // The built role is resolved against a map of only itself, so it inherits nothing from
            // stored roles.
            var dto = Dto(built, new Dictionary<Guid, ApplicationRole> { [built.Id] = built }, saved: false);
            return Locked(dto with { Name = string.Empty }, untick: true);
        }

        if (from != Blank)
        {
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                ["From"] = ["Unknown starting point."],
            });
        }

        // Blank: nothing ticked and no back-dated voucher limits.
        return Locked(new RoleRightsDto(null, string.Empty, null, false, false, null, null, RoleRightsGrid.Blank()), untick: true);
    }

    // ----- save ------------------------------------------------------------

    public async Task<RoleRightsDto> Handle(SaveRoleRightsCommand c, CancellationToken ct)
    {
        var name = (c.Name ?? string.Empty).Trim();
        var errors = new List<string>();
        if (name.Length < 2) { errors.Add("Give the role a name (2 letters or more)."); }
        if (name.Length > 100) { errors.Add($"The role name can be at most {100} letters."); }
        if ((c.Description ?? string.Empty).Length > 500) { errors.Add("The description can be at most 500 letters."); }
        // Null days passes this check and means no day limit. For example, 0 and 3650 are
        // accepted, but -1 and 3651 are not.
        if (c.MaxBackdatedVoucherDays is < 0 or > 3650)
        {
            errors.Add("Days allowed for back-dated vouchers must be 0 to 3650, or empty for no limit.");
        }
        // All field errors are gathered first and reported together under an empty key, before the
        // database is read.
        if (errors.Count > 0) { throw new ValidationAppException(new Dictionary<string, string[]> { [string.Empty] = [.. errors] }); }

        // The result of Normalise is not kept. It is called only so that a malformed grant map is
        // rejected as a Grants validation error.
        try { RoleRightsGrid.Normalise(c.Grants ?? new Dictionary<string, List<string>>()); }
        catch (ArgumentException ex) { throw new ValidationAppException(new Dictionary<string, string[]> { ["Grants"] = [ex.Message] }); }

        var roles = await RolesAsync(ct);
        var existing = c.RoleId is { } id ? roles.GetValueOrDefault(id) ?? throw new NotFoundException(nameof(ApplicationRole), id) : null;
        // A system-defined role keeps its stored name whatever was sent. The duplicate check below
        // then runs against that name, and only rights and voucher limits change.
        if (existing is { IsSystemDefined: true })
        {
            // Do not rename protected roles; adjust their rights instead.
            name = existing.Name;
        }

        var lowered = name.ToLower();
        // Names are compared case-insensitively, and the role being saved is left out. For a new
        // role, RoleId is null, so every role counts.
        if (await _db.Roles.AnyAsync(r => r.Id != c.RoleId && r.Name.ToLower() == lowered, ct))
        {
            throw new ConflictException($"A role named '{name}' already exists - choose another name.");
        }

        ApplicationRole role;
        if (existing is not null)
        {
            role = existing;
            // A full-access role is refused here, before any change is made to it.
            if (SecurityRuleEvaluator.IsUnrestrictedRole(role)) { throw new ConflictException($"'{role.Name}' always has every right - it cannot be limited. Make a new role for limited users."); }
            if (!role.IsSystemDefined)
            {
                // Deleted roles are only asked to free the name when it really changes. A change
                // of letter case alone keeps the current name.
                if (!string.Equals(role.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    await RoleNames.FreeFromDeletedRolesAsync(_db, name, ct);
                }
                role.UpdateDetails(name, Clean(c.Description));
            }
        }
        else
        {
            await RoleNames.FreeFromDeletedRolesAsync(_db, name, ct);
            role = new ApplicationRole(name, Clean(c.Description), false);
        }

        // The saver may only grant rights they hold themselves.
        var heldBefore = existing is null ? [] : RoleGrantGuard.Effective(role.Id, roles).ToList();
        // The grid must be written before the guard, because the guard checks the role's
        // permission keys as they stand after the write.
        RoleRightsGrid.Write(role, c.Grants ?? new Dictionary<string, List<string>>());
        // Without a current-user service, no grant check is made at all.
        if (_user is not null) { RoleGrantGuard.EnsureCanGrant(_user, heldBefore, role.RolePermissions.Select(p => p.PermissionKey), "a role"); }

        if (existing is null)
        {
            _db.Roles.Add(role);
            // The new role is added to the map so that the returned form can resolve its inherited
            // back-dated policy.
            roles[role.Id] = role;
        }

        // Back-dated vouchers: how far back this role's users may set a booking
        // date - days before today and/or not before a fixed date; both empty = unlimited.
        role.SetBackdatedVoucherPolicy(c.MaxBackdatedVoucherDays, c.BackdatedVoucherCutoffDate);

        await _db.SaveChangesAsync(ct);
        return Dto(role, roles);
    }

    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
