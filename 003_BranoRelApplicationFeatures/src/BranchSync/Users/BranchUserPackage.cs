using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Enums;
using MediatR;

namespace BranoRel.Application.Features.BranchSync.Users;

/// <summary>
/// The HQ side of the user sync - picks up the named staff of one company and hands them to the
/// branch that should have them.
///
/// What crosses the wire is deliberately a whole list for the branch, the same choice the party
/// side made. The volume is small, so sending the lot every time is the clean option and there
/// is no second protocol to get wrong when a role or a rule is renamed.
///
/// Identities tied to one installation stay <b>out of the package</b>: the built-in owner and
/// support accounts and the ledger-scoped dealer and customer logins. Carrying any of them across
/// either leaks an HQ-only fact or silently reverses a real revocation on the branch.
///
/// The package carries roles and users side by side, because a user is meaningless without
/// their role.
/// </summary>
public static class BranchLoginRules
{
    /// <summary>
    /// Says why a login is <b>not</b> sent to a branch, or returns <c>null</c> when it is one
    /// that may be sent.
    ///
    /// HQ builds this package, so it is the only side that *knows* which account is which;
    /// doing the classifying here stops the rule being re-derived slightly differently on each
    /// branch.
    ///
    /// The built-in owner and support accounts do not go: they belong to each installation.
    ///
    /// Dealer / customer logins do not go: each is scoped to one party ledger, and a branch
    /// has its own ledger with unrelated ids, so a head-office login would be an orphan there.
    ///
    /// Matching is on the normalised email, which the entity maintains itself, rather than on a
    /// second flag.
    /// </summary>
    public static string? CannotSendReason(ApplicationUser user)
    {
        // The literals below are upper-case because they are compared against the normalised
        // email, so a change of casing here would stop the match.
        var email = user.NormalizedEmail;
        // Any one of these addresses blocks the send before the ledger check runs, so the reason
        // given for the built-in accounts always takes precedence.
        if (email == "CONNECT@BRANOREL.LOCAL" ||
            email == "OWNER@BRANOREL.LOCAL" ||
            email == "CONNECT@BRANOREL.LOCAL")
            return "The built-in owner and support accounts belong to each installation and are not sent to branches - create a named user for the branch.";

        // Any non-null ledger id excludes the login, whatever role it holds; only logins with no
        // ledger scope reach the null return.
        if (user.PartyLedgerId is not null)
            return "Dealer / customer logins are tied to a ledger and are not sent to branches.";

        // Null is the only "may send" answer, so callers must treat any non-null string as a
        // refusal and can show it to the operator as is.
        return null;
    }
}

public sealed class BranchUsersPayload
{
    /// <summary>
    /// Starts at 1 on every payload built here, giving the receiving side a version to check before
    /// it reads the lists.
    /// </summary>
    public int Schema { get; init; } = 1;

    /// <summary>
    /// Roles travel in the same payload as users because each user refers to a role only by name,
    /// which must resolve against this list or one already on the branch.
    /// </summary>
    public List<BranchRolePayload> Roles { get; init; } = [];

    public List<BranchUserPayload> Users { get; init; } = [];
}

/// <summary>
/// One report-security rule as it crosses the wire, kept as a separate type so that a report
/// view's shape on screen and its shape on the wire can change apart. The receiving side attaches
/// each rule to its own copy of the sender's report view.
/// </summary>
public sealed record BranchSecurityRulePayload(
    SecurityRuleType RuleType,
    SecurityAccessType AccessType,
    string Facility,
    int SortOrder);

public sealed class BranchRolePayload
{
    public string Name { get; init; } = "";

    public string? Description { get; init; }

    public bool IsSystemDefined { get; init; }

    public string? BaseRoleName { get; init; }

    /// <summary>
    /// Permissions go by key string rather than id, since ids differ between the two databases.
    /// </summary>
    public List<string> PermissionKeys { get; init; } = [];

    /// <summary>
    /// The role's <b>report</b> screens - its <c>RoleReportMenuItem</c> rows, carried verbatim;
    /// the receiving side replaces the role's rows with exactly this list.
    /// </summary>
    public List<string> AllowedReportKeys { get; init; } = [];

    /// <summary>
    /// Both report-view flags default to true, so a payload that never sets them grants saving and
    /// deleting.
    /// </summary>
    public bool AllowSaveReportViews { get; init; } = true;

    public bool AllowDeleteReportViews { get; init; } = true;

    public int? MaxBackdatedVoucherDays { get; init; }

    public DateOnly? BackdatedVoucherCutoffDate { get; init; }

    public bool AllowManageWhatsAppNumbers { get; init; }

    public bool SetPrintVoucherBeforeSaving { get; init; }

    public bool AllowOverrideTaxDetails { get; init; }

    public bool ExcludeOnAccountBillAllocations { get; init; }

    public bool AllowCompanyConnect { get; init; }

    public bool UseRemoteAuth { get; init; }

    /// <summary>
    /// Empty by default; when no rules are set, the role carries no report-security rules.
    /// </summary>
    public List<BranchSecurityRulePayload> SecurityRules { get; init; } = [];
}

public sealed class BranchUserPayload
{
    /// <summary>
    /// The real identity key. Without it the receiving side has to decide "same person?" by
    /// matching email, and an email is mutable - a rename on HQ would arrive as a *new* user and
    /// orphan every branch's copy of the old login. Same reason the party payload carries
    /// <c>HqLedgerId</c>.
    /// </summary>
    public Guid HqUserId { get; init; }

    public string FullName { get; init; } = "";

    public string Email { get; init; } = "";

    /// <summary>
    /// The **hash**, and it is named to say so - see <see cref="ApplicationUser.PasswordHash"/>.
    /// A cleartext field here would put every staff password onto the wire.
    /// </summary>
    public string PasswordHash { get; init; } = "";

    /// <summary>
    /// Defaults to active, so an inactive login must set this explicitly or it arrives enabled.
    /// </summary>
    public bool IsActive { get; init; } = true;

    /// <summary>Keyed on the role's **name** - the one stable spelling two databases both hold.</summary>
    public string RoleName { get; init; } = "";

    /// <summary>
    /// Optional; null means the user has no phone number on HQ.
    /// </summary>
    public string? PhoneNumber { get; init; }
}

/// <summary>
/// What HQ hands a desktop company for the Users screen.
///
/// Strictly read-only, same as every other package query: the desktop decides when to ask
/// and a failure is handled there, so a packaging error can only ever read as "pull failed"
/// and never block the operator.
/// </summary>
public sealed record GetBranchUsersPackageQuery(Guid CompanyId, Guid BranchId)
    : IRequest<BranchUsersPayload>, ICompanyScopedRequest;
