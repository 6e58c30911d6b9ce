using System.Globalization;
using BranoRel.Domain.Entities.Inventory;

namespace BranoRel.Application.Features.Inventory.Barcodes;

public static class BarcodeFormat
{
    /// <summary>Standard EAN-13 mod-10 check digit for the first 12 digits of a code.</summary>
    public static int Ean13CheckDigit(string twelveDigits)
    {
        if (twelveDigits == null || twelveDigits.Length != 12 || !twelveDigits.All(char.IsAsciiDigit))
        {
            throw new ArgumentException("An EAN-13 body must be exactly 12 digits.", nameof(twelveDigits));
        }

        var sum = 0;
        for (var i = 0; i < 12; i++)
        {
            var digit = twelveDigits[i] - '0';
            // Position 1 (left-most) weighs 1, then alternates.
            sum += i % 2 == 0 ? digit : digit * 3;
        }

        // The outer % 10 turns a remainder of 0 into check digit 0 and not 10. Example: a sum of
        // 87 gives (10 - 7) % 10 = 3.
        return (10 - sum % 10) % 10;
    }

    public static string WithCheckDigit(string twelveDigits)
        => twelveDigits + Ean13CheckDigit(twelveDigits);

    /// <summary>
    /// Up to three letters or digits taken from a group name, upper-cased; "GEN" when there are none.
    /// </summary>
    public static string GroupLetters(string? groupName)
    {
        // "a-b" gives "AB"; "" or "--" gives "GEN".
        var letters = new string((groupName ?? string.Empty).Where(char.IsAsciiLetterOrDigit).Take(3).ToArray()).ToUpperInvariant();
        return letters.Length == 0 ? "GEN" : letters;
    }

    /// <summary>
    /// Builds a barcode from the company's prefix, the group code, the category code and the item number,
    /// each padded to its configured width (plus the check digit for EAN-13).
    /// Returns null when a part does not fit its width.
    /// </summary>
    public static string? BuildCombination(BarcodeGenerationSetting setting, int groupCode, int categoryCode, long number)
    {
        // Zero or negative item numbers, and negative group or category codes, give no barcode.
        if (number <= 0 || groupCode < 0 || categoryCode < 0)
        {
            return null;
        }

        var invariant = CultureInfo.InvariantCulture;
        var groupPart = groupCode.ToString(invariant);
        var categoryPart = categoryCode.ToString(invariant);
        var numberPart = number.ToString(invariant);
        // A code wider than its field would change the layout, so null is returned instead of
        // cutting it short.
        if (groupPart.Length > setting.GroupCodeWidth || categoryPart.Length > setting.CategoryCodeWidth)
        {
            return null;
        }

        if (setting.Symbology == "Code-128")
        {
            if (numberPart.Length > setting.ItemCodeWidth)
            {
                return null;
            }

            var code128 = setting.Code128Prefix
                + groupPart.PadLeft(setting.GroupCodeWidth, '0')
                + categoryPart.PadLeft(setting.CategoryCodeWidth, '0')
                + numberPart.PadLeft(setting.ItemCodeWidth, '0');
            return code128.Length > 50 ? null : code128;
        }

        // The EAN item field width comes from EanCombinationDigits, not from ItemCodeWidth.
        var digits = setting.EanCombinationDigits;
        if (digits < 1 || numberPart.Length > digits)
        {
            return null;
        }

        var body = setting.Prefix
            + groupPart.PadLeft(setting.GroupCodeWidth, '0')
            + categoryPart.PadLeft(setting.CategoryCodeWidth, '0')
            + numberPart.PadLeft(digits, '0');
        return WithCheckDigit(body);
    }

    /// <summary>
    /// The number of an all-digit code of at most nine digits; null otherwise.
    /// </summary>
    public static int? MasterCodeNumber(string? code)
    {
        // The nine-digit limit keeps int.Parse from overflowing, since 999,999,999 is below
        // int.MaxValue.
        if (string.IsNullOrWhiteSpace(code) || code.Trim().Length > 9 || !code.Trim().All(char.IsAsciiDigit))
        {
            return null;
        }

        return int.Parse(code.Trim(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds the barcode for an item number in the company's scheme.
    /// <paramref name="groupCode"/> (the item group's barcode code) and <paramref name="groupName"/>
    /// are used only by the group-wise strategy. Returns null when the number does not fit.
    /// </summary>
    public static string? Build(BarcodeGenerationSetting setting, int groupCode, string? groupName, long number)
    {
        if (number <= 0)
        {
            return null;
        }

        var numberPart = number.ToString(CultureInfo.InvariantCulture);

        if (setting.Symbology == "Code-128")
        {
            var prefix = setting.Code128Prefix;
            if (setting.Strategy == "GroupWise")
            {
                // Letters from the group name rather than its code.
                var sequence = numberPart.PadLeft(5, '0');
                var code = $"{prefix}-{GroupLetters(groupName)}-{sequence}";
                return code.Length <= 50 ? code : null;
            }

            {
                // Without GroupWise the number is padded to six digits, e.g. "P-000042".
                var code = $"{prefix}-{numberPart.PadLeft(6, '0')}";
                return code.Length <= 50 ? code : null;
            }
        }

        var body = setting.Prefix;
        var available = 12 - body.Length;

        if (setting.Strategy == "GroupWise")
        {
            // Two digits are set aside for the group code. With a 3-digit prefix this leaves 12 -
            // 3 - 2 = 7 digits for the number.
            available -= 2;
            // The group code must fit in two digits, 0 to 99.
            if (available < 1 || numberPart.Length > available || groupCode < 0 || groupCode > 99)
            {
                return null;
            }

            return WithCheckDigit(body + groupCode.ToString("D2", CultureInfo.InvariantCulture) + numberPart.PadLeft(available, '0'));
        }

        if (available < 1 || numberPart.Length > available)
        {
            return null;
        }

        return WithCheckDigit(body + numberPart.PadLeft(available, '0'));
    }
}
