namespace BranoRel.Shared.Text;

/// <summary>Brings a typed Indian mobile number into E.164 form for WhatsApp / SMS sending.</summary>
public static class PhoneNumberNormalizer
{
    /// <summary>
    /// "+91" and the ten-digit mobile, or null when the text holds no Indian mobile number.
    /// Spaces, dashes and brackets are ignored; a leading 0, 91, +91 or 0091 is accepted.
    /// </summary>
    public static string? ToIndianE164(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
            return null;
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        if (digits.StartsWith("00", StringComparison.Ordinal)) digits = digits[2..];
        if (digits.Length == 11 && digits[0] == '0') digits = digits[1..];
        if (digits.Length == 12 && digits.StartsWith("91", StringComparison.Ordinal)) digits = digits[2..];
        // An Indian mobile has ten digits and starts 6, 7, 8 or 9.
        if (digits.Length != 10 || digits[0] is < '6' or > '9')
            return null;
        return "+91" + digits;
    }
}
