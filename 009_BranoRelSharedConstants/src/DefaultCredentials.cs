namespace BranoRel.Shared.Constants;

/// <summary>
/// The seed passwords everyone knows (never accepted as a user's own password), and the name an
/// internal account signs in with.
/// </summary>
public static class DefaultCredentials
{
    /// <summary>Accounts made by ElraTro itself carry this internal mail domain.</summary>
    private const string InternalDomain = "@branorel.local";

    public static readonly IReadOnlyList<string> KnownDefaults = ["<default-owner-password>", "<legacy-default-password>"];

    public static bool IsKnownDefault(string? password)
        => password is not null && KnownDefaults.Contains(password, StringComparer.Ordinal);

    /// <summary>
    /// What the user types to sign in: for an internal account the part before the '@'
    /// (owner@branorel.local → owner), for any other address the address itself.
    /// </summary>
    public static string SignInName(string email)
        => email.EndsWith(InternalDomain, StringComparison.OrdinalIgnoreCase)
            ? email[..^InternalDomain.Length]
            : email;
}
