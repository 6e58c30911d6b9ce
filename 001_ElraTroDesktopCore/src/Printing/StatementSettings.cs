using System.Net;
using ElraTro.Desktop.Core.Settings;

namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// The ledger statement's print option kept in this device's settings: whether a
/// balance-confirmation slip for the party to sign and return is added below the statement.
/// </summary>
public static class StatementSettings
{
    public const string ConfirmationSlipKey = "Statement.ConfirmationSlip";

    /// <summary>Whether the confirmation slip is wanted (off until chosen).</summary>
    public static bool ConfirmationSlip(ISettingsStore settings) =>
        settings.Get<bool?>(ConfirmationSlipKey) ?? false;

    /// <summary>The slip: the closing balance as on the date, for the party to confirm or dispute.</summary>
    public static string ConfirmationSlipHtml(string company, string party, DateOnly asOn, string closing) =>
        "<div style=\"margin-top:24px;border-top:1px dashed #999;padding-top:12px\">"
        + "<h3>Balance confirmation</h3>"
        + $"<p>To {WebUtility.HtmlEncode(company)}: we confirm that the balance of our account "
        + $"{WebUtility.HtmlEncode(party)} in your books as on {asOn:dd-MMM-yyyy} is Rs. {WebUtility.HtmlEncode(closing)}.</p>"
        + "<p>If it differs, our balance is: ____________________</p>"
        + "<p style=\"margin-top:36px\">Signature and seal of " + WebUtility.HtmlEncode(party) + "</p></div>";

    /// <summary>The statement with the slip placed before the closing body tag (appended when there is none).</summary>
    public static string WithConfirmationSlip(string html, string slipHtml)
    {
        var at = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        return at < 0 ? html + slipHtml : html.Insert(at, slipHtml);
    }
}
