/*
 * Holds one sign-in identifier in several forms that lookups compare against: trimmed, lowercase,
 * uppercase, digits only, and last ten digits.
 */
namespace BranoRel.Application.Features.Auth;

public sealed record IdentifierKey(
    string Raw,
    string LowerInput,
    string NormalizedEmail,
    string Digits,
    string Phone10)
{
    public bool IsMobile => Phone10.Length == 10;

    public static IdentifierKey From(string identifier)
    {
        // A null identifier becomes an empty string instead of throwing.
        var raw = (identifier ?? string.Empty).Trim();
        var digits = PhoneNumbers.Digits(raw);
        return new(raw, raw.ToLowerInvariant(), raw.ToUpperInvariant(), digits, PhoneNumbers.Last10(raw));
    }
}
