namespace ElraTro.Desktop.Core.Masters;

/// <summary>A bank's details, to save ONCE on a ledger — bank ledgers and the party's own ledger.</summary>
public sealed record BankDetails(string? BankName, string? AccountNumber, string? Ifsc, string? Branch);

/// <summary>Fills the bank details from a saved ledger — the pure rule that sheets and printed
/// invoices use when they read the bank details off a ledger.</summary>
public static class BankDetailsFill
{
    public static (BankDetails Details, string? Note) FromLedger(string? ledgerName, BankDetails ledger, BankDetails current)
    {
        // Only when the ledger has neither an account number nor IFSC are the typed details kept,
        // with only a blank bank name filled in.
        if (T(ledger.AccountNumber) == null && T(ledger.Ifsc) == null)
            return (current with { BankName = T(current.BankName) ?? T(ledger.BankName) ?? T(ledgerName) },
                $"\"{ledgerName}\" has no account number or IFSC saved yet - type them below, or alter the ledger to save them on it.");

        // Otherwise the ledger's details replace everything typed, blanks included, with IFSC in
        // upper case.
        return (new BankDetails(
            T(ledger.BankName) ?? T(ledgerName),
            T(ledger.AccountNumber),
            T(ledger.Ifsc)?.ToUpperInvariant(),
            T(ledger.Branch)), null);
    }

    /// <summary>The first ledger whose account number matches the one in the current details, if
    /// the current details have one. The details of each ledger come from `details`; the order
    /// of `ledgers` is the caller's.</summary>
    public static T? Matching<T>(IEnumerable<T> ledgers, Func<T, BankDetails> details, BankDetails current) where T : class
    {
        // With no account number on the current details nothing is matched, so blank ledgers never
        // match each other.
        if (Key<T>(current.AccountNumber).Length > 0)
            return ledgers.FirstOrDefault(l => Key<T>(details(l).AccountNumber) == Key<T>(current.AccountNumber));
        return null;
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null so the ?? chains skip it.
    /// </summary>
    internal static string? T(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // Spaces are dropped so that "1234 5678" and "12345678" count as the same account.
    internal static string Key<T>(string? s) where T : class =>
        (s ?? string.Empty).Replace(" ", string.Empty).Trim().ToUpperInvariant();
}
