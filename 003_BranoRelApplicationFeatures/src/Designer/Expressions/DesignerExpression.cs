/*
 * Turns a formula string into a tree of nodes once, then evaluates that tree against any number of
 * scopes, each time with a fresh context. Parser is a recursive-descent reader whose methods, from
 * lowest to highest precedence, are OR, AND, NOT, comparison, "&", "+"/"-", "*"/"/"/"%", unary
 * minus and primary. Every node reaches its result through the same static conversions (ToNumber,
 * ToText, ToBool, ToDate, Compare), so a value of any type can reach any operator. Aggregate
 * functions ask the scope for its rows and evaluate their argument once per row, using each row as
 * the scope. The same static helpers also format values, Indian-grouped amounts and amounts in
 * words for callers outside the formula.
 */
using System.Globalization;
using System.Text;

namespace BranoRel.Application.Features.Designer.Expressions;

/// <summary>
/// A designer formula: field references ([name] or name), literals, operators and a fixed set
/// of functions. Parsed once and evaluated against a scope per row; awkward values (a zero
/// divisor, text where a number is wanted, an unknown field) give zero or blank instead of an error.
/// </summary>
public sealed class DesignerExpression
{
    /// <summary>
    /// The parsed tree; its nodes hold only readonly data, and per-evaluation state lives in Ctx,
    /// so one instance can be evaluated repeatedly.
    /// </summary>
    private readonly Node _root;

    public string Text { get; }
    /// <summary>
    /// Every field reference in the tree, in source order, with case-insensitive duplicates removed
    /// so "[Qty]" and "qty" appear once, keeping the first spelling.
    /// </summary>
    public IReadOnlyCollection<string> Fields => _root.FieldNames().Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    private DesignerExpression(string text, Node root)
    {
        Text = text;
        _root = root;
    }

