using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ElraTro.Desktop.Core.Sharing;

/// <summary>The share-text layer: phone numbers, placeholder filling, WhatsApp links, template
///  choice and attachment file names.</summary>
public static class ShareText
{
    /// <summary>
    /// Matched by IsConfirmation as {ConfirmRequest} or {{ConfirmRequest}}, with optional spaces
    /// and in any letter case.
    /// </summary>
    public const string ConfirmTag = "ConfirmRequest";

    /// <summary>
    /// The en-IN culture groups digits in lakhs and crores, so 125480.5 prints as 1,25,480.50 and
    /// not as 125,480.50.
    /// </summary>
    private static readonly CultureInfo In = CultureInfo.GetCultureInfo("en-IN");

    /// <summary>A first number written as an STD code and a local number. Such landlines are
    ///  refused for WhatsApp.</summary>
    private static readonly Regex Landline =
        new(@"^\s*0\d{2,4}-\d{6,8}\s*$", RegexOptions.Compiled);

    /// <summary>A {name} placeholder in a template.</summary>
    private static readonly Regex Placeholder = new(@"\{(\w+)\}", RegexOptions.Compiled);

    /// <summary>A line that names {ConfirmRequest} IS the confirmation request, whatever words it
    ///  uses.</summary>
    public static bool IsConfirmation(string? templateText) =>
        !string.IsNullOrEmpty(templateText) && Regex.IsMatch(templateText, @"\{\{?\s*" + ConfirmTag + @"\s*\}\}?", RegexOptions.IgnoreCase);

    /// <summary>The confirmation sentence, worded for what is actually confirmable: with the
    ///  balance behind it the request names confirming the balance, without it only the receipt.</summary>
    public static string ConfirmText(bool balanceKnown)
        => balanceKnown ? "Kindly confirm receipt and the balance by replying OK." : "Kindly confirm receipt by replying OK.";

    /// <summary>Rupee face used on bills and reminders — thousands separated, two decimals:
    ///  1,25,480.50.</summary>
    public static string Rupees(decimal amount) => amount.ToString("#,##0.00", In);

