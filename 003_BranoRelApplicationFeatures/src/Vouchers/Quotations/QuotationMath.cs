using System.Text.Json;

namespace BranoRel.Application.Features.Vouchers.Quotations;

/// <summary>
/// The maths of resolving a per-item quotation price, kept pure and side-effect-free so the
/// editor, the save handler and the tests all agree on the one formula.
///
/// All money here is what the buyer sees — tax-INCLUSIVE. A 18% GST line carries the 18% in its
/// rate; it is not added on at print time. That is what a retailer quoting "₹1,180" means, and it
/// is the only answer that lets a quotation and its converted tax invoice share a number.
/// </summary>
public static class QuotationMath
{
    /// <summary>Round to paise — the precision every amount on the quotation carries.</summary>
    public static decimal Round2(decimal value)
        => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A selling rate is sane when it is a real number a person would plausibly type: not below
    /// zero (which is a loss in every domain this app serves), and not a runaway figure that can
    /// only be a digit-dropping typo.
    /// </summary>
    public static bool IsValidMargin(decimal marginPercent)
        => marginPercent >= MinMarginPercent && marginPercent <= MaxMarginPercent;

    /// <summary>
    /// The bounds are inclusive. At -100 the quote rate is zero, and below it the rate would go
    /// negative.
    /// </summary>
    public const decimal MinMarginPercent = -100m;
    public const decimal MaxMarginPercent = 10000m;

    /// <summary>The margin a line is actually quoted at once a document override is applied.</summary>
    public static decimal EffectiveMargin(decimal? lineMarginPercent, decimal globalMarginPercent)
        => lineMarginPercent ?? globalMarginPercent;

    /// <summary>
    /// The selling rate for one line: the stock DP with the margin added. A 0% margin quotes the
    /// dealer price unchanged; that is a legitimate deal and not an error.
    /// </summary>
    public static decimal QuoteRate(decimal dpPrice, decimal marginPercent)
        => Round2(dpPrice * (1 + marginPercent / 100m));

    /// <summary>
    /// A line's amount. Tax is already inside the rate, so this is the flat extension a buyer
    /// expects: quantity times the rate they were shown.
    /// </summary>
    public static decimal LineAmount(decimal quantity, decimal rate)
        => Round2(quantity * rate);

    /// <summary>
    /// Price one item at a margin.
    ///
    /// <para><paramref name="unitSymbol"/> / <paramref name="hsnCode"/> / <paramref name="gstRatePercent"/>
    /// are frozen onto the line so the quotation keeps reading as it was issued even after the
    /// stock item is renamed or retired. <paramref name="lineMarginPercent"/> is the per-document
    /// override of the margin/rate, or null when the document follows the enterprise margin. The
    /// stock DP itself is never on a quotation at all — it drives the price here and stops there.</para>
    /// </summary>
    public static QuotationLineSnapshot PriceLine(
        Guid stockItemId,
        decimal quantity,
        decimal dpPrice,
        decimal originalDpPrice,
        decimal? lineMarginPercent,
        decimal globalMarginPercent,
        string? itemName = null,
        string? unitSymbol = null,
        string? hsnCode = null,
        decimal? gstRatePercent = null)
    {
        // A line override of 0 is kept as given. Only null falls back to the enterprise margin.
        var margin = EffectiveMargin(lineMarginPercent, globalMarginPercent);
        // The rate is rounded to paise before the amount is worked out. For example, DP 99.99 at
        // 12.5% gives 112.49, and 3 of them give 337.47.
        var rate = QuoteRate(dpPrice, margin);

        return new QuotationLineSnapshot(
            stockItemId, quantity, dpPrice, originalDpPrice, lineMarginPercent, rate, LineAmount(quantity, rate),
            Clip(itemName, 200), Clip(unitSymbol, 20), Clip(hsnCode, 20), gstRatePercent);
    }

