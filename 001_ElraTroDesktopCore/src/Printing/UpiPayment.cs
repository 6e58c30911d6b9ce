using System;
using System.Globalization;
using System.Text;

namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// Builds a UPI deep link (<c>upi://pay?…</c>) and renders it as an inline SVG QR.
/// </summary>
public static class UpiPayment
{
    /// <summary>
    /// The UPI link for this document, or null when the company has no usable UPI VPA.
    /// The amount is included only when the total is positive.
    /// </summary>
    public static string? Link(PrintDocument d)
    {
        // A VPA must contain '@' after trimming; otherwise no link is built and callers get null.
        var vpa = d.Company.UpiId?.Trim();
        if (string.IsNullOrWhiteSpace(vpa) || !vpa.Contains('@')) return null;
        var payee = string.IsNullOrWhiteSpace(d.Company.UpiPayeeName) ? d.Company.Name : d.Company.UpiPayeeName!.Trim();

        var sb = new StringBuilder("upi://pay?pa=").Append(Uri.EscapeDataString(vpa))
            .Append("&pn=").Append(Uri.EscapeDataString(payee));
        // Amount is emitted only for a positive total, rounded half away from zero to two places
        // with invariant culture, so 123.455 becomes "123.46" and never "123,46".
        if (d.Total > 0m)
            sb.Append("&am=").Append(Math.Round(d.Total, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture));
        sb.Append("&cu=INR");
        if (!string.IsNullOrWhiteSpace(d.Number))
        {
            // The note is cut to its first 50 characters, prefix included, before escaping, so the
            // escaped text may be longer than 50.
            var tn = "Bill " + d.Number;
            sb.Append("&tn=").Append(Uri.EscapeDataString(tn.Length > 50 ? tn[..50] : tn));
        }
        return sb.ToString();
    }

    /// <summary>The link to render a QR for this document's profile, or null when none should appear.</summary>
    public static string? QrFor(PrintDocument d, PrintProfile p)
        => p.ShowUpi && p.ShowUpiQr && p.IsCustomerDocument && !p.IsDotMatrix && d.Total > 0m ? Link(d) : null;

    /// <summary>Renders <paramref name="link"/> as an inline SVG string, or null on error.</summary>
    public static string? Svg(string? link)
    {
        if (link is null) return null;
        try
        {
            // A link too long for a QR code throws ArgumentException, which is turned into null
            // below.
            return QrCode.EncodeText(link, QrEcc.Medium, -1).ToSvg(2);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
