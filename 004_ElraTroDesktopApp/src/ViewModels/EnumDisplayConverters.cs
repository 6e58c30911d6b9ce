using System.Text.RegularExpressions;
using Avalonia.Data.Converters;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>Display helpers for enum-backed picker values.</summary>
public static class EnumDisplayConverters
{
    /// <summary>"PosInvoice" -> "POS Invoice", "GroupTypeBS" -> "Group Type BS".</summary>
    public static readonly IValueConverter Spaced = new FuncValueConverter<object?, string>(v =>
    {
        var s = v?.ToString() ?? string.Empty;
        // Special case, because the regex alone would give "Pos Invoice".
        if (s == "PosInvoice") return "POS Invoice";
        // Inserts a space only at a lowercase-to-uppercase boundary, so runs of capitals such as
        // "BS" stay together.
        return Regex.Replace(s, "(?<=[a-z])(?=[A-Z])", " ");
    });
}
