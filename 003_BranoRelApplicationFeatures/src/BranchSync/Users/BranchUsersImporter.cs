/*
 * Brings a branch database's roles and HQ-managed users in line with a payload sent by HQ, then
 * saves everything with one SaveChangesAsync call. Roles are handled first, so user role names can
 * resolve against roles created in the same run. Users are matched through the HqManagedUsers
 * mapping and otherwise by sign-in name, and each match gets a new mapping row. Mapped users for
 * this company that the payload no longer lists lose access to it. ApplyRole and ApplyUser change
 * one entity each, return whether anything changed, and add warnings instead of failing.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Auth;
using BranoRel.Application.Features.Roles.Common;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Users;

/// <summary>Applies an HQ-authored user/role payload to a branch DB.</summary>
public static class BranchUsersImporter
{
    /// <summary>
    /// Counters and warnings make up the result; nothing reaches the database until the single save
    /// at the end, so an exception before it leaves the branch unchanged.
    /// </summary>
    public static async Task<BranchUsersApplyResult> ApplyAsync(
        IApplicationDbContext db, Guid companyId, BranchUsersPayload payload, CancellationToken ct)
    {
        var warnings = new List<string>();
        int rolesAdded = 0, rolesUpdated = 0, usersAdded = 0, usersUpdated = 0, usersRemoved = 0;

        // ---- Roles ------------------------------------------------------------------
        // Loaded with their graphs including the SOFT-DELETED ones, so a name still held by a deleted role
        // is not re-created as a duplicate.
        var roles = await db.Roles
            .IgnoreQueryFilters()
            .Include(r => r.RolePermissions)
            .Include(r => r.SecurityRules)
            .Include(r => r.AllowedReportKeys)
            .ToListAsync(ct);
        // Only live roles can be matched or updated; deleted ones serve only to block their names.
        var live = roles.Where(r => !r.IsDeleted).ToList();

        // key by role NAME
        var rolesByName = new Dictionary<string, ApplicationRole>(StringComparer.OrdinalIgnoreCase);
        // Names are trimmed and compared case-insensitively, the same key rolesByName uses.
        var softDeletedNames = roles.Where(r => r.IsDeleted).Select(r => r.Name.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var rolesById = live.ToDictionary(r => r.Id);
        // TryAdd keeps the first live role when two live roles share a trimmed name that differs
        // only in case.
        foreach (var r in live) rolesByName.TryAdd(r.Name.Trim(), r);

        // Roles with blank names are ignored. If the payload lists the same name twice, the first
        // entry creates or updates the role and the second is applied to that same role as an
        // update.
        foreach (var pr in payload.Roles.Where(r => !string.IsNullOrWhiteSpace(r.Name)))
        {
            var name = pr.Name.Trim();
            // An existing role whose name is Owner, ignoring case, is never changed; other
            // existing roles count as updated only when ApplyRole reports a change.
            if (!rolesByName.TryGetValue(name, out var role))
            {
                if (softDeletedNames.Contains(name))
                {
                    // A deleted role here holds this name, so a re-created row would clash with it. Leave it out.
                    warnings.Add($"Role {name}: a deleted role here has this name - restore it or rename it at HQ.");
                    continue;
                }
                role = new ApplicationRole(name, pr.Description, isSystemDefined: false);
                db.Roles.Add(role);
                rolesByName[name] = role;            // after Add, included in the wiring resolution below
                rolesById[role.Id] = role;
                // A new role can resolve its base role only among roles already in rolesByName, so
                // a base role that appears later in the payload and doesn't exist yet is not
                // found: ApplyRole warns and leaves the base unset.
                ApplyRole(role, pr, rolesByName, rolesById, warnings);
                rolesAdded++;
            }
            else if (!string.Equals(role.Name, "Owner", StringComparison.OrdinalIgnoreCase)
                     && ApplyRole(role, pr, rolesByName, rolesById, warnings))
                rolesUpdated++;
        }

        // ---- Users ------------------------------------------------------------------
        var everyUser = await db.Users.IgnoreQueryFilters()
            .Include(u => u.UserRoles)
            .Include(u => u.CompanyAccess)
            .ToListAsync(ct);
        // usersById holds only live users, so a mapping row that points to a deleted user fails
        // its lookup below and is treated as stale.
        var users = everyUser.Where(u => !u.IsDeleted).ToList();
        var usersById = users.ToDictionary(u => u.Id);
        // the mapping table isn't query-filtered, so it also carries rows for local users deleted since the link was made
        var hqManaged = await db.HqManagedUsers.ToListAsync(ct);
        // managed is limited to this company, while hqManaged keeps the mappings of every company,
        // because a local user may be linked from several branches.
        var managed = hqManaged.Where(m => m.CompanyId == companyId).ToList();
        var sentIds = new HashSet<Guid>();

        foreach (var pu in payload.Users)
        {
            // Incomplete entries are skipped without a warning and never reach sentIds, so a
            // mapped user sent without, say, a password hash is treated as no longer sent and
            // loses access at the end.
            if (pu.HqUserId == Guid.Empty || string.IsNullOrWhiteSpace(pu.Email) || string.IsNullOrWhiteSpace(pu.PasswordHash)
                || string.IsNullOrWhiteSpace(pu.FullName)) continue;
            // A repeated HqUserId is ignored, so the first entry wins.
            if (!sentIds.Add(pu.HqUserId)) continue;

            var link = managed.FirstOrDefault(m => m.HqUserId == pu.HqUserId);
            ApplicationUser? local = null;
            // When the mapping points to a live user, TryGetValue fills local and the lookup by
            // sign-in name is skipped.
            if (link is not null && !usersById.TryGetValue(link.LocalUserId, out local))
            {
                // mapping row left behind by a deleted local user: drop the stale mapping, re-resolve
                db.HqManagedUsers.Remove(link);
                managed.Remove(link);
                hqManaged.Remove(link);
                link = null;
            }
            var added = false;
            if (local is null)
            {
                // Matched against the stored NormalizedEmail of every user, deleted ones included.
                var normalized = pu.Email.Trim().ToUpperInvariant();
                // built-in accounts are never taken from HQ
                if (normalized is "CONNECT@BRANOREL.LOCAL" or "OWNER@BRANOREL.LOCAL" or "CONNECT@BRANOREL.LOCAL")
                {
                    warnings.Add($"{pu.Email}: built-in accounts are not taken from HQ.");
                    continue;
                }
                // A local user of that sign-in name is skipped when it is soft-deleted, already linked to a
                // DIFFERENT HQ user, or a dealer / customer login.
                local = everyUser.FirstOrDefault(u => u.NormalizedEmail == normalized);
                if (local is not null && local.IsDeleted)
                {
                    warnings.Add($"{pu.Email}: this sign-in name belongs to a deleted user here - skipped.");
                    continue;
                }
                if (local is not null)
                {
                    var hqUserId = pu.HqUserId;
                    var localId = local.Id;
                    // Only links to a different HQ user block the match. The same HQ user already
                    // linked to this local user from another company is allowed, which lets one
                    // local account serve several branches.
                    if (hqManaged.Any(m => m.LocalUserId == localId && m.HqUserId != hqUserId))
                    {
                        warnings.Add($"{pu.Email}: this sign-in name already belongs to another HQ user here - skipped.");
                        continue;
                    }
                    if (local.PartyLedgerId is not null)
                    {
                        warnings.Add($"{pu.Email}: this sign-in name is a dealer / customer login here - skipped.");
                        continue;
                    }
                }
                if (local is null)
                {
                    local = new ApplicationUser(pu.FullName.Trim(), pu.Email.Trim(), pu.PasswordHash);
                    local.VerifyEmail();
                    db.Users.Add(local);
                    users.Add(local);               // so later phone checks see users added in this run
                    everyUser.Add(local);
                    usersById[local.Id] = local;
                    added = true;
                }
                // The new mapping is added to both lists, so later entries in this loop see it in
                // the checks above.
                link = HqManagedUser.Create(companyId, pu.HqUserId, local.Id);
                db.HqManagedUsers.Add(link);
                managed.Add(link);
                hqManaged.Add(link);
            }

            // local is non-null here: it came from the mapping, an existing user found by sign-in
            // name, or a new user. A matched existing user counts as updated only if ApplyUser
            // changes it, never as added.
            var changed = ApplyUser(local!, pu, companyId, rolesByName, users, warnings);
            if (added) usersAdded++;
            else if (changed) usersUpdated++;
        }

        // managed users HQ no longer sent
        foreach (var gone in managed.Where(m => !sentIds.Contains(m.HqUserId)).ToList())
        {
            // The mapping row goes even when its local user no longer exists, and that case still
            // counts toward usersRemoved.
            db.HqManagedUsers.Remove(gone);
            hqManaged.Remove(gone);
            if (usersById.TryGetValue(gone.LocalUserId, out var local))
            {
                local.RevokeCompanyAccess(companyId);
                if (local.DefaultCompanyId == companyId) local.SetDefaultCompany(null);
                // gone was removed from hqManaged above, so this sees only links that remain. For
                // example, a user mapped from two companies who drops out of one keeps its login;
                // once the last mapping goes, it is deactivated.
                if (!hqManaged.Any(m => m.LocalUserId == local.Id))
                    local.Deactivate();   // no longer in ANY HQ branch
            }
            usersRemoved++;
        }

        await db.SaveChangesAsync(ct);
        return new BranchUsersApplyResult(rolesAdded, rolesUpdated, usersAdded, usersUpdated, usersRemoved, warnings);
    }

    /// <summary>
    /// Returns true when any part of the role changed. Each section compares first and calls a
    /// mutator only on a difference.
    /// </summary>
    private static bool ApplyRole(ApplicationRole role, BranchRolePayload pr,
        IReadOnlyDictionary<string, ApplicationRole> rolesByName,
        IReadOnlyDictionary<Guid, ApplicationRole> rolesById,
        List<string> warnings)
    {
        var changed = false;

        // System-defined roles keep their description; null and empty count as equal, so they
        // don't flag a change.
        if (!role.IsSystemDefined && (role.Description ?? "") != (pr.Description ?? ""))
        {
            role.UpdateDetails(role.Name, pr.Description);
            changed = true;
        }

        // permission set
        var wanted = pr.PermissionKeys.Where(k => !string.IsNullOrWhiteSpace(k)).ToHashSet(StringComparer.Ordinal);
        // Keys compare ordinally, so keys differing only in case count as different and are
        // revoked and granted.
        var current = role.RolePermissions.Select(p => p.PermissionKey).ToHashSet(StringComparer.Ordinal);
        foreach (var key in current.Except(wanted)) { role.RevokePermission(key); changed = true; }
        foreach (var key in wanted.Except(current)) { role.GrantPermission(key); changed = true; }

        var wantedReports = pr.AllowedReportKeys.Where(k => !string.IsNullOrWhiteSpace(k)).ToHashSet(StringComparer.Ordinal);
        var currentReports = role.AllowedReportKeys.Select(k => k.ReportKey).ToHashSet(StringComparer.Ordinal);
        foreach (var key in currentReports.Except(wantedReports)) { role.RevokeReportKey(key); changed = true; }
        foreach (var key in wantedReports.Except(currentReports)) { role.AllowReportKey(key); changed = true; }

        // base role
        Guid? wantedBase = null;
        // A blank BaseRoleName leaves wantedBase null, which clears any existing base role.
        if (!string.IsNullOrWhiteSpace(pr.BaseRoleName))
        {
            // The base must exist, must not be the role itself, and must not close a loop through
            // rolesById.
            if (rolesByName.TryGetValue(pr.BaseRoleName.Trim(), out var baseRole)
                && baseRole.Id != role.Id
                && !RoleInheritanceResolver.WouldCreateCycle(role.Id, baseRole.Id, rolesById))
            {
                wantedBase = baseRole.Id;
            }
            else
            {
                warnings.Add($"Role {role.Name}: base role {pr.BaseRoleName} could not be set here.");
                // An unresolvable base keeps the current base rather than clearing it.
                wantedBase = role.BaseRoleId;
            }
        }
        if (role.BaseRoleId != wantedBase) { role.SetBaseRole(wantedBase); changed = true; }

        // backdated voucher policy
        var days = pr.MaxBackdatedVoucherDays is null or >= 0 ? pr.MaxBackdatedVoucherDays : (int?)null;
        // A negative day count from HQ is stored as null, while zero or more is kept: -3 becomes
        // null and 7 stays 7.
        if (role.MaxBackdatedVoucherDays != days || role.BackdatedVoucherCutoffDate != pr.BackdatedVoucherCutoffDate)
        {
            role.SetBackdatedVoucherPolicy(days, pr.BackdatedVoucherCutoffDate);
            changed = true;
        }

        // The eight flags are set together in one call whenever any of them differs.
        if (role.AllowSaveReportViews != pr.AllowSaveReportViews
         || role.AllowDeleteReportViews != pr.AllowDeleteReportViews
         || role.AllowManageWhatsAppNumbers != pr.AllowManageWhatsAppNumbers
         || role.SetPrintVoucherBeforeSaving != pr.SetPrintVoucherBeforeSaving
         || role.AllowOverrideTaxDetails != pr.AllowOverrideTaxDetails
         || role.ExcludeOnAccountBillAllocations != pr.ExcludeOnAccountBillAllocations
         || role.AllowCompanyConnect != pr.AllowCompanyConnect
         || role.UseRemoteAuth != pr.UseRemoteAuth)
        {
            role.SetSecurityPolicies(pr.AllowSaveReportViews, pr.AllowDeleteReportViews, pr.AllowManageWhatsAppNumbers,
                pr.SetPrintVoucherBeforeSaving, pr.AllowOverrideTaxDetails, pr.ExcludeOnAccountBillAllocations,
                pr.AllowCompanyConnect, pr.UseRemoteAuth);
            changed = true;
        }

        // report restrictions
        var wantedRules = pr.SecurityRules
            .Where(s => !string.IsNullOrWhiteSpace(s.Facility))
            .Select((s, i) => (s.RuleType, s.AccessType, Facility: s.Facility.Trim(), SortOrder: s.SortOrder > 0 ? s.SortOrder : i + 1))
            .ToList();
        // Wanted facilities are trimmed and stored ones are not, so a stored value with
        // surrounding spaces always counts as a change. Missing sort orders take the 1-based
        // position among non-blank rules: sort orders 0, 5, 0 become 1, 5, 3.
        var currentRules = role.SecurityRules.OrderBy(s => s.SortOrder)
            .Select(s => (s.RuleType, s.AccessType, s.Facility, s.SortOrder)).ToList();
        // The tuples are compared in order, so the same rules in another order replace the whole
        // set.
        if (!wantedRules.SequenceEqual(currentRules))
        {
            role.SetSecurityRules(wantedRules.Select(s =>
                new RoleSecurityRule(role.Id, s.RuleType, s.AccessType, s.Facility, s.SortOrder)));
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Changes one user to match HQ and returns whether anything changed.
    /// </summary>
    private static bool ApplyUser(ApplicationUser local, BranchUserPayload pu, Guid companyId,
        IReadOnlyDictionary<string, ApplicationRole> rolesByName, IReadOnlyList<ApplicationUser> users, List<string> warnings)
    {
        var changed = false;

        var name = pu.FullName.Trim();
        if (local.FullName != name) { local.Rename(name); changed = true; }

        // A new hash also unlocks the account.
        if (local.PasswordHash != pu.PasswordHash)
        {
            local.SetPasswordHash(pu.PasswordHash);
            local.Unlock();
            changed = true;
        }

        var phone = string.IsNullOrWhiteSpace(pu.PhoneNumber) ? null : pu.PhoneNumber.Trim();
        // Numbers are compared through PhoneNumbers.Last10, so two values that give the same
        // result count as unchanged.
        if (PhoneNumbers.Last10(local.PhoneNumber) != PhoneNumbers.Last10(phone))
        {
            // Another user here may already carry this mobile; leave that one number out.
            var taken = PhoneNumbers.Last10(phone);
            // The empty result is never treated as taken, so clearing a number always goes
            // through. users holds live users plus those added in this run.
            if (taken.Length > 0 && users.Any(u => u.Id != local.Id && PhoneNumbers.Last10(u.PhoneNumber) == taken))
            {
                warnings.Add($"{pu.Email}: mobile {phone} is used by another user here - left out.");
            }
            else
            {
                local.SetPhoneNumber(phone);
                changed = true;
            }
        }

        // HQ manages these users' credentials, so a pending reset and any local security question
        // are cleared on every apply.
        if (local.MustResetPassword) { local.SetMustResetPassword(false); changed = true; }

        if (local.SecurityQuestion is not null || local.SecurityAnswer is not null)
        {
            local.SetSecurityQuestion(null, null);
            changed = true;
        }

        // Active state follows HQ in both directions.
        if (pu.IsActive && !local.IsActive) { local.Activate(); changed = true; }
        else if (!pu.IsActive && local.IsActive) { local.Deactivate(); changed = true; }

        // role: exactly one, the one HQ names
        if (rolesByName.TryGetValue(pu.RoleName.Trim(), out var role))
        {
            // drop any other role alongside the managed role
            foreach (var stale in local.UserRoles.Where(r => r.RoleId != role.Id).Select(r => r.RoleId).ToList())
            {
                // Every other role is removed, leaving only the role HQ names. If that name
                // doesn't resolve, the user's roles stay as they are and a warning is added.
                local.RemoveRole(stale);
                changed = true;
            }
            if (local.UserRoles.All(r => r.RoleId != role.Id)) { local.AssignRole(role.Id); changed = true; }
        }
        else warnings.Add($"{pu.Email}: role {pu.RoleName} was not sent - the user's role is unchanged.");

        // the user needs a company access row for this branch
        if (local.CompanyAccess.All(c => c.CompanyId != companyId)) { local.GrantCompanyAccess(companyId); changed = true; }

        // Granting access to this company counts as a change, so a newly linked user is always
        // reported as changed.
        return changed;
    }
}
