using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace ElraTro.Desktop.Core.Reports;

/// <summary>
/// Tolerant readers over the Portal API's JSON. Every report body stays a <see cref="JsonElement"/>;
/// we only pull the scalars a table needs, and we never assume a property exists.
/// </summary>
internal static class J
{
    /// <summary>True when the property exists and isn't JSON null.</summary>
    public static bool Has(this JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined);

    /// <summary>
    /// Numbers keep their raw JSON text, so a numeric invoice number is not reformatted. Booleans
    /// read as "Yes"/"No", and arrays or objects give "".
    /// </summary>
    public static string S(this JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.GetRawText(),     // keep exact text, e.g. an invoice number
            JsonValueKind.True => "Yes",
            JsonValueKind.False => "No",
            _ => "",
        } : "";

    /// <summary>Missing/null/non-numeric -> 0. Amounts are never allowed to throw.</summary>
    public static decimal D(this JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : 0m;

    /// <summary>Preserves "unknown" - used where a null means something (e.g. average cost).</summary>
    public static decimal? DN(this JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : null;

    /// <summary>
    /// A non-integral or out-of-Int32 number falls back through D and the decimal cast. A cast
    /// truncates toward zero, so 2.7 gives 2, and a value beyond the int range throws.
    /// </summary>
    public static int I(this JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : (int)D(e, n);

    /// <summary>
    /// Same truncation as I, but missing or non-numeric stays null instead of becoming 0.
    /// </summary>
    public static int? IN(JsonElement e, string n) => DN(e, n) is { } d ? (int)d : null;

    /// <summary>
    /// Only a JSON true counts. The string "true" and the number 1 both read as false.
    /// </summary>
    public static bool B(this JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Anything not a string, or a string that does not parse as a Guid, gives null. Guid.Empty
    /// also gives null.
    /// </summary>
    public static Guid? G(this JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
        && Guid.TryParse(v.GetString(), out var g) && g != Guid.Empty ? g : null;

    /// <summary>C# serialises DateOnly as "2026-05-22"; tolerate a trailing time.</summary>
    public static DateOnly? Dt(JsonElement e, string n)
    {
        // Going through S means a number here becomes its raw text and then fails the date parse.
        var s = S(e, n);
        // Anything shorter than "yyyy-MM-dd" cannot hold a date.
        if (s.Length < 10) return null;
        // Only the first ten characters are parsed, so "2026-05-22T10:00:00" reads as the date
        // alone.
        return DateOnly.TryParseExact(s[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    }

    /// <summary>
    /// When missing, this returns default(JsonElement), whose kind is Undefined. The other readers
    /// then treat it as absent rather than throwing.
    /// </summary>
    public static JsonElement O(this JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) ? v : default;

    /// <summary>Empty when missing or not an array - so a hierarchy's children list is always usable.</summary>
    public static IEnumerable<JsonElement> A(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();

    /// <summary>The list a paged envelope's <c>items</c> holds; also accepts a bare array.</summary>
    public static IEnumerable<JsonElement> Items(JsonElement e) =>
        e.ValueKind == JsonValueKind.Array ? e.EnumerateArray() : A(e, "items");

    /// <summary>A JSON array of scalars -> strings (e.g. <c>responsibilities: ["sales", "purchase"]</c>).</summary>
    public static List<string> Strings(JsonElement e, string n) =>
        A(e, n).Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : x.GetRawText()).ToList();

    /// <summary>
    /// Non-numeric entries become 0 rather than being dropped, so positions still line up with a
    /// parallel list.
    /// </summary>
    public static List<decimal> Numbers(JsonElement e, string n) =>
        A(e, n).Select(x => x.ValueKind == JsonValueKind.Number ? x.GetDecimal() : 0m).ToList();

    /// <summary>Ledger sides come as "Debit"/"Credit": anything starting with "C" is "Cr", everything else "Dr".</summary>
    public static string Side(JsonElement e, string n) => S(e, n).StartsWith("C", StringComparison.OrdinalIgnoreCase) ? "Cr" : "Dr";

}
