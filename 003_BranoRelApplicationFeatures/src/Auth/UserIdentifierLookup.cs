using System.Linq.Expressions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Identity;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Auth;

/// <summary>
/// How an account is found from what was typed: the e-mail, the full name, the part of the
/// e-mail before the @, or a phone number in any of the shapes it is typed.
/// </summary>
public static class UserIdentifierLookup
{
    /// <summary>
    /// The accounts that COULD be them, as one database query.
    /// </summary>
    public static IQueryable<ApplicationUser> Candidates(IQueryable<ApplicationUser> users, IdentifierKey key)
    {
        // Locals are used so the query provider gets plain values to bind; the key's members are
        // not translated into the query.
        var lower = key.LowerInput;
        var normalized = key.NormalizedEmail;
        var emailPrefix = key.LowerInput + "@";
        var digits = key.Digits;

        if (key.IsMobile)
        {
            // The last six digits of the mobile gather every account that may hold it, whatever
            // shape the number was stored in; Narrow keeps only the exact ones.
            var tail = key.Phone10[6..];
            return users.Where(u =>
                u.NormalizedEmail == normalized
                || u.Email.ToLower() == lower
                || u.FullName.ToLower() == lower
                || u.Email.ToLower().StartsWith(emailPrefix)
                || (u.PhoneNumber != null && u.PhoneNumber.Contains(tail)));
        }

        // An empty Digits would match every row whose stored phone is empty, so the phone test is
        // dropped when there are no digits.
        return users.Where(u =>
            u.NormalizedEmail == normalized
            || u.Email.ToLower() == lower
            || u.FullName.ToLower() == lower
            || u.Email.ToLower().StartsWith(emailPrefix)
            || (digits != "" && u.PhoneNumber == digits));
    }

    public static async Task<ApplicationUser?> FindAsync(IApplicationDbContext db, string identifier, CancellationToken cancellationToken)
    {
        var key = IdentifierKey.From(identifier);
        var found = Narrow(await Candidates(db.Users, key).ToListAsync(cancellationToken), key);
        // Where the identifier is ambiguous the answer is null, the same as when nothing is found.
        return found.Count == 1 ? found[0] : null;
    }

    /// <summary>Does this row really mean the identifier that was typed in?</summary>
    public static bool Matches(ApplicationUser u, IdentifierKey key) =>
        u.NormalizedEmail == key.NormalizedEmail
        || u.Email.ToLowerInvariant() == key.LowerInput
        || u.FullName.ToLowerInvariant() == key.LowerInput
        || u.Email.ToLowerInvariant().StartsWith(key.LowerInput + "@", StringComparison.Ordinal)
        || MatchesPhone(u, key);

    private static bool MatchesPhone(ApplicationUser u, IdentifierKey key) =>
        key.IsMobile ? PhoneNumbers.Last10(u.PhoneNumber) == key.Phone10
                     : key.Digits != "" && u.PhoneNumber == key.Digits;

    /// <summary>
    /// Which way the identifier was recognised - lower is stronger.
    /// </summary>
    private static int Tier(ApplicationUser u, IdentifierKey key)
    {
        if (u.NormalizedEmail == key.NormalizedEmail) return 0; // it IS their e-mail / user name
        return MatchesPhone(u, key) ? 1 : 2;                    // their phone / anything else
    }

    /// <summary>
    /// The accounts that really match the identifier, narrowed down: only the strongest tier,
    /// active accounts before inactive ones, and a single primary account where all of them
    /// belong to the same party. A sign-in and a registration decide by this same function.
    /// </summary>
    public static IReadOnlyList<ApplicationUser> Narrow(IEnumerable<ApplicationUser> found, IdentifierKey key)
    {
        // Only the rows that really match, each account once.
        var users = found.Where(u => Matches(u, key)).GroupBy(u => u.Id).Select(g => g.First()).ToList();
        // Each step returns early once at most one account is left; an empty list means no match.
        if (users.Count <= 1) return users;

        var bestTier = users.Min(u => Tier(u, key));
        users = users.Where(u => Tier(u, key) == bestTier).ToList();
        if (users.Count <= 1) return users;

        // Inactive accounts survive only when all the tied accounts are inactive.
        if (users.Any(u => u.IsActive)) users = users.Where(u => u.IsActive).ToList();
        if (users.Count <= 1) return users;

        // Accounts that are still tied and belong to different parties are all returned, so
        // callers see the ambiguity.
        return AreSameParty(users) ? [PickPrimary(users)] : users;
    }

    /// <summary>
    /// Are these really the SAME person signing in several ways? Only when all of them belong
    /// to the same party. Without a party on the rows they count as different people.
    /// </summary>
    public static bool AreSameParty(IReadOnlyList<ApplicationUser> users) =>
        users.Count > 0 && users[0].PartyLedgerId is not null
        && users.All(u => u.PartyLedgerId == users[0].PartyLedgerId);

    /// <summary>
    /// The one account the identity is taken from: active first, then the most recent sign-in,
    /// then the earliest made, then by id - so the answer is always exactly one.
    /// </summary>
    public static ApplicationUser PickPrimary(IEnumerable<ApplicationUser> users) =>
        users.OrderByDescending(u => u.IsActive)
            .ThenByDescending(u => u.LastLoginAtUtc ?? DateTimeOffset.MinValue)
            .ThenBy(u => u.CreatedAtUtc)
            .ThenBy(u => u.Id)
            .First();
}
