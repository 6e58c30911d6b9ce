namespace BranoRel.Application.Features.Auth;

/// <summary>
/// How a phone number is COMPARED, in whatever shape it was typed. There is one comparison,
/// and every caller asks it.
/// </summary>
public static class PhoneNumbers
{
    /// <summary>Just the digits - the part that identifies the number.</summary>
    public static string Digits(string? text) =>
        string.IsNullOrEmpty(text) ? string.Empty : new string(text.Where(char.IsDigit).ToArray());

    /// <summary>
    /// The last ten digits of the number, which drops a country code in front of it. A number
    /// of ten digits or fewer is kept as it is.
    /// </summary>
    public static string Last10(string? text)
    {
        // Every non-digit is dropped, so "+1 (555) 010-2030" and "15550102030" give the same
        // digits.
        var digits = Digits(text);
        // Taking the last ten digits drops a leading country code or trunk zero; shorter numbers
        // are kept whole.
        return digits.Length > 10
            ? digits[(digits.Length - 10)..]
            : digits;
    }

    /// <summary>Are these the SAME mobile number, in whatever shape each was typed?</summary>
    public static bool SameMobile(string? a, string? b)
    {
        var x = Last10(a);
        // Numbers shorter than ten digits never count as the same, even when both sides are the
        // same short number or both are empty.
        return x.Length == 10 && x == Last10(b);
    }
}
