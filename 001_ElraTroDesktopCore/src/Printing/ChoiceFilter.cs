namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// Searchable-picker matching for the barcode dialog's filters. Every whitespace word has to hit the
/// name, description or group text, in any order.
/// </summary>
public static class ChoiceFilter
{
    public static bool Matches(string? query, string name, string? description = null, string? group = null)
    {
        // Only plain spaces separate words, and TrimEntries then removes tabs or other whitespace
        // around each word.
        var words = (query ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0)
            return true;
        // Pack sizes are written with a multiplication sign; treat it as a plain x on both sides.
        var text = string.Join(' ', name, description ?? string.Empty, group ?? string.Empty).Replace('×', 'x');
        // And search the same text with its spaces removed, so a typed "15000ml×5l" still lands on a name
        // that wrote the pack size with spaces.
        var compact = text.Replace(" ", string.Empty);
        // Words get the same × to x mapping as the text. Each word may match either form of the
        // text, but a word is never split to match across fields.
        return words.Select(w => w.Replace('×', 'x')).All(w =>
            text.Contains(w, StringComparison.OrdinalIgnoreCase) ||
            compact.Contains(w, StringComparison.OrdinalIgnoreCase));
    }
}
