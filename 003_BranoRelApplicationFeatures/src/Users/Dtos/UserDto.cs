namespace BranoRel.Application.Features.Users.Dtos;

/// <summary>
/// One company a user can act in: the company's id and its trading name.
/// Used to show the company selector to a logged-in, non-privileged user,
/// derived from their existing access rows.
/// </summary>
public record UserCompanyAccessSummaryDto(Guid CompanyId, string CompanyName);

/// <summary>
/// Roles and CompanyAccess are separate lists, so a user's roles are not shown per company here;
/// PartyLedgerId stays null unless the login is a portal login.
/// </summary>
public record UserDto(
    Guid Id,
    string FullName,
    string Email,
    bool IsActive,
    bool IsEmailVerified,
    bool IsLockedOut,
    DateTimeOffset? LastLoginAtUtc,
    IReadOnlyList<UserRoleSummaryDto> Roles,
    IReadOnlyList<UserCompanyAccessSummaryDto> CompanyAccess,
    string? PhoneNumber = null,
    string? SecurityQuestion = null,
    // The company ledger a CUSTOMER / SUPPLIER portal login is tied to, so the edit screen
    // can OFFER that account (search-and-pick a party that has no login yet) right here.
    // Null for staff logins.
    Guid? PartyLedgerId = null);
