namespace ElraTro.Desktop.Core.Security;

/// <summary>
/// Pure encoding/decoding of the per-user voucher-category allowance.
/// Null saved data means full access, so existing accounts keep working.
/// </summary>
public static class VoucherAccess
{
    /// <summary>
    /// Encodes the allowed categories: null (no restriction / all entry
    /// pages) when no list is given, otherwise the distinct CSV.
    /// </summary>
    public static string? ToSaved(IEnumerable<string>? categories)
        => categories is null ? null
            : string.Join(",", categories.Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c.Trim()).Distinct(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Whether a voucher category (e.g. "Sales" — the saved
    /// CashbookVoucherCategory name) may be entered: absent data means
    /// unrestricted.
    /// </summary>
    public static bool MayEnter(string? saved, string category)
        => saved is null
           || saved.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                   .Contains(category, StringComparer.OrdinalIgnoreCase);
}
