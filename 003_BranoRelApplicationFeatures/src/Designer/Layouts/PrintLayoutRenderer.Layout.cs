/*
 * Works out what each element prints, and whether it prints at all, from an IDesignerScope of
 * named values. Value, IsZero and CodeValue read a field from the scope, evaluate a formula, or
 * merge placeholders into literal text. Merge fills {Name} and {Name:Format} from the same scope.
 * Formulas and Print-only-when conditions are parsed once into a shared, locked cache, so repeated
 * rows reuse the parsed expression. The helpers at the end prepare values for markup: they
 * HTML-encode text, write millimetre lengths, and pass a colour, font name or image only when it
 * matches a fixed pattern.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using BranoRel.Application.Features.Designer.Expressions;

namespace BranoRel.Application.Features.Designer.Layouts;

public static partial class PrintLayoutRenderer
{
    /// <summary>What prints for an element: its text / its field (formatted) /
    /// its formula (formatted); the merge fields inside its text are resolved too.</summary>
    public static string Value(LayoutElement el, IDesignerScope scope)
    {
        // Field and Formula elements print their merged literal text first, then the formatted
        // value, then the suffix. A Field element with a blank field name prints nothing.
        switch (el.Type)
        {
            case ElementTypes.Text:
                return Merge(el.Text ?? string.Empty, scope);
            case ElementTypes.Field when !string.IsNullOrWhiteSpace(el.Field):
                // An unknown field leaves the value null, and null is still passed to Format. The
                // field's catalogue format applies when the element sets none.
                scope.TryGet(el.Field.Trim(), out var fieldValue);
                return Merge(el.Text ?? string.Empty, scope)
                       + DesignerExpression.Format(fieldValue, el.Format ?? DefaultFormatOf(el.Field))
                       + (el.Suffix ?? string.Empty);
            case ElementTypes.Formula:
                object? evaluated = Eval(el.Formula, scope);
                return Merge(el.Text ?? string.Empty, scope)
                       + (el.Format is not null ? DesignerExpression.Format(evaluated, el.Format) : AutoFormat(evaluated))
                       + (el.Suffix ?? string.Empty);
            default:
                return string.Empty;
        }
    }

    private static bool IsZero(LayoutElement el, IDesignerScope scope)
    {
        object? v = el.Type switch
        {
            ElementTypes.Field when !string.IsNullOrWhiteSpace(el.Field) => scope.TryGet(el.Field.Trim(), out var x) ? x : null,
            ElementTypes.Formula => Eval(el.Formula, scope),
            _ => el.Text,
        };
        return DesignerExpression.IsBlank(v) || (DesignerExpression.IsNumeric(v) && DesignerExpression.ToNumber(v) == 0);
    }

    private static string? CodeValue(LayoutElement el, IDesignerScope scope)
    {
        // A formula takes priority over a field, and a field over the element's merged text. An
        // unknown field returns null.
        if (!string.IsNullOrWhiteSpace(el.Formula)) return DesignerExpression.ToText(Eval(el.Formula, scope));
        if (!string.IsNullOrWhiteSpace(el.Field))
            return scope.TryGet(el.Field.Trim(), out var v) ? DesignerExpression.ToText(v) : null;
        return Merge(el.Text ?? string.Empty, scope);
    }

    /// <summary>
    /// Whole decimals print without decimals, so 12.00 prints 12. Other decimals go through
    /// IndianAmount with two places, and non-decimals go through ToText.
    /// </summary>
    private static string AutoFormat(object? v) => v is decimal d
        ? (d == decimal.Round(d) ? d.ToString("0", Inv) : DesignerExpression.IndianAmount(d, 2))
        : DesignerExpression.ToText(v);

    /// <summary>Fill <c>{Name}</c> or <c>{Name:Format}</c> placeholders in a text
    /// from the scope. An unknown name is left as written.</summary>
    public static string Merge(string text, IDesignerScope scope)
    {
        // Text without an opening brace skips the regex altogether.
        if (text.IndexOf('{') < 0) return text;
        return PlaceholderRegex().Replace(text, m =>
        {
            string name = m.Groups[1].Value.Trim();
            string? format = m.Groups[2].Success ? m.Groups[2].Value : null;
            // An unknown name returns the match unchanged, so a misspelt placeholder stays visible
            // on paper. Example: {Total:0.00} looks up Total and formats it with 0.00.
            return scope.TryGet(name, out var v)
                ? DesignerExpression.Format(v, format ?? DefaultFormatOf(name))
                : m.Value;
        });
    }

    /// <summary>The <c>{Name}</c> / <c>{Name:Format}</c> placeholders that
    /// <see cref="Merge"/> fills.</summary>
    [GeneratedRegex(@"\{([A-Za-z][A-Za-z0-9_.]*)(?::([^{}]{1,20}))?\}", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex PlaceholderRegex();
    /// <summary>
    /// Parsed expressions, keyed by their source text. The cache is shared by every render, so all
    /// access goes through the lock in Compiled.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, DesignerExpression> Cache = new();

    private static object? Eval(string? formula, IDesignerScope scope)
    {
        if (string.IsNullOrWhiteSpace(formula)) return null;
        var d = Compiled(formula);
        return d?.Evaluate(scope);
    }

    private static DesignerExpression? Compiled(string formula)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(formula, out var cached)) return cached;
            // Once it holds more than 2000 entries, the whole cache is dropped rather than
            // trimmed.
            if (Cache.Count > 2000) Cache.Clear();
            DesignerExpression.TryParse(formula, out var d, out _);
            // A failed parse is cached as null too, so a bad formula is not parsed again for every
            // row.
            Cache[formula] = d!;
            return d;
        }
    }

    private static bool Visible(string? when, IDesignerScope scope)
    {
        if (string.IsNullOrWhiteSpace(when)) return true;
        var d = Compiled(when);
        // A condition that does not parse counts as true, so the element or band still prints.
        return d is null || DesignerExpression.ToBool(d.Evaluate(scope));
    }

    /// <summary>A field's default on-paper format.</summary>
    public static string? DefaultFormatOf(string key)
        => Formats.Value.TryGetValue(key.Trim(), out var f) ? f : null;
    /// <summary>
    /// Built once, on first use, from every layout kind's field catalogue. Keys ignore case, and
    /// the first kind to list a key sets its format.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> Formats = new(() =>
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kind in PrintLayoutKinds.All)
            foreach (var c in DesignerDataBuilder.Catalog(kind))
                map.TryAdd(c.Key, c.DefaultFormat);
        return map;
    });

    // ── Small helpers ───────────────────────────────────────────────────────────────
    private static string H(string? s) => System.Net.WebUtility.HtmlEncode(s ?? string.Empty);

    /// <summary>Millimetres as a length the browser's @page understands.</summary>
    private static string Mm(decimal v) => decimal.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.##", Inv) + "mm";

    /// <summary>
    /// Accepts a # followed by 3 - 8 hex digits, or a plain word of 3 - 20 letters. Anything else
    /// returns null and the caller falls back to its default.
    /// </summary>
    private static readonly Regex ColorRegex = new("^(#[0-9a-fA-F]{3,8}|[a-zA-Z]{3,20})$", RegexOptions.None, TimeSpan.FromSeconds(1));
    private static string? Color(string? c) => !string.IsNullOrWhiteSpace(c) && ColorRegex.IsMatch(c.Trim()) ? c.Trim() : null;

    private static readonly Regex FontRegex = new("^[A-Za-z0-9 \\-]{1,40}$", RegexOptions.None, TimeSpan.FromSeconds(1));
    /// <summary>
    /// A name containing anything other than letters, digits, spaces and hyphens, or longer than 40
    /// characters, is replaced by Arial. Arial and sans-serif always follow as fallbacks.
    /// </summary>
    private static string Font(string? f) =>
        "'" + (!string.IsNullOrWhiteSpace(f) && FontRegex.IsMatch(f.Trim()) ? f.Trim() : "Arial") + "', Arial, sans-serif";

    private static readonly Regex ImageRegex = new(
        "^data:image/(png|jpeg|jpg|gif|svg\\+xml|webp);base64,[A-Za-z0-9+/=\\s]+$", RegexOptions.None, TimeSpan.FromSeconds(1));
    private static string? SafeImage(string? src)
    {
        // Sources longer than 560,000 characters are refused before the regex runs.
        if (string.IsNullOrWhiteSpace(src) || src.Length > 560_000) return null;
        return ImageRegex.IsMatch(src) ? src.Replace("\"", string.Empty) : null;
    }

}
