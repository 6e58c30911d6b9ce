using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Shared.Exceptions;
using FluentValidation;

namespace BranoRel.Application.Features.Users.Common;

/// <summary>
/// One place for the rules that keep centrally-administered accounts safe: only an
/// admin acts unrestricted, and nobody pushes their own security past what they hold.
/// The handlers used to each carry a copy of this logic — they drifted, and a user
/// could quietly become someone with more access than they started with; see Changelog.
/// </summary>
public static class UserAccessRules
{
    /// <summary>The boot-seeded admin login. Immovable, like the companies.</summary>
    public const string DefaultSuperAdminEmail = "CONNECT@BRANOREL.LOCAL";

    /// <summary>The real Owner's login. Above <see cref="DefaultSuperAdminEmail"/>.</summary>
    public const string DefaultOwnerEmail = "OWNER@BRANOREL.LOCAL";

    /// <summary>No token (a maintenance/system caller) or a global admin — unrestricted.</summary>
    public static bool IsUnrestricted(ICurrentUserService actor)
        => !actor.IsAuthenticated || actor.HasAllCompanyAccess;

    /// <summary>Holds the Owner role — or IS one of the two default admin accounts.</summary>
    public static bool IsSuperUser(ApplicationUser user, IEnumerable<string> roleNames)
        => roleNames.Contains("Owner")
        || user.NormalizedEmail == DefaultSuperAdminEmail
        || user.NormalizedEmail == DefaultOwnerEmail;

    /// <summary>
    /// A limited user may only act on users who share at least one company with them,
    /// and never on the Owner or the default admin account. The login list filters by
    /// this too, so a user who cannot be managed here cannot be seen here either —
    /// they are managed in the company portal of the company they belong to.
    /// </summary>
    public static bool CanManage(ICurrentUserService actor, ApplicationUser target, bool targetIsSuperUser)
        => IsUnrestricted(actor) || (!targetIsSuperUser && target.CompanyAccess.Any(
            ca => actor.HasAccessToCompany(ca.CompanyId)));

    /// <summary>
    /// A limited user may only hand out companies they have themselves — otherwise
    /// they could switch into one of those companies and act unrestricted there.
    /// </summary>
    public static void EnsureCanGrant(ICurrentUserService actor, IEnumerable<Guid> companyIds)
    {
        // An unauthenticated caller also passes here, so system calls can grant any company.
        if (IsUnrestricted(actor)) return;

        // One company outside the actor's reach refuses the whole request; nothing is granted
        // partially. An empty list always passes.
        if (companyIds.Any(id => !actor.HasAccessToCompany(id)))
            throw new ForbiddenException(
                "You can only give a user access to companies that you have access to yourself.");
    }

    /// <summary>Only the Owner may assign the Owner role — the Admin may not (Changelog 2026-09-12).</summary>
    public static void EnsureCanAssign(ICurrentUserService actor, IEnumerable<string> roleNames)
    {
        // Only the name "Owner" is checked, case-blind; other roles pass for a limited actor
        // without further checks here. The default admin login is unrestricted but not the Owner.
        if (IsUnrestricted(actor) && !string.Equals(actor.Email, DefaultSuperAdminEmail, StringComparison.OrdinalIgnoreCase)) return;

        // This checks the role names it is given: the user update passes only the roles being
        // added, the branch logins every role named.
        if (roleNames.Any(n => string.Equals(n, "Owner", StringComparison.OrdinalIgnoreCase)))
            throw new ForbiddenException("Only the Owner can give or change the Owner role.");
    }

    /// <summary>One login now serves several companies, each with its own role — so there is
    /// no "current company" to leave blank: a non-admin must answer for at least one company.</summary>
    public static void EnsureHasCompany(ICurrentUserService actor, ICollection<Guid> companyIds)
    {
        // An unrestricted actor may save a user with no companies at all; only limited actors must
        // name one.
        if (!IsUnrestricted(actor) && companyIds.Count == 0)
            throw new ValidationException("Choose at least one company for this user.");
    }

    /// <summary>
    /// Merges requested company ids into a user's existing access, without breaking the
    /// limited user's own rule: for an admin the request replaces the whole list; for a
    /// limited user it edits only the companies they can see, leaving the rest untouched.
    /// Requested companies the actor lacks access to are dropped.
    /// </summary>
    public static HashSet<Guid> MergeCompanyAccess(
        ICurrentUserService actor,
        IEnumerable<Guid> current,
        IEnumerable<Guid> requested)
    {
        // For an admin an empty request clears every company the user had.
        if (IsUnrestricted(actor))
            return [.. requested];

        // Companies the actor cannot see are carried over unchanged, because the actor never saw
        // them and so could not have meant to remove them.
        var keep = current.Where(id => !actor.HasAccessToCompany(id));
        // Example: user has A and B, actor sees only B, request is C and D with actor seeing D:
        // result is A and D.
        var adding = requested.Where(actor.HasAccessToCompany);
        // The HashSet drops duplicates in the request.
        return [.. keep, .. adding];
    }

    /// <summary>
    /// Which of a user's company ids to show. An admin sees them all; anyone else only
    /// sees the companies they have access to themselves.
    /// </summary>
    public static IEnumerable<Guid> VisibleCompanies(ICurrentUserService actor, IEnumerable<Guid> companyIds)
        => IsUnrestricted(actor)
            ? companyIds
            : companyIds.Where(actor.HasAccessToCompany);
}
