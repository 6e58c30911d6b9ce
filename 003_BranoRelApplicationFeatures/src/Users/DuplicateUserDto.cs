/*
 * Immutable record holding one user's contact details, last login, ledger link and kept flag.
 */
namespace BranoRel.Application.Features.Users;

public record DuplicateUserDto(
    Guid Id, string? FullName, string Email, string? PhoneNumber, bool IsActive,
    DateTimeOffset? LastLoginAtUtc, Guid? PartyLedgerId, bool IsKept);
