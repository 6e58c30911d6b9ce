using BranoRel.Domain.Entities.Inventory;

namespace BranoRel.Application.Features.AddOns.Targets;

/// <summary>
/// Legacy category-name → stock group / item matcher, used as a fallback when a target
/// isn't tied to a specific stock item or group. Groups, in order: exact group name →
/// normalized group name → digit-token match on the group → significant-word overlap
/// (the name names an extra member, e.g. "BOPP Adhesive Cello Tape" → "BOPP Cello Tape"
/// — the group that shares the most significant words wins). Items: exact item name →
/// normalized item name.
/// </summary>
public static class TargetCategoryMatcher
{
    /// <summary>The group a target category names — or whose numbered name any of its
    /// significant words share — for callers that need the whole group.</summary>
    public static StockItemGroup? FindMatchingGroup(string? categoryName, IEnumerable<StockItemGroup> stockGroups)
    {
        if (string.IsNullOrWhiteSpace(categoryName)) return null;

        var trimmed = categoryName.Trim();
        var group = stockGroups.FirstOrDefault(g => string.Equals(g.Name.Trim(), trimmed, StringComparison.OrdinalIgnoreCase));
        if (group is not null) return group;

        var normCat = Normalize(trimmed);
        group = stockGroups.FirstOrDefault(g => Normalize(g.Name) == normCat);
        if (group is not null) return group;

        // Compare the first run of digits: "54" in a category matches "Sch54MF"
        // in a group name (digits live in a token, not alone).
        var catDigits = System.Text.RegularExpressions.Regex.Match(trimmed, @"\d+").Value;
        // Matching happens only when both names contain digits and their first digit runs are
        // equal. "54" in a category matches "Sch54MF" in a group, but it does not match a group
        // whose first digits are "540".
        if (!string.IsNullOrEmpty(catDigits))
        {
            var byDigits = stockGroups.Where(g =>
            {
                var gd = System.Text.RegularExpressions.Regex.Match(g.Name, @"\d+").Value;
                return !string.IsNullOrEmpty(gd) && gd == catDigits;
            }).ToList();
            // Exactly one digit match is taken without further checks. With several matches, word
            // overlap breaks the tie.
            if (byDigits.Count == 1)
                return byDigits[0];
            if (byDigits.Count > 1)
                return PickBestByWordOverlap(trimmed, byDigits);
        }

        // Significant-word overlap: "BOPP Adhesive Cello Tape - HD" also names
        // "Adhesive" (a member of "Bopp Cello Tape With Adhesive"), which the
        // digit-only rule can't see — so count which groups the name's words
        // actually belong to. Mention order can't disambiguate: "With Adhesive"
        // precedes "Cello Tape".
        var significantWords = trimmed.Split(new[] { ' ', '-', '_', '/' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 3 && !IsCommonFillerWord(w))
            .ToList();
        // Filler and short words are dropped first, so a generic word like "box" cannot pick the
        // group on its own.
        if (significantWords.Count > 0)
        {
            var bestOverlap = 0;
            StockItemGroup? bestGroup = null;
            foreach (var g in stockGroups)
            {
                var gNorm = g.Name.ToLowerInvariant();
                // This is substring containment, not whole-word matching, so "tape" also counts
                // inside "tapes". For example, "BOPP Adhesive Cello Tape" scores 4 against "Bopp
                // Cello Tape With Adhesive".
                var overlap = significantWords.Count(w => gNorm.Contains(w.ToLowerInvariant()));
                // Strict greater-than means that on a tie the first group in enumeration order
                // wins.
                if (overlap > bestOverlap) { bestOverlap = overlap; bestGroup = g; }
            }
            if (bestOverlap > 0) return bestGroup;
        }

        return null;
    }

    /// <summary>The items a target category names: items whose name matches exactly,
    /// else after normalizing — empty when neither.</summary>
    public static List<StockItem> FindMatchingItems(string? categoryName, IEnumerable<StockItem> stockItems)
    {
        if (string.IsNullOrWhiteSpace(categoryName)) return new List<StockItem>();

        var trimmed = categoryName.Trim();

        // Every exact match is returned, not just the first, so duplicate-named items all receive
        // the rate.
        var exact = stockItems.Where(s => string.Equals(s.Name.Trim(), trimmed, StringComparison.OrdinalIgnoreCase)).ToList();
        if (exact.Count > 0) return exact;

        var normCat = Normalize(trimmed);
        var normalized = stockItems.Where(s => Normalize(s.Name) == normCat).ToList();
        if (normalized.Count > 0) return normalized;

        return new List<StockItem>();
    }

    /// <summary>Picks the candidate group whose name shares the most significant words
    /// with the target category — falls back to the first candidate if no overlap.</summary>
    private static StockItemGroup PickBestByWordOverlap(string categoryName, List<StockItemGroup> candidates)
    {
        // Words here only need two characters and no filler words are removed, unlike the
        // significant-word rule. That lets short tokens still separate groups that share the same
        // digits.
        var words = categoryName.Split(new[] { ' ', '-', '_', '/' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 2)
            .Select(w => w.ToLowerInvariant())
            .ToList();
        var best = candidates[0];
        // The score starts at -1, so the first candidate always takes the lead even with zero
        // overlap. A zero-overlap call therefore still returns a group and never null.
        var bestScore = -1;
        foreach (var c in candidates)
        {
            var cLower = c.Name.ToLowerInvariant();
            var score = words.Count(w => cLower.Contains(w));
            if (score > bestScore) { bestScore = score; best = c; }
        }
        return best;
    }

    /// <summary>
    /// Strips everything except ASCII letters and digits, so "Cello-Tape" and "cello tape" both
    /// become "cellotape". Non-ASCII letters are removed entirely.
    /// </summary>
    private static string Normalize(string input)
        => System.Text.RegularExpressions.Regex.Replace(input.ToLowerInvariant(), @"[^a-z0-9]", "");

    /// <summary>Words too generic to signal which group a target category means.</summary>
    private static bool IsCommonFillerWord(string w)
        => w.Equals("box", StringComparison.OrdinalIgnoreCase)
        || w.Equals("pack", StringComparison.OrdinalIgnoreCase)
        || w.Equals("item", StringComparison.OrdinalIgnoreCase)
        || w.Equals("group", StringComparison.OrdinalIgnoreCase);
}