    /// <summary>
    /// Rejects blank text and text over 2,000 characters before parsing; the 2,000 passed with the
    /// length error is the reported position. Unknown functions and wrong argument counts also fail
    /// here, because Call checks itself in its constructor.
    /// </summary>
    public static DesignerExpression Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) throw new DesignerExpressionException("The formula is empty.");
        if (text.Length > 2000) throw new DesignerExpressionException("The formula is too long (2,000 characters at most).", 2000);
        var parser = new Parser(text);
        var root = parser.ParseAll();
        return new DesignerExpression(text, root);
    }

    /// <summary>
    /// Null text is parsed as empty text, so it fails through the blank check. The error message
    /// adds one to the exception position to give a 1-based character number, so a fault at index 0
    /// reads "at character 1".
    /// </summary>
    public static bool TryParse(string? text, out DesignerExpression? expression, out string? error)
    {
        try { expression = Parse(text ?? string.Empty); error = null; return true; }
        catch (DesignerExpressionException ex) { expression = null; error = $"{ex.Message} (at character {ex.Position + 1})"; return false; }
    }

    /// <summary>
    /// Each call starts a new Ctx at aggregate depth zero, so evaluations do not share nesting
    /// state.
    /// </summary>
    public object? Evaluate(IDesignerScope scope) => _root.Eval(new Ctx(scope));

    // ---------------------------------------------------------------- values

    public static decimal ToNumber(object? v) => v switch
    {
        null => 0m,
        decimal d => d,
        int i => i,
        long l => l,
        double d => double.IsFinite(d) ? (decimal)d : 0m,
        float f => float.IsFinite(f) ? (decimal)f : 0m,
        bool bo => bo ? 1m : 0m,
        string s when string.IsNullOrWhiteSpace(s) => 0m,
        string s when decimal.TryParse(s.Trim().Replace(",", string.Empty), NumberStyles.Number,
            CultureInfo.InvariantCulture, out var dd) => dd,
        DateOnly => 0m,
        _ => 0m,
    };

    /// <summary>True when the value genuinely is a number (or a numeric string).</summary>
    public static bool IsNumeric(object? v) => v is decimal or int or long or double or float ||
                                               (v is string s && decimal.TryParse(s.Trim().Replace(",", string.Empty), NumberStyles.Number,
                                                   CultureInfo.InvariantCulture, out _));

    /// <summary>
    /// Decimals drop trailing zeros and show up to ten places, so 2.50 becomes "2.5". Booleans
    /// become "Yes"/"No", which ToBool reads back as true/false. All date types print
    /// day-month-year. Strings pass through unchanged, and null gives empty text.
    /// </summary>
    public static string ToText(object? v)
    {
        return v switch
        {
            null => string.Empty,
            string s => s,
            bool b => b ? "Yes" : "No",
            decimal d => d.ToString("0.##########", CultureInfo.InvariantCulture),
            int or long => Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty,
            double or float => Convert.ToDecimal(v, CultureInfo.InvariantCulture).ToString("0.##########", CultureInfo.InvariantCulture),
            DateOnly d => d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
            DateTime d => d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
            DateTimeOffset d => d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
            _ => Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty,
        };
    }

    /// <summary>
    /// A string is false when it is blank, "0", "false" or "no" (any case); any other text, "0.0"
    /// included, is true. A DateOnly is always true. Other values go through ToNumber, whose
    /// leftover cases give zero and so false.
    /// </summary>
    public static bool ToBool(object? v) => v switch
    {
        null => false,
        bool b => b,
        string s => !string.IsNullOrWhiteSpace(s) && !s.Equals("false", StringComparison.OrdinalIgnoreCase) && s != "0" && !s.Equals("no", StringComparison.OrdinalIgnoreCase),
        DateOnly => true,
        // Any number but zero is true.
        _ => ToNumber(v) != 0,
    };

    /// <summary>
    /// Only null and whitespace-only strings are blank; zero, false and dates are not.
    /// </summary>
    public static bool IsBlank(object? v) => v switch 
    { 
        null => true, 
        string s when string.IsNullOrWhiteSpace(s) => true, 
        _ => false 
    };

    /// <summary>
    /// The calendar date of a value: a DateOnly, DateTime or DateTimeOffset, or a string in one
    /// of a few fixed day/month/year layouts; anything else has no date.
    /// </summary>
    public static DateOnly? ToDate(object? v)
    {
        // A DateTimeOffset takes the date part in its own offset, not converted to another zone.
        switch (v)
        {
            case DateOnly d: return d;
            case DateTime dt: return DateOnly.FromDateTime(dt);
            case DateTimeOffset dto: return DateOnly.FromDateTime(dto.Date);
            // The layouts are tried exactly after trimming, in the invariant culture. The MMM
            // layout expects the invariant three-letter English month abbreviation, and "d-M-yyyy"
            // accepts days and months without leading zeros.
            case string s when DateOnly.TryParseExact(s.Trim(),
                new[] { "yyyy-MM-dd", "dd-MM-yyyy", "dd/MM/yyyy", "dd-MMM-yyyy", "d-M-yyyy" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed): return parsed;
            default: return null;
        }
    }

    /// <summary>
    /// How two values are ordered. When one side is a DateOnly and both have a date, by calendar
    /// day; when both are number-like (a blank counts as zero) and not both text, numerically;
    /// everything else as trimmed, case-insensitive text.
    /// </summary>
    public static int Compare(object? a, object? b)
    {
        // A date compared with something that has no date falls through to the later rules. A
        // DateOnly is not number-like, so that pair ends in the text comparison.
        if (a is DateOnly || b is DateOnly)
        {
            var da = ToDate(a);
            var db = ToDate(b);
            if (da is not null && db is not null) return da.Value.CompareTo(db.Value);
        }
        // Two strings are never compared as numbers, so "10" sorts before "9", while 10 against
        // "9" compares numerically. Null, bool and blank count as number-like, so null = 0, true =
        // 1 and "" = 0 all compare equal.
        if (!(a is string && b is string) && NumberLike(a) && NumberLike(b))
        {
            return ToNumber(a).CompareTo(ToNumber(b));
        }
        return string.Compare(ToText(a).Trim(), ToText(b).Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Number-like covers the numeric types, null, bool, blank strings, and strings ToNumber can
    /// read (commas are stripped first, so "1,234.5" qualifies).
    /// </summary>
    private static bool NumberLike(object? v) =>
        v is null or bool or decimal or int or long or double or float || (v is string s && (string.IsNullOrWhiteSpace(s) || IsNumeric(s)));

    // ---------------------------------------------------------------- money

    /// <summary>An amount with Indian digit grouping (1,23,45,678.00), rounded half away from
    /// zero, always in the invariant culture.</summary>
    public static string IndianAmount(decimal value, int decimals = 2)
    {
        var negative = value < 0;
        // The sign is set aside and the absolute value rounded, so -2.005 becomes 2.01 and gets
        // its "-" back at the end.
        var rounded = decimal.Round(Math.Abs(value), decimals, MidpointRounding.AwayFromZero);
        var text = rounded.ToString("F" + decimals, CultureInfo.InvariantCulture);
        var dot = text.IndexOf('.');
        var whole = dot < 0 ? text : text[..dot];
        var fraction = dot < 0 ? string.Empty : text[dot..];
        // For example, 12345678.50 splits into whole "12345678" and fraction ".50". The last three
        // digits, "678", form the head, and "12345" is grouped in pairs from the right.
        if (whole.Length > 3)
        {
            var head = whole[^3..];
            var rest = whole[..^3];
            // 1,23,456... then groups of two going left — the Indian numbering system.
            var groups = new StringBuilder();
            for (var i = 0; i < rest.Length; i++)
            {
                // A comma goes before each character whose count of remaining characters is even.
                // For "12345" that gives "1,23,45", and the head then makes "1,23,45,678.50".
                if (i > 0 && (rest.Length - i) % 2 == 0) groups.Append(',');
                groups.Append(rest[i]);
            }
            whole = groups.Append(',').Append(head).ToString();
        }
        return (negative ? "-" : string.Empty) + whole + fraction;
    }

    /// <summary>
    /// A value in a .NET format (invariant culture). Dates take date formats; numbers take
    /// number formats, or "IN" / "IN0".."IN6" for an Indian-grouped amount. Non-numeric text
    /// passes through unchanged, and a format that does not fit falls back to the plain text.
    /// </summary>
    public static string Format(object? value, string? format)
    {
        // With no format, this is the same as ToText.
        if (string.IsNullOrWhiteSpace(format)) return ToText(value);
        var pattern = format.Trim();
        // Date values take the pattern as a date format. A pattern .NET rejects raises
        // FormatException and gives back the plain day-month-year text.
        if (value is DateOnly or DateTime or DateTimeOffset)
        {
            try { return ToDate(value)!.Value.ToString(pattern, CultureInfo.InvariantCulture); }
            catch (FormatException) { return ToText(value); }
        }
        // Text that is not numeric is never formatted; a numeric string such as "1200" is
        // formatted as a number.
        if (value is string s && !IsNumeric(s)) return s;
        if (IsBlank(value)) return string.Empty;
        var number = ToNumber(value);
        if (pattern.StartsWith("IN", StringComparison.OrdinalIgnoreCase))
        {
            // Any pattern starting with "IN" (any case) is an Indian amount. The digits after it
            // set the decimals, clamped to 0..6, so "IN3" gives three and "IN9" six. A bare "IN",
            // or a suffix that does not parse, gives two.
            var places = pattern.Length > 2 && int.TryParse(pattern[2..], out var wanted) ? Math.Clamp(wanted, 0, 6) : 2;
            return IndianAmount(number, places);
        }
        try { return number.ToString(pattern, CultureInfo.InvariantCulture); }
        catch (FormatException) { return ToText(value); }
    }

    /// <summary>
    /// The sign is dropped and the amount rounded to paise first. For example, 1234.567 becomes
    /// 1234.57, whole 1234 and paise 57, giving "Rupees One Thousand Two Hundred Thirty Four and
    /// Fifty Seven Paise Only".
    /// </summary>
    public static string AmountInWords(decimal amount)
    {
        amount = decimal.Round(Math.Abs(amount), 2, MidpointRounding.AwayFromZero);
        var whole = (long)Math.Floor(amount);
        // After rounding to two places, this product is a whole number from 0 to 99. Zero paise
        // adds no "and ... Paise" part.
        var paise = (int)Math.Round((amount - whole) * 100, MidpointRounding.AwayFromZero);

        return "Rupees " + (whole == 0 ? "Zero" : Words(whole)) + (paise > 0 ? " and " + Words(paise) + " Paise" : string.Empty) + " Only";
    }

    /// <summary>
    /// Indexed directly by numbers 0..19; index 0 is empty so that it can be appended without
    /// showing anything.
    /// </summary>
    private static readonly string[] Ones =
    {
        "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten", "Eleven",
        "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen"
    };
    /// <summary>
    /// Indexed by the tens digit 2..9; the two empty leading entries only keep that indexing
    /// aligned.
    /// </summary>
    private static readonly string[] Tens = { "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety" };

    /// <summary>
    /// Recursively names n in Indian units: hundreds, thousands, lakhs (100,000) and crores
    /// (10,000,000), each followed by its remainder. For example, 123456 is Words(1) + " Lakh " +
    /// Words(23456), giving "One Lakh Twenty Three Thousand Four Hundred Fifty Six". Crores recurse
    /// on their own quotient, so large values repeat "Crore". Callers pass n of at least 1 for
    /// non-empty text.
    /// </summary>
    private static string Words(long n)
    {
        if (n < 20) return Ones[n];
        if (n < 100) return Tens[n / 10] + (n % 10 > 0 ? " " + Ones[n % 10] : string.Empty);
        if (n < 1000) return Ones[n / 100] + " Hundred" + (n % 100 > 0 ? " " + Words(n % 100) : string.Empty);
        if (n < 100_000) return Words(n / 1000) + " Thousand" + (n % 1000 > 0 ? " " + Words(n % 1000) : string.Empty);
        if (n < 10_000_000) return Words(n / 100_000) + " Lakh" + (n % 100_000 > 0 ? " " + Words(n % 100_000) : string.Empty);
        return Words(n / 10_000_000) + " Crore" + (n % 10_000_000 > 0 ? " " + Words(n % 10_000_000) : string.Empty);
    }

    /// <summary>
    /// The names Call accepts, exactly as keyed in its arity table.
    /// </summary>
    public static IReadOnlyCollection<string> FunctionNames => Call.Names;

    // ---------------------------------------------------------------- evaluation

    private sealed class Ctx
    {
        /// <summary>
        /// How many aggregates enclose the current evaluation. OverRows raises it while it
        /// iterates, copies it into each per-row context and lowers it afterwards.
        /// </summary>
        public int Depth;

        public Ctx(IDesignerScope scope) => Scope = scope;

        public IDesignerScope Scope { get; }
    }

    /// <summary>
    /// A parsed formula element. Eval yields a value of any type, and FieldNames yields the field
    /// references under the element.
    /// </summary>
    private abstract class Node
    {
        public abstract object? Eval(Ctx ctx);

        public virtual IEnumerable<string> FieldNames() => Enumerable.Empty<string>();
    }

    private sealed class Literal : Node
    {
        private readonly object? _value;

        public Literal(object? value) => _value = value;

        public override object? Eval(Ctx ctx) => _value;
    }

    private sealed class FieldRef : Node
    {
        public FieldRef(string name) => Name = name;

        public string Name { get; }

        /// <summary>
        /// A field the scope does not know evaluates to null, which the conversions treat as zero,
        /// blank text or false.
        /// </summary>
        public override object? Eval(Ctx ctx) => ctx.Scope.TryGet(Name, out var value) ? value : null;

        public override IEnumerable<string> FieldNames()
        {
            yield return Name;
        }
    }

    private sealed class Unary : Node
    {
        private readonly string _op;
        private readonly Node _arg;

        public Unary(string op, Node arg)
        {
            _op = op;
            _arg = arg;
        }

        public override object? Eval(Ctx ctx)
        {
            // Only "-" and "NOT" are ever built. "-" negates the numeric value, and anything else
            // is logical negation.
            if (_op == "-") return -ToNumber(_arg.Eval(ctx));
            return !ToBool(_arg.Eval(ctx));
        }

        public override IEnumerable<string> FieldNames() => _arg.FieldNames();
    }

    private sealed class Binary : Node
    {
        private readonly string _op;
        private readonly Node _l;
        private readonly Node _r;

        public Binary(string op, Node l, Node r)
        {
            _op = op;
            _l = l;
            _r = r;
        }

        public override IEnumerable<string> FieldNames() => _l.FieldNames().Concat(_r.FieldNames());

        /// <summary>
        /// Logical operators are handled before both sides are evaluated, so the right side runs
        /// only when it can change the result (C# &amp;&amp; and ||).
        /// </summary>
        public override object? Eval(Ctx ctx)
        {
            switch (_op)
            {
                case "AND": return ToBool(_l.Eval(ctx)) && ToBool(_r.Eval(ctx));
                case "OR": return ToBool(_l.Eval(ctx)) || ToBool(_r.Eval(ctx));
            }

            var a = _l.Eval(ctx);
            var b = _r.Eval(ctx);
            switch (_op)
            {
                case "&":
                    return ToText(a) + ToText(b);
                case "+":
                    // Plain text on either side joins instead of adding.
                    if (IsPlainText(a) || IsPlainText(b)) return ToText(a) + ToText(b);
                    // A date on the left adds a whole number of days, the decimal cast truncating,
                    // so date + 2.9 adds 2.
                    if (a is DateOnly start) return start.AddDays((int)ToNumber(b));
                    return ToNumber(a) + ToNumber(b);
                case "-":
                    // Two dates give the day difference as a decimal, later minus earlier, and the
                    // result is negative when the order is reversed. A date minus a number moves
                    // back that many whole days.
                    if (a is DateOnly later && b is DateOnly earlier) return (decimal)(later.DayNumber - earlier.DayNumber);
                    if (a is DateOnly from) return from.AddDays(-(int)ToNumber(b));
                    return ToNumber(a) - ToNumber(b);
                case "*":
                    return ToNumber(a) * ToNumber(b);
                case "/":
                {
                    var divisor = ToNumber(b);
                    // A zero divisor, including one from blank or non-numeric text, gives 0
                    // instead of an exception; "%" below does the same.
                    return divisor == 0 ? 0m : ToNumber(a) / divisor;
                }
                case "%":
                {
                    var divisor = ToNumber(b);
                    return divisor == 0 ? 0m : ToNumber(a) % divisor;
                }
                // All six comparisons go through Compare, so their results follow its date, number
                // and text rules.
                case "=": return Compare(a, b) == 0;
                case "<>": return Compare(a, b) != 0;
                case "<": return Compare(a, b) < 0;
                case "<=": return Compare(a, b) <= 0;
                case ">": return Compare(a, b) > 0;
                case ">=": return Compare(a, b) >= 0;
                default: throw new InvalidOperationException("Unknown operator " + _op);
            }
        }

        /// <summary>
        /// Text that reads as a number, and blank text, do not count as plain, so "5" + "3" is 8
        /// and "abc" + "" is "abc".
        /// </summary>
        private static bool IsPlainText(object? v) => v is string s && !IsNumeric(s) && !IsBlank(s);
    }

    private sealed class Call : Node
    {
        private readonly string _name;
        private readonly IReadOnlyList<Node> _args;
        private readonly int _pos;

        /// <summary>
        /// The position is where the function name begins in the formula, used in every error the
        /// call reports.
        /// </summary>
        public Call(string name, IReadOnlyList<Node> args, int pos)
        {
            _name = name;
            _args = args;
            _pos = pos;
            // Runs at construction, so unknown names and wrong argument counts fail while parsing,
            // not on each evaluation.
            Check();
        }

        public override IEnumerable<string> FieldNames() => _args.SelectMany(arg => arg.FieldNames());

        public static IReadOnlyCollection<string> Names => Arity.Keys;

        private void Check()
        {
            if (!Arity.TryGetValue(_name, out var arity))
                throw new DesignerExpressionException("There is no function " + _name.ToUpperInvariant() + ".", _pos);
            if (_args.Count < arity.Min || _args.Count > arity.Max)
            {
                var message = arity.Min != arity.Max
                    ? $"{_name.ToUpperInvariant()} takes {arity.Min} to {arity.Max} values."
                    : $"{_name.ToUpperInvariant()} takes {arity.Min} value{(arity.Min == 1 ? "" : "s")}.";
                throw new DesignerExpressionException(message, _pos);
            }
        }

        /// <summary>
        /// Arguments are evaluated on each access, never cached, so a helper used twice on one
        /// index evaluates that argument twice.
        /// </summary>
        private object? A(Ctx c, int i) => _args[i].Eval(c);

        private decimal N(Ctx c, int i) => ToNumber(A(c, i));

        private string S(Ctx c, int i) => ToText(A(c, i));

        /// <summary>
        /// Truncates toward zero and clamps to ±100,000 before the int cast, so a huge or
        /// fractional count cannot overflow; 3.9 gives 3.
        /// </summary>
        private int I(Ctx c, int i) => (int)Math.Clamp(Math.Truncate(N(c, i)), -100_000m, 100_000m);

        /// <summary>The expression once per row of the scope, or once when the scope has no rows.</summary>
        private IEnumerable<object?> OverRows(Ctx c, Node expr)
        {
            // Rows is taken from the current scope. Inside an aggregate that is the row scope, so
            // a nested aggregate iterates the rows that row exposes.
            var rows = c.Scope.Rows;
            if (rows is null)
            {
                yield return expr.Eval(c);
                yield break;
            }
            // The depth rises when iteration starts, and a fifth nested level fails at evaluation
            // time, not at parse time.
            if (++c.Depth > 4) throw new DesignerExpressionException("Aggregates cannot be nested that deep.", _pos);
            try
            {
                // Each row becomes the scope of a new context that carries the raised depth, so
                // aggregates inside it see the nesting.
                foreach (var row in rows) yield return expr.Eval(new Ctx(row) { Depth = c.Depth });
            }
            finally
            {
                // Runs when iteration ends or is abandoned, restoring the depth for sibling
                // aggregates in the same context.
                c.Depth--;
            }
        }

        public override object? Eval(Ctx c)
        {
            // Names are matched upper-cased, which suits the case-insensitive arity table that
            // already accepted them.
            switch (_name.ToUpperInvariant())
            {
                case "ROUND":
                    // Digits are clamped to 0..10, and halves round away from zero, so ROUND(2.5)
                    // is 3 and ROUND(-2.5) is -3.
                    return Math.Round(N(c, 0), _args.Count > 1 ? Math.Clamp(I(c, 1), 0, 10) : 0, MidpointRounding.AwayFromZero);
                case "ROUNDUP":
                {
                    // Pow10 clamps digits to 0..10, so negative digits act as zero. For example,
                    // ROUNDUP(-1.234, 2) scales to -123.4, floors away from zero to -124, and
                    // gives -1.24.
                    var factor = Pow10(_args.Count > 1 ? I(c, 1) : 0);
                    var value = N(c, 0);
                    return (value >= 0 ? Math.Ceiling(value * factor) : Math.Floor(value * factor)) / factor;
                }
                case "ROUNDDOWN":
                {
                    var factor = Pow10(_args.Count > 1 ? I(c, 1) : 0);
                    // Truncation moves toward zero for either sign, so ROUNDDOWN(1.239, 2) is 1.23
                    // and ROUNDDOWN(-1.239, 2) is -1.23.
                    return Math.Truncate(N(c, 0) * factor) / factor;
                }
                case "ABS":
                    return Math.Abs(N(c, 0));
                case "FLOOR":
                case "INT":
                    return Math.Floor(N(c, 0));
                case "CEILING":
                    return Math.Ceiling(N(c, 0));
                case "MIN":
                    // MIN and MAX compare plain numeric values of their arguments, so blanks count
                    // as zero; MINOF/MAXOF are the row-wise forms that skip blanks.
                    return Enumerable.Range(0, _args.Count).Select(i => N(c, i)).Min();
                case "MAX":
                    return Enumerable.Range(0, _args.Count).Select(i => N(c, i)).Max();
                case "IF":
                    // Only the branch taken is evaluated; a missing else is blank.
                    if (ToBool(A(c, 0))) return A(c, 1);
                    return _args.Count > 2 ? A(c, 2) : null;
                case "IFBLANK":
                {
                    var value = A(c, 0);
                    return IsBlank(value) ? A(c, 1) : value;
                }
                case "ISBLANK":
                    return IsBlank(A(c, 0));
                case "AND":
                    // All and Any stop at the first deciding argument, so later arguments are not
                    // evaluated.
                    return Enumerable.Range(0, _args.Count).All(i => ToBool(A(c, i)));
                case "OR":
                    return Enumerable.Range(0, _args.Count).Any(i => ToBool(A(c, i)));
                case "NOT":
                    return !ToBool(A(c, 0));
                case "CONCAT":
                    return string.Concat(Enumerable.Range(0, _args.Count).Select(i => S(c, i)));
                case "UPPER":
                    return S(c, 0).ToUpperInvariant();
                case "LOWER":
                    return S(c, 0).ToLowerInvariant();
                case "PROPER":
                    // Lower-casing first makes all-capital words title-case too, since
                    // TextInfo.ToTitleCase leaves words that are entirely upper-case unchanged.
                    return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(S(c, 0).ToLowerInvariant());
                case "TRIM":
                    return S(c, 0).Trim();
                case "LEFT":
                {
                    var text = S(c, 0);
                    // The count is clamped to the text length, so LEFT("abc", 10) is "abc" and a
                    // negative count gives "". RIGHT does the same, and a zero count takes nothing
                    // from the end.
                    var count = Math.Clamp(I(c, 1), 0, text.Length);
                    return text[..count];
                }
                case "RIGHT":
                {
                    var text = S(c, 0);
                    var count = Math.Clamp(I(c, 1), 0, text.Length);
                    return text[^count..];
                }
                case "MID":
                {
                    var text = S(c, 0);
                    // The start is 1-based and clamped into the text, and the length is clamped to
                    // what remains. For example, MID("abcdef", 2, 3) gives start 1, length 3 and
                    // "bcd", while MID("abc", 3, 9) gives "c".
                    var start = Math.Clamp(I(c, 1) - 1, 0, text.Length);
                    var length = Math.Clamp(I(c, 2), 0, text.Length - start);
                    return text.Substring(start, length);
                }
                case "LEN":
                    return (decimal)S(c, 0).Length;
                case "REPLACE":
                {
                    var find = S(c, 1);
                    // An empty search returns the text unchanged, because string.Replace rejects
                    // an empty old value with an exception.
                    if (find.Length == 0) return S(c, 0);
                    return S(c, 0).Replace(find, S(c, 2), StringComparison.OrdinalIgnoreCase);
                }
                case "CONTAINS":
                    return S(c, 0).Contains(S(c, 1), StringComparison.OrdinalIgnoreCase);
                case "FORMAT":
                case "TEXT":
                    return Format(A(c, 0), S(c, 1));
                case "AMOUNT":
                    // Digits are clamped to 0..6 as in Format's "IN" patterns, and default to two.
                    return IndianAmount(N(c, 0), _args.Count > 1 ? Math.Clamp(I(c, 1), 0, 6) : 2);
                case "WORDS":
                    return AmountInWords(N(c, 0));
                case "PERCENT":
                {
                    var whole = N(c, 1);
                    // A zero whole gives 0. Otherwise the share is rounded to four places, so
                    // PERCENT(25, 200) is 12.5.
                    return whole == 0 ? 0m : Math.Round(N(c, 0) * 100 / whole, 4, MidpointRounding.AwayFromZero);
                }
                case "TODAY":
                    return Common.BusinessClock.Today;
                case "DATE":
                {
                    var date = ToDate(A(c, 0));
                    // An unreadable date gives "" when a format was asked for, so formatted output
                    // stays text, and null otherwise.
                    if (date is null) return _args.Count > 1 ? string.Empty : null;
                    if (_args.Count > 1) return Format(date.Value, S(c, 1));
                    return date;
                }
                case "YEAR":
                {
                    var date = ToDate(A(c, 0));
                    // The conditional's type is decimal, so the year, month or day comes back as a
                    // decimal like other numbers, with 0 when there is no date.
                    return date is null ? 0m : date.Value.Year;
                }
                case "MONTH":
                {
                    var date = ToDate(A(c, 0));
                    return date is null ? 0m : date.Value.Month;
                }
                case "DAY":
                {
                    var date = ToDate(A(c, 0));
                    return date is null ? 0m : date.Value.Day;
                }
                // DAYS(end, start) counts days from start to end, returning 0 if either side has
                // no date; the start argument is not evaluated when the end has none.
                case "DAYS":
                {
                    var end = ToDate(A(c, 0));
                    if (end is null) return 0m;
                    var start = ToDate(A(c, 1));
                    if (start is null) return 0m;
                    return (decimal)(end.Value.DayNumber - start.Value.DayNumber);
                }
                case "SUM":
                    // Blanks and text add as zero through ToNumber.
                    return OverRows(c, _args[0]).Sum(ToNumber);
                case "COUNT":
                    // With no argument, COUNT is the number of rows, or 1 when the scope has no
                    // rows. With one, it counts values that are not blank and not false, so 5, "",
                    // false and 0 count 2.
                    return _args.Count == 0
                        ? (decimal)(c.Scope.Rows?.Count ?? 1)
                        : (decimal)OverRows(c, _args[0]).Count(v => !IsBlank(v) && (v is not bool flag || flag));
                case "AVG":
                {
                    // AVG counts blanks as zero in the divisor, so 10 and "" average 5. With no
                    // rows it returns 0 instead of letting Average fail on an empty list.
                    var values = OverRows(c, _args[0]).Select(ToNumber).ToList();
                    return values.Count == 0 ? 0m : values.Average();
                }
                case "MINOF":
                {
                    // Blank values are dropped before taking the minimum, so an all-blank column
                    // gives 0, not a blank.
                    var values = OverRows(c, _args[0]).Where(v => !IsBlank(v)).Select(ToNumber).ToList();
                    return values.Count == 0 ? 0m : values.Min();
                }
                case "MAXOF":
                {
                    var values = OverRows(c, _args[0]).Where(v => !IsBlank(v)).Select(ToNumber).ToList();
                    return values.Count == 0 ? 0m : values.Max();
                }
                default:
                    throw new DesignerExpressionException("There is no function " + _name.ToUpperInvariant() + ".", _pos);
            }
        }

        private static decimal Pow10(int n)
        {
            // Clamped to 0..10 so the loop stays short; 10^10 is well within decimal range.
            n = Math.Clamp(n, 0, 10);
            var result = 1m;
            for (var i = 0; i < n; i++) result *= 10;
            return result;
        }

        /// <summary>
        /// The allowed argument counts per function, checked by Check at parse time. The comparer
        /// makes names case-insensitive, and the keys are also the list FunctionNames exposes.
        /// </summary>
        private static readonly Dictionary<string, (int Min, int Max)> Arity = new(StringComparer.OrdinalIgnoreCase)
        {
            ["ROUND"] = (1, 2),
            ["ROUNDUP"] = (1, 2),
            ["ROUNDDOWN"] = (1, 2),
            ["ABS"] = (1, 1),
            ["INT"] = (1, 1),
            ["FLOOR"] = (1, 1),
            ["CEILING"] = (1, 1),
            ["MIN"] = (1, 50),
            ["MAX"] = (1, 50),
            ["IF"] = (2, 3),
            ["IFBLANK"] = (2, 2),
            ["ISBLANK"] = (1, 1),
            ["AND"] = (1, 50),
            ["OR"] = (1, 50),
            ["NOT"] = (1, 1),
            ["CONCAT"] = (1, 50),
            ["UPPER"] = (1, 1),
            ["LOWER"] = (1, 1),
            ["PROPER"] = (1, 1),
            ["TRIM"] = (1, 1),
            ["LEFT"] = (2, 2),
            ["RIGHT"] = (2, 2),
            ["MID"] = (3, 3),
            ["LEN"] = (1, 1),
            ["REPLACE"] = (3, 3),
            ["CONTAINS"] = (2, 2),
            ["TEXT"] = (2, 2),
            ["FORMAT"] = (2, 2),
            ["AMOUNT"] = (1, 2),
            ["WORDS"] = (1, 1),
            ["PERCENT"] = (2, 2),
            ["TODAY"] = (0, 0),
            ["DATE"] = (1, 2),
            ["YEAR"] = (1, 1),
            ["MONTH"] = (1, 1),
            ["DAY"] = (1, 1),
            ["DAYS"] = (2, 2),
            ["SUM"] = (1, 1),
            ["COUNT"] = (0, 1),
            ["AVG"] = (1, 1),
            ["MINOF"] = (1, 1),
            ["MAXOF"] = (1, 1),
        };
    }

    // ---------------------------------------------------------------- parsing

    private sealed class Parser
    {
        private readonly string _s;
        /// <summary>
        /// The read position in _s. Each method advances it past what it consumed and leaves it on
        /// the first character it did not.
        /// </summary>
        private int _i;

        public Parser(string s) => _s = s;

        /// <summary>
        /// After the top expression, any unread non-space character is an error at its index, so "1
        /// 2" fails at the "2".
        /// </summary>
        public Node ParseAll()
        {
            var root = Or();
            Skip();
            if (_i < _s.Length) throw new DesignerExpressionException($"Unexpected \"{_s[_i]}\".", _i);
            return root;
        }

        private void Skip()
        {
            while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++;
        }

        /// <summary>
        /// Matches a keyword case-insensitively only when it is not followed by a letter, digit,
        /// "_" or "." so a field named "ORDER" is not read as OR plus "DER". On failure only
        /// leading whitespace has been consumed.
        /// </summary>
        private bool Word(string w)
        {
            Skip();
            if (_i + w.Length > _s.Length || string.Compare(_s, _i, w, 0, w.Length, StringComparison.OrdinalIgnoreCase) != 0) return false;
            var end = _i + w.Length;
            if (end < _s.Length && (char.IsLetterOrDigit(_s[end]) || _s[end] == '_' || _s[end] == '.')) return false;
            _i = end;
            return true;
        }

        /// <summary>
        /// Matches a symbol exactly, after skipping whitespace.
        /// </summary>
        private bool Sym(string sym)
        {
            Skip();
            if (_i + sym.Length > _s.Length || string.CompareOrdinal(_s, _i, sym, 0, sym.Length) != 0) return false;
            _i += sym.Length;
            return true;
        }

        private Node Or()
        {
            var node = And();
            while (Word("OR") || Sym("||")) node = new Binary("OR", node, And());
            return node;
        }

        private Node And()
        {
            var node = Not();
            while (Word("AND") || Sym("&&")) node = new Binary("AND", node, Not());
            return node;
        }

        private Node Not()
        {
            // The position is saved so that a failed NOT match leaves the position where it was
            // before the attempt. "NOT" applies to another NOT-level expression, so "NOT NOT a"
            // and "NOT a = b" (negating the whole comparison) both parse.
            var start = _i;
            if (Word("NOT"))
            {
                Skip();
                return new Unary("NOT", Not());
            }
            _i = start;
            return Comparison();
        }

        private Node Comparison()
        {
            var node = Concat();
            while (true)
            {
                // Two-character operators are tried before their one-character prefixes, so "<="
                // is not read as "<" then "=". "!=" and "==" map to "<>" and "=". Comparisons
                // chain left to right, so "a < b < c" compares the first result with c.
                var op = Sym("<=") ? "<=" : Sym(">=") ? ">=" : Sym("<>") ? "<>" : Sym("!=") ? "<>" : Sym("==") ? "=" : Sym("=") ? "=" : Sym("<") ? "<" : Sym(">") ? ">" : null;
                if (op is null) return node;
                node = new Binary(op, node, Concat());
            }
        }

        private Node Concat()
        {
            var node = Additive();
            while (true)
            {
                Skip();
                // A single "&" joins text; "&&" is AND.
                if (_i >= _s.Length || _s[_i] != '&' || (_i + 1 < _s.Length && _s[_i + 1] == '&')) break;
                _i++;
                node = new Binary("&", node, Additive());
            }
            return node;
        }

        private Node Additive()
        {
            var node = Term();
            while (true)
            {
                // Left-associative, so "10 - 3 - 2" is (10 - 3) - 2 = 5.
                if (Sym("+")) node = new Binary("+", node, Term());
                else if (Sym("-")) node = new Binary("-", node, Term());
                else break;
            }
            return node;
        }

        private Node Term()
        {
            var node = UnaryMinus();
            while (true)
            {
                if (Sym("*")) node = new Binary("*", node, UnaryMinus());
                else if (Sym("/")) node = new Binary("/", node, UnaryMinus());
                else if (Sym("%")) node = new Binary("%", node, UnaryMinus());
                else break;
            }
            return node;
        }

        private Node UnaryMinus()
        {
            // Unary signs bind tighter than "*", so "-2 * 3" is (-2) * 3. A leading "+" is
            // skipped, and "--5" is 5.
            if (Sym("-")) return new Unary("-", UnaryMinus());
            if (Sym("+")) return UnaryMinus();
            return Primary();
        }

        private Node Primary()
        {
            Skip();
            // Reached when an operator or an opening bracket has nothing after it, such as "1 +"
            // or "(".
            if (_i >= _s.Length) throw new DesignerExpressionException("The formula ends too early.", _i);
            var ch = _s[_i];
            var start = _i;

            if (ch == '(')
            {
                _i++;
                var inner = Or();
                if (!Sym(")")) throw new DesignerExpressionException("A \")\" is missing.", _i);
                return inner;
            }

            // Either quote opens text, which only the same quote closes. A doubled quote inside
            // stands for one quote, so 'it''s' reads as it's.
            if (ch == '"' || ch == '\'')
            {
                _i++;
                var text = new StringBuilder();
                while (true)
                {
                    if (_i >= _s.Length) throw new DesignerExpressionException("A text value is not closed with " + ch + ".", start);
                    if (_s[_i] == ch)
                    {
                        // A doubled quote stands for the quote itself.
                        if (_i + 1 < _s.Length && _s[_i + 1] == ch)
                        {
                            text.Append(ch);
                            _i += 2;
                            continue;
                        }
                        _i++;
                        break;
                    }
                    text.Append(_s[_i++]);
                }
                return new Literal(text.ToString());
            }

            if (ch == '[')
            {
                // A bracketed name runs to the first "]" and is trimmed, so it may hold spaces and
                // operators but cannot contain "]".
                var close = _s.IndexOf(']', _i + 1);
                if (close < 0) throw new DesignerExpressionException("A field name is not closed with \"]\".", start);
                var field = _s.Substring(_i + 1, close - _i - 1).Trim();
                if (field.Length == 0) throw new DesignerExpressionException("A field name is empty.", start);
                _i = close + 1;
                return new FieldRef(field);
            }

            // A number may start with "." when a digit follows, as in ".5". Digits and dots are
            // read greedily, so "1.2.3" is consumed whole and then rejected as not a number.
            if (char.IsDigit(ch) || (ch == '.' && _i + 1 < _s.Length && char.IsDigit(_s[_i + 1])))
            {
                while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '.')) _i++;
                var digits = _s[start.._i];
                if (!decimal.TryParse(digits, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number))
                    throw new DesignerExpressionException("\"" + digits + "\" is not a number.", start);
                return new Literal(number);
            }

            // Bare names may contain letters, digits, "_" and "." but trailing dots are given back
            // to the input, so "a.b." reads as "a.b" and leaves the final "." unread.
            if (char.IsLetter(ch) || ch == '_')
            {
                while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '_' || _s[_i] == '.')) _i++;
                var name = _s[start.._i].TrimEnd('.');
                _i = start + name.Length;
                Skip();
                // Whitespace is allowed between a name and "(" so "SUM ([x])" is still a call.
                if (_i < _s.Length && _s[_i] == '(')
                {
                    _i++;
                    var args = new List<Node>();
                    Skip();
                    // Empty parentheses give zero arguments, which only functions whose minimum is
                    // zero accept. Otherwise arguments are full expressions separated by commas.
                    if (!Sym(")"))
                    {
                        do args.Add(Or());
                        while (Sym(","));
                        if (!Sym(")")) throw new DesignerExpressionException("A \")\" is missing after the values of " + name.ToUpperInvariant() + ".", _i);
                    }
                    // The argument count is checked here, before Call's own arity check, at the
                    // position where the name starts.
                    if (args.Count > 50) throw new DesignerExpressionException("Too many values.", start);
                    return new Call(name, args, start);
                }
                // TRUE, FALSE, NULL and BLANK are literals in any case, but only when not followed
                // by "(". Any other bare name is a field reference.
                if (name.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return new Literal(true);
                if (name.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return new Literal(false);
                if (name.Equals("NULL", StringComparison.OrdinalIgnoreCase) || name.Equals("BLANK", StringComparison.OrdinalIgnoreCase)) return new Literal(null);
                return new FieldRef(name);
            }

            throw new DesignerExpressionException($"Unexpected \"{ch}\".", start);
        }
    }
}