    /// <summary>Validate + normalise for wa.me: the first of several listed numbers becomes the
    ///  phone the clerk meant, or null. A bare ten-digit number is taken as Indian and gets the
    ///  91 country code; a typed country code (+44, 0091) is kept as given. A 10-digit number not
    ///  starting 6-9 is refused, as is a landline written as STD code and number. Anything with a
    ///  typed +/00 prefix: 8-15 digits.</summary>
    public static string? WhatsAppNumber(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
            return null;
        // Only the first entry of a list such as "98xxxxxxxx / 022-2xxxxxxx" is used. The fallback
        // to the whole string applies when every part is empty, for example ",,".
        var raw = phone.Split(new char[] { ',', '/', ';' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? phone;
        // The landline test runs on the raw entry, before digits are extracted, because the hyphen
        // is what marks it. "022 12345678" without the hyphen falls through to the digit rules.
        if (Landline.IsMatch(raw))
            return null;
        bool hadPlus = raw.TrimStart().StartsWith('+');
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        // 0044... is treated like +44...: the 00 is stripped and the number is then checked by the
        // typed-prefix rule of 8 to 15 digits.
        if (digits.StartsWith("00", StringComparison.Ordinal)) { digits = digits[2..]; hadPlus = true; }
        // A domestic trunk zero on a mobile number, as in 09876543210, is dropped to give ten
        // digits. This happens only when no international prefix was typed.
        if (!hadPlus && digits.Length == 11 && digits[0] == '0') digits = digits[1..];
        if (digits.Length == 10)    // an Indian mobile starts 6, 7, 8 or 9
        {
            if (digits[0] is < '6' or > '9') return null;
            return "91" + digits;
        }
        // This also catches +91 and 0091 numbers, so an Indian number with a prefix still needs a
        // 6–9 mobile digit.
        if (digits.Length == 12 && digits.StartsWith("91", StringComparison.Ordinal))
        {
            // Indian 12-digit form: the number after the country code must be a mobile (6–9).
            if (digits[2] is < '6' or > '9') return null;
            return digits;
        }
        // Without a typed prefix, any length other than 10, 11 with a leading zero, or 12 starting
        // 91 is refused.
        if (hadPlus && digits.Length is >= 8 and <= 15) return digits;
        return null;
    }

    /// <summary>The ten-digit mobile a number normalises to (91 country code dropped) — null when
    ///  the phone cannot dial or is not Indian.</summary>
    public static string? Mobile10(string? phone)
    {
        var number = WhatsAppNumber(phone);
        // The result is null for foreign numbers, because only the 12-digit 91 form is stripped to
        // ten digits.
        return number is { Length: 12 } && number.StartsWith("91", StringComparison.Ordinal) ? number[2..] : null;
    }

    /// <summary>One WhatsApp link: the desktop app's whatsapp://send link or the https://wa.me
    ///  web link. An empty number opens the chat picker. The text is URL-encoded once.</summary>
    public static string WhatsAppLink(string? number, string? text, bool app)
    {
        // EscapeDataString encodes spaces as %20 and newlines as %0A. The number itself is not
        // escaped, because WhatsAppNumber returns digits only.
        var encoded = Uri.EscapeDataString(text ?? string.Empty);
        if (app)
            return string.IsNullOrEmpty(number) ? "whatsapp://send?text=" + encoded : "whatsapp://send?phone=" + number + "&text=" + encoded;
        return string.IsNullOrEmpty(number) ? "https://wa.me/?text=" + encoded : "https://wa.me/" + number + "?text=" + encoded;
    }

    /// <summary>Expand each {name} placeholder (names matched case-insensitively). A bullet line
    ///  ("•", "- ", "* ") whose placeholders are all blank is dropped. A template with no
    ///  placeholders passes through unchanged.</summary>
    public static string Fill(string? template, IReadOnlyDictionary<string, string> values)
    {
        var lookup = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
        var lines = new List<string>();
        // CRLF is folded to LF so that the line split and the "\n" join give the same line breaks
        // on every input.
        foreach (var line in (template ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            var any = false; var allBlank = true;
            var filled = Placeholder.Replace(line, m =>
            {
                any = true;
                // An unknown name, or a value that is null or whitespace, expands to an empty
                // string rather than leaving {name} in the text.
                var value = lookup.TryGetValue(m.Groups[1].Value, out var v) ? v?.Trim() : null;
                if (!string.IsNullOrEmpty(value)) allBlank = false;
                return value ?? string.Empty;
            });
            var trimmedStart = line.TrimStart();
            var before = allBlank && (trimmedStart.StartsWith('•') || trimmedStart.StartsWith("- ", StringComparison.Ordinal) || trimmedStart.StartsWith("* ", StringComparison.Ordinal));
            // A line with no placeholders is always kept, even when it is a bullet. A non-bullet
            // line whose placeholders are all blank is kept as well, with its blanks collapsed.
            if (any && allBlank && before) continue;               // every placeholder on the bullet line was blank
            // Collapsing runs of spaces closes the gaps left by empty placeholders, for example
            // "Due  on" becomes "Due on".
            lines.Add(Regex.Replace(filled, @" {2,}", " ").TrimEnd());
        }
        // The final Trim removes leading and trailing blank lines. Blank lines in the middle stay.
        return string.Join("\n", lines).Trim();
    }

    /// <summary>Item names joined for {items} — 2001 tiles x8, 3421 sheet x4 and 5 more: the first
    ///  few names with their quantities, the rest summarised. Blank names drop out; zero or
    ///  negative quantities are kept as stated.</summary>
    public static string ItemsSummary(IEnumerable<(string Name, decimal Qty)> items, int show = 3)
    {
        var lines = items.Where(i => !string.IsNullOrWhiteSpace(i.Name)).ToList();
        if (lines.Count == 0) return string.Empty;
        // "0.###" shows up to three decimals with no trailing zeros, so 4.500 becomes x4.5 and 8
        // becomes x8.
        var text = new StringBuilder(string.Join(", ", lines.Take(show).Select(i => i.Name.Trim() + " x" + i.Qty.ToString("0.###", In))));
        // With 8 named lines and show=3, this appends " and 5 more".
        if (lines.Count > show) text.Append($" and {lines.Count - show} more");
        return text.ToString();
    }

    /// <summary>Category to template pick: entries match the category case-insensitively, the
    ///  confirmation template (names {ConfirmRequest}) is preferred when the caller wants one,
    ///  and among several the default one wins.</summary>
    public static T? ChooseTemplate<T>(IReadOnlyList<T> fitting, string category, bool wantsConfirmation,
        Func<T, string?> categoryOf, Func<T, bool> isDefault, Func<T, string?> textOf) where T : class
    {
        if (wantsConfirmation)
        {
            // A confirmation template of the same category first, else any confirmation
            // template; without one, a plain template is chosen below.
            var confirmations = fitting.Where(t => IsConfirmation(textOf(t))).ToList();
            // OrderByDescending on the bool puts default templates first, because true sorts above
            // false.
            var chosen = confirmations.Where(t => string.Equals(categoryOf(t), category, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(isDefault).FirstOrDefault()
                ?? confirmations.OrderByDescending(isDefault).FirstOrDefault();
            if (chosen is not null) return chosen;
        }
        var plain = fitting.Where(t => !IsConfirmation(textOf(t))).ToList();
        // The fallback takes only a default plain template. A non-default template from another
        // category is never chosen, so null is possible.
        return plain.Where(t => string.Equals(categoryOf(t), category, StringComparison.OrdinalIgnoreCase)).OrderByDescending(isDefault).FirstOrDefault()
            ?? plain.FirstOrDefault(isDefault);
    }

    /// <summary>Whether a template's category applies to a voucher category. An empty template
    ///  category or "all" matches any.</summary>
    public static bool TemplateFits(string? templateCategory, string category)
        => string.IsNullOrWhiteSpace(templateCategory)
           || templateCategory.Equals("all", StringComparison.OrdinalIgnoreCase)
           || templateCategory.Equals(category, StringComparison.OrdinalIgnoreCase);

    /// <summary>Template category of a voucher category: sales, pos, receipt, payment, purchase,
    ///  creditnote, debitnote, or all. The POS counter always uses pos.</summary>
    public static string CategoryOf(string? voucherCategory, bool isPos = false) => isPos ? "pos" : voucherCategory switch
    {
        "Sales" or "SalesOrder" or "DeliveryNote" or "Quotation" => "sales",
        "PosInvoice" => "pos",
        "Receipt" => "receipt",
        "Payment" => "payment",
        "Purchase" or "PurchaseOrder" or "ReceiptNote" => "purchase",
        "CreditNote" => "creditnote",
        "DebitNote" => "debitnote",
        _ => "all",
    };

    /// <summary>Windows-safe attachment file name: invalid characters become '-', a name ending
    ///  in a dot/space is trimmed, and the length is capped at 90.</summary>
    public static string SafeFileName(string name)
    {
        // A null name becomes "document". Control characters below 32 and the Windows reserved
        // characters turn into '-'. Trimming dots and spaces avoids names that Windows would
        // silently alter.
        var safe = new string((name ?? "document").Select(c => c < 32 || "<>:\"/\\|?*".Contains(c) ? '-' : c).ToArray()).Trim(' ', '.');
        safe = Regex.Replace(safe, @"\s{2,}", " ");
        // The name is trimmed again after cutting at 90 characters, because the cut can end on a
        // space.
        return safe.Length == 0 ? "document" : safe.Length <= 90 ? safe : safe[..90].Trim();
    }
}
