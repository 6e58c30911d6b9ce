/*
 * Maps each StockCostingMethod to a display name and a description, turns user or API text into a
 * method, and reads, checks and writes standard cost rates stored as a JSON list of date and rate
 * pairs. TryParseApi tries three things in turn: the default keyword, then an exact enum member
 * name, then TryParseTally's alias table, which matches on letters only. ParseStandardRates and
 * FormatStandardRates apply the same rules: negative rates are dropped, the last rate given for a
 * date is kept, and the result is sorted by date. IsValidStandardRatesJson is stricter and rejects
 * the whole text if any entry is bad.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Display names, descriptions and name lookups for <see cref="StockCostingMethod"/>.
/// </summary>
public static class StockCostingMethodInfo
{
    /// <summary>
    /// Enum.GetValues returns the members ordered by their underlying value, not by the order of
    /// the switch arms below.
    /// </summary>
    public static IReadOnlyList<StockCostingMethod> All { get; } =
        Enum.GetValues<StockCostingMethod>();

    /// <summary>
    /// Any value without an arm here, such as a member added later, falls back to its enum member
    /// name.
    /// </summary>
    public static string DisplayName(StockCostingMethod method) => method switch
    {
        StockCostingMethod.MovingAverage  => "Moving Average (ConnectERP)",
        StockCostingMethod.AvgCost    => "Avg. Cost",
        StockCostingMethod.MonthlyAvgCost => "Monthly Avg. Cost",
        StockCostingMethod.Fifo           => "FIFO",
        StockCostingMethod.FifoPerpetual  => "FIFO Perpetual",
        StockCostingMethod.LifoAnnual     => "LIFO Annual",
        StockCostingMethod.LifoPerpetual  => "LIFO Perpetual",
        StockCostingMethod.LastPurchaseCost   => "Last Purchase Cost",
        StockCostingMethod.StdCost   => "Std. Cost",
        StockCostingMethod.AtZeroCost       => "At Zero Cost",
        _ => method.ToString(),
    };

    /// <summary>
    /// Values without an arm get an empty description.
    /// </summary>
    public static string Description(StockCostingMethod method) => method switch
    {
        StockCostingMethod.MovingAverage  =>
            "Running weighted average after every purchase; sales leave at the average of that moment.",
        StockCostingMethod.AvgCost    =>
            "Yearly weighted average of opening stock and purchases; the closing quantity is valued at that one rate.",
        StockCostingMethod.MonthlyAvgCost =>
            "The same weighted average, struck for each calendar month.",
        StockCostingMethod.Fifo           =>
            "Closing stock is made up of the latest purchases of the year (the oldest are treated as sold).",
        StockCostingMethod.FifoPerpetual  =>
            "Oldest purchase layers are consumed first, in the order the sales really happened.",
        StockCostingMethod.LifoAnnual     =>
            "Closing stock is made up of the oldest purchases of the year (the newest are treated as sold).",
        StockCostingMethod.LifoPerpetual  =>
            "Newest purchase layers are consumed first, in the order the sales really happened.",
        StockCostingMethod.LastPurchaseCost   =>
            "The whole closing quantity at the rate of the latest purchase.",
        StockCostingMethod.StdCost   =>
            "The closing quantity at the standard cost in force on the date (falls back to Avg. Cost until one is set).",
        StockCostingMethod.AtZeroCost       =>
            "Closing stock carries no value.",
        _ => "",
    };

    /// <summary>Compares on letters only, so "Avg. Cost" and "avgcost" are the same.</summary>
    private static string Normalise(string text) =>
        new(text.Where(char.IsLetter).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Keys must already be in Normalise form, lowercase letters only, because lookups pass
    /// Normalise(text). A key with a space, dot or digit could never match. Several aliases point
    /// to one method: "Last Purchase Rate" normalises to "lastpurchaserate" and gives
    /// LastPurchaseCost, and a bare "lifo" gives LifoAnnual.
    /// </summary>
    private static readonly Dictionary<string, StockCostingMethod> TallyNames = new()
    {
        ["avgcost"] = StockCostingMethod.AvgCost,    ["averagecost"] = StockCostingMethod.AvgCost,
        ["monthlyavgcost"] = StockCostingMethod.MonthlyAvgCost,
        ["monthlyaveragecost"] = StockCostingMethod.MonthlyAvgCost,
        ["fifo"] = StockCostingMethod.Fifo,              ["fifoannual"] = StockCostingMethod.Fifo,
        ["fifoperpetual"] = StockCostingMethod.FifoPerpetual,
        ["lifo"] = StockCostingMethod.LifoAnnual,        ["lifoannual"] = StockCostingMethod.LifoAnnual,
        ["lifoperpetual"] = StockCostingMethod.LifoPerpetual,
        ["lastpurchasecost"] = StockCostingMethod.LastPurchaseCost,
        ["lastpurchase"] = StockCostingMethod.LastPurchaseCost,
        ["lastpurchaserate"] = StockCostingMethod.LastPurchaseCost,
        ["stdcost"] = StockCostingMethod.StdCost,   ["standardcost"] = StockCostingMethod.StdCost,
        ["zerocost"] = StockCostingMethod.AtZeroCost,      ["atzerocost"] = StockCostingMethod.AtZeroCost,
        ["movingaverage"] = StockCostingMethod.MovingAverage,
        ["weightedaverage"] = StockCostingMethod.MovingAverage,
    };

    public static bool TryParseTally(string? text, out StockCostingMethod method)
    {
        // The out value has to be assigned even when the blank check short-circuits and
        // TryGetValue never runs. Callers then get the enum's default together with false.
        method = default;
        // "FIFO - Perpetual" normalises to "fifoperpetual" and gives FifoPerpetual. Blank text
        // returns false before Normalise runs.
        return !string.IsNullOrWhiteSpace(text) && TallyNames.TryGetValue(Normalise(text), out method);
    }

    /// <summary>Parse a costing-method name from an API caller.</summary>
    public static bool TryParseApi(string? text, out StockCostingMethod? method, out bool isDefault)
    {
        // null, empty or "default" selects the default.
        method = null;
        isDefault = false;
        // Trimming means " Default " also selects the default. In that case method stays null.
        if (string.IsNullOrWhiteSpace(text) || text.Trim().Equals("default", StringComparison.OrdinalIgnoreCase))
        {
            isDefault = true;
            return true;
        }
        // Enum.TryParse also accepts numeric text such as "42". IsDefined rejects numbers that do
        // not name a member, so that text moves on to the alias lookup, where it fails.
        if (Enum.TryParse<StockCostingMethod>(text.Trim(), ignoreCase: true, out var parsed)
            && Enum.IsDefined(parsed))
        {
            method = parsed;
            return true;
        }
        // This is reached for spaced or punctuated names such as "Avg. Cost" and for aliases such
        // as "standard cost".
        if (TryParseTally(text, out parsed))
        {
            method = parsed;
            return true;
        }
        // On failure, method is null and isDefault is false.
        return false;
    }

    /// <summary>
    /// Reads the standard rates stored as a JSON list; invalid entries are skipped and the
    /// last rate given for a date wins.
    /// </summary>
    public static IReadOnlyList<StandardRate> ParseStandardRates(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<StandardRate>();
        }
        try
        {
            // A JSON null literal deserialises to null and is treated as an empty list.
            var list = JsonSerializer.Deserialize<List<StandardRateJson>>(json) ?? new();
            return list
                .Where(r => r.Rate >= 0 && DateOnly.TryParseExact(r.From, "yyyy-MM-dd",
                                               CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                .Select(r => new StandardRate(
                    DateOnly.ParseExact(r.From, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None),
                    r.Rate))
                .GroupBy(r => r.EffectiveFrom)
                .Select(g => g.Last())
                .OrderBy(r => r.EffectiveFrom)
                .ToList();
        }
        catch (JsonException)
        {
            // Malformed JSON, or JSON that is not a list of these objects, gives an empty list
            // instead of an exception.
            return Array.Empty<StandardRate>();
        }
    }

    public static string? FormatStandardRates(IEnumerable<StandardRate>? rates)
    {
        // This uses the same filtering and de-duplication as ParseStandardRates, so formatting and
        // then parsing gives back the same list. A null input counts as empty.
        var list = (rates ?? Enumerable.Empty<StandardRate>())
            .Where(r => r.Rate >= 0)
            .GroupBy(r => r.EffectiveFrom)
            .Select(g => g.Last())
            .OrderBy(r => r.EffectiveFrom)
            .Select(r => new StandardRateJson(r.EffectiveFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), r.Rate))
            .ToList();
        // Returns null rather than "[]" when nothing is left; IsValidStandardRatesJson accepts
        // null as valid.
        return list.Count == 0 ? null : JsonSerializer.Serialize(list);
    }

    public static bool IsValidStandardRatesJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return true;   // none is fine
        }
        try
        {
            var list = JsonSerializer.Deserialize<List<StandardRateJson>>(json);
            // Unlike ParseStandardRates, which skips bad entries, a single negative rate,
            // unparseable date or null entry makes the whole text invalid.
            return list != null && list.All(r => r != null && r.Rate >= 0 && r.From != null
                && DateOnly.TryParseExact(r.From, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The stored JSON uses the lowercase property names "from" and "rate". From holds the date as
    /// yyyy-MM-dd text.
    /// </summary>
    private sealed record StandardRateJson([property: JsonPropertyName("from")] string From,
                                           [property: JsonPropertyName("rate")] decimal Rate);
}
