using System.Text.Json;

namespace BranoRel.Application.Features.SupplierSchemes;

/// <summary>
/// Slabs are stored as a JSON list; a scheme's slabs are read and written whole.
/// </summary>
internal static class SchemeJson
{
    /// <summary>
    /// Web defaults read property names without regard to case, so camelCase JSON maps onto the
    /// slab's properties.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static List<SchemeSlab> Read(string? json)
    {
        try
        {
            // A null column reads as an empty ladder; a JSON "null" literal also yields an empty
            // list.
            return JsonSerializer.Deserialize<List<SchemeSlab>>(json ?? "[]", Options) ?? [];
        }
        catch (JsonException)
        {
            // Malformed JSON gives an empty ladder rather than failing the read.
            return [];
        }
    }

    /// <summary>
    /// One clean pass over what the operator typed: drop rows without a positive target and duplicate
    /// targets, tidy the reward kind and note, and order the ladder by target.
    /// </summary>
    public static List<SchemeSlab> Clean(IEnumerable<SchemeSlab>? slabs) => (slabs ?? Enumerable.Empty<SchemeSlab>())
        .Where(s => s.Target > 0)
        .GroupBy(s => decimal.Round(s.Target, 3, MidpointRounding.AwayFromZero))
        .Select(g => g.First() with
        {
            Target      = decimal.Round(g.First().Target, 3, MidpointRounding.AwayFromZero),
            RewardKind  = string.IsNullOrWhiteSpace(g.First().RewardKind) ? "Other" : g.First().RewardKind.Trim(),
            RewardValue = Math.Max(0, decimal.Round(g.First().RewardValue, 2, MidpointRounding.AwayFromZero)),
            RewardNote  = string.IsNullOrWhiteSpace(g.First().RewardNote) ? null : g.First().RewardNote!.Trim(),
        })
        .OrderBy(s => s.Target)
        .ToList();

    /// <summary>What the slab pays as one line of text.</summary>
    public static string Reward(SchemeSlab s)
    {
        // Indian grouping, so 150000 shows as 1,50,000.
        var inr = System.Globalization.CultureInfo.GetCultureInfo("en-IN");
        var kind = s.RewardKind ?? "Other";
        // A kind holding '%' shows the value as percent, one holding '₹' as rupees; any other kind
        // shows rupees in brackets only when the value is positive.
        var amount = kind.Contains('%')
            ? $"{kind.Replace("%", "").Trim()} {s.RewardValue:0.##}%"
            : kind.Contains('₹')
                ? $"{kind.Replace("₹", "").Trim()} ₹{s.RewardValue.ToString("N0", inr)}"
                : s.RewardValue > 0 ? $"{kind} (₹{s.RewardValue.ToString("N0", inr)})" : kind;
        // A blank note adds nothing, so no trailing dash appears.
        return string.IsNullOrWhiteSpace(s.RewardNote) ? amount : $"{amount} - {s.RewardNote}";
    }
}
