/*
 * Validates the administrator fields of the setup form in a fixed order (name, user name, phone,
 * password, confirmation) and returns the first failing message, or null when all pass.
 */
using System.Text.RegularExpressions;

namespace ElraTro.Desktop.Setup;

/// <summary>The administrator to create on a new database.</summary>
public sealed record AdminAccount(string FullName, string Email, string Phone, string Password)
{
    /// <summary>Checks what was typed in; returns the first problem, or null when all is fine.</summary>
    public static string? Validate(string? fullName, string? email, string? phone, string? password, string? confirm)
    {
        if (string.IsNullOrWhiteSpace(fullName)) return "Enter the administrator's name.";
        if (fullName.Trim().Length > 200) return "The name is too long.";

        var userName = email?.Trim() ?? string.Empty;
        if (userName.Length == 0) return "Enter the user name the administrator signs in with (for example ramesh).";
        if (userName.Length > 256 || userName.Contains(' ') || userName.Count(c => c == '@') > 1 || userName.StartsWith('@') || userName.EndsWith('@'))
            return "The user name may not contain spaces (letters, digits, . _ - are fine).";
        // A name without '@' must start with a letter and be 2 to 64 characters long, so "r" fails
        // and "ramesh" passes; a name with '@' skips this pattern.
        if (!userName.Contains('@') && !Regex.IsMatch(userName, "^[A-Za-z][A-Za-z0-9._-]{1,63}$"))
            return "The user name uses letters, digits, . _ or - and starts with a letter (for example ramesh).";
        // Compared on the trimmed value without regard to case, so "CONNECT" is refused too.
        if (userName.Equals("owner@branorel.local", StringComparison.OrdinalIgnoreCase)
            || userName.Equals("connect@branorel.local", StringComparison.OrdinalIgnoreCase)
            || userName.Equals("connect", StringComparison.OrdinalIgnoreCase))
            return "That sign-in name is reserved by ElraTro. Choose your own user name.";

        // The phone is optional; spaces count toward the 10 to 15 characters, so "+91 98765 43210"
        // passes.
        if (!string.IsNullOrWhiteSpace(phone) && !Regex.IsMatch(phone.Trim(), "^\\+?[0-9 ]{10,15}$"))
            return "The mobile number should be 10 digits (optionally with +91).";

        if (string.IsNullOrEmpty(password) || password.Length < 8) return "The password must be at least 8 characters.";
        if (!password.Any(char.IsLetter) || !password.Any(char.IsDigit))
            return "The password must contain at least one letter and one number.";
        if (password == "Password123!" || password == "REPLACE_WITH_DEFAULT_PASSWORD")
            return "That is a default password. Choose your own.";
        // Ordinal comparison, so a null or differently cased confirmation fails.
        if (!string.Equals(password, confirm, StringComparison.Ordinal)) return "The two passwords do not match.";

        return null;
    }
}