    /// <summary>
    /// Whitespace-only input is stored as null rather than an empty string. Text over the limit is
    /// cut after trimming, with no marker that it was shortened.
    /// </summary>
    private static string? Clip(string? value, int max)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }

    /// <summary>The four headline numbers a quotation totals to.</summary>
    public static QuotationSummary Summarise(IEnumerable<QuotationLineSnapshot> lines)
    {
        decimal cost = 0, amount = 0;
        foreach (var line in lines)
        {
            // Each line's cost is rounded the same way its amount is, so the totals match the
            // figures printed line by line.
            cost += Round2(line.Quantity * line.DpPrice);
            amount += line.Amount;
        }

        // Each line's margin comes from the stored Amount and the current DpPrice, so the overall
        // margin is the difference of the two rounded totals.
        var marginAmount = amount - cost;
        // Markup is measured against cost, so a cost of 100 and an amount of 125 give 25%. With
        // zero cost it reports 0 instead of dividing by zero.
        var markupPercent = cost > 0 ? Math.Round(marginAmount / cost * 100, 2, MidpointRounding.AwayFromZero) : 0;
        // Margin on sale is measured against the amount, so the same 100/125 example gives 20%.
        // With zero or negative amount it reports 0.
        var marginOnSalePercent = amount > 0 ? Math.Round(marginAmount / amount * 100, 2, MidpointRounding.AwayFromZero) : 0;

        return new QuotationSummary(cost, amount, marginAmount, markupPercent, marginOnSalePercent);
    }

    /// <summary>
    /// Whether the saved snapshot and the linked tax invoice still agree.
    ///
    /// <para>The preview shows the buyer the SAVED snapshot, while a printed piece of paper comes
    /// from the invoice. An edit to the invoice — to correct a transport charge, say — would
    /// otherwise put two different numbers in front of the same customer at once. Comparing even
    /// this small a key is enough to catch that without storing a second copy of every line.</para>
    /// </summary>
    public static bool IsInSync(
        IReadOnlyCollection<QuotationLineSnapshot> saved,
        IEnumerable<Domain.Entities.Accounting.VoucherItemLine> voucherLines)
    {
        // Sorting both sides makes the comparison ignore line order. Duplicate keys must appear
        // the same number of times on each side to match.
        var savedKeys = saved
            .Select(l => (l.StockItemId, l.Quantity, Round2(l.Rate)))
            .OrderBy(x => x)
            .ToList();

        // The invoice rate is rounded to paise like the saved rate, so a difference only in extra
        // precision still counts as in sync.
        var invoiceKeys = voucherLines
            .Select(l => (l.StockItemId, l.Quantity, Round2(l.Rate)))
            .OrderBy(x => x)
            .ToList();

        // Any added, removed or re-quantified line breaks sync. So does any rate change of at
        // least a paisa.
        return savedKeys.SequenceEqual(invoiceKeys);
    }

    // ─── JSON storage ────────────────────────────────────────────────────────────

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// This uses the same web-default options ParseLines reads with, so property names round-trip
    /// in camelCase.
    /// </summary>
    public static string SerialiseLines(IEnumerable<QuotationLineSnapshot> lines)
        => JsonSerializer.Serialize(lines, Json);

    public static List<QuotationLineSnapshot> ParseLines(string? json)
    {
        // Null, empty or blank input reads as a quotation with no lines.
        if (string.IsNullOrWhiteSpace(json)) return [];

        try
        {
            // A literal JSON null deserialises to null, so it is mapped to an empty list as well.
            return JsonSerializer.Deserialize<List<QuotationLineSnapshot>>(json, Json) ?? [];
        }
        catch (JsonException)
        {
            // A corrupt column must read as an empty document rather than crash the page; the
            // user rebuilds it rather than losing the whole quotation to one bad cell.
            return [];
        }
    }

    /// <summary>Register columns a document may show.</summary>
    private static readonly string[] KnownColumns =
    [
        "hsn", "unit",
        "dp", "margin",
        "marginAmount", "gst",
    ];

    /// <summary>null when nothing is hidden, so the common case carries no payload at all.</summary>
    public static string? SerialiseHiddenColumns(IEnumerable<string>? columns)
    {
        // A null list, null entries and unknown names are all dropped. Names match
        // case-sensitively after trimming.
        var clean = (columns ?? [])
            .Select(c => c?.Trim() ?? "")
            .Where(c => KnownColumns.Contains(c, StringComparer.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // If nothing valid remains, this returns null instead of "[]", so ParseHiddenColumns reads
        // it back as an empty list.
        return clean.Count == 0 ? null : JsonSerializer.Serialize(clean, Json);
    }

    public static List<string> ParseHiddenColumns(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];

        try
        {
            return JsonSerializer.Deserialize<List<string>>(json, Json) ?? [];
        }
        catch (JsonException)
        {
            // Unreadable stored JSON means nothing is hidden, so every column shows. Names are not
            // re-checked against the known list on read.
            return [];
        }
    }
}

/// <summary>
/// The headline figures. Kept as named money rather than a tuple because the summary goes
/// straight onto the printed document, where a caller should not have to know which position
/// means what.
/// </summary>
public record QuotationSummary(
    decimal TotalCost,
    decimal TotalAmount,
    decimal MarginAmount,
    decimal MarkupPercent,
    decimal MarginOnSalePercent);
