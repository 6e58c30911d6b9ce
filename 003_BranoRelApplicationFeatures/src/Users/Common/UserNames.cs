using System.Text.RegularExpressions;

namespace BranoRel.Application.Features.Users.Common;

/// <summary>
/// A login's NAME is its identity to the person using the system — the Users list, pickers,
/// audit. So login names must be unique: two "Ali"s would be indistinguishable alike, and a
/// screen that resolves a person by name would send work to the wrong one.
///
/// The COMPARISON is on the cleaned, trimmed name, ignoring case — "Ali" and "ali " are the
/// same name.
/// </summary>
public static class UserNames
{
    /// <summary>
    /// Runs of any whitespace, including tabs and newlines, become one space, so "Ali  Khan" and
    /// "Ali Khan" clean to the same name. Null becomes an empty string.
    /// </summary>
    public static string Clean(string? name)
        => Regex.Replace((name ?? string.Empty).Trim(), @"\s+", " ");

    /// <summary>The comparison key: case-blind, space-collapsed.</summary>
    public static string Key(string? name) => Clean(name).ToLowerInvariant();

    /// <summary>
    /// The message for the refusal. It says HOW to resolve it — the way that works is to add
    /// something to make it unique, and a user left with only "already exists" has nothing
    /// to act on.
    /// </summary>
    public static string DuplicateMessage(string cleanName)
        => $"A user named '{cleanName}' already exists. User names must be unique - use a "
         + "different name (for example add the surname, place or department).";

    /// <summary>
    /// Which sentence the user gets depends on WHAT owns the name. A customer / supplier
    /// PORTAL login gets its own sentence; the staff-vs-staff case stays below; an inactive
    /// login's is a third sentence, because "already exists" is exactly what would send the
    /// user the wrong way — the only way past it is in the Users list.
    /// </summary>
    public static string DuplicateMessage(string cleanName, bool isPartyLogin, bool isActive)
    {
        // The portal sentence wins whether or not that login is active.
        if (isPartyLogin)
            return $"'{cleanName}' is already the name of a customer / supplier portal login "
                 + "(Users list, marked as party login). User names must be unique - add the "
                 + $"surname, place or department (e.g. '{cleanName} - Counter').";

        // An inactive owner gets the reactivate hint instead of the plain duplicate message.
        return isActive
            ? DuplicateMessage(cleanName)
            : $"A switched-off user named '{cleanName}' already exists. Open that user in the "
                 + "Users list and tick Active, or use a different name.";
    }
}
