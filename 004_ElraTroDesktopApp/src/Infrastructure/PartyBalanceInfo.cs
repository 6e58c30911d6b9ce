using BranoRel.Domain.Enums;
using ElraTro.Desktop.Core.Sharing;

namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>
/// A <b>party's balance</b> around one document: what it was before, the movement the
/// document added, and where it stands now.
///
/// One shape for every screen, so the Saved notice is consistent across the app.
/// Everything is <b>formatted</b> (rupees, Cr/Dr); nothing in the UI recomputes it.
/// </summary>
public sealed record PartyBalanceInfo(decimal Previous, decimal Bill, decimal Now)
{
    /// <summary>
    /// Negative means credit and positive means debit; zero gets no mark. The amount is always
    /// formatted without its sign, so -1500 and 1500 differ only by " Cr" or " Dr".
    /// </summary>
    private static string Side(decimal v) =>
        ShareText.Rupees(System.Math.Abs(v)) + (v < 0 ? " Cr" : v > 0 ? " Dr" : string.Empty);

    /// <summary>
    /// These three are the only display forms, so a screen never has to reapply the sign rule
    /// itself.
    /// </summary>
    public string PreviousText => Side(Previous);
    public string BillText => Side(Bill);
    public string NowText => Side(Now);

    /// <summary>The sentence a Saved notice shows: "Previous balance ₹ … · This bill ₹ … · Balance now ₹ …".</summary>
    public string Text => TextAs("This bill");

    /// <summary>As <see cref="Text"/>, with the middle wording chosen by the caller
    /// (a <b>return</b> reads "This return", not "This bill").</summary>
    public string TextAs(string thisLabel) =>
        $"Previous balance ₹{PreviousText} · {thisLabel} ₹{BillText} · Balance now ₹{NowText}";

    /// <summary>
    /// As <see cref="Text"/>, but the middle word comes from the voucher category — a
    /// <b>payment</b> reads "This payment", a <b>receipt</b> "This receipt". Voucher and
    /// statement (transfer) lines, credit and debit notes read "This voucher"; anything else
    /// reads "This bill".
    /// </summary>
    public string TextFor(VoucherCategory category) =>
        TextAs(category switch
        {
            VoucherCategory.Receipt => "This receipt",
            VoucherCategory.Payment => "This payment",
            VoucherCategory.Journal or VoucherCategory.Contra or VoucherCategory.CreditNote
                or VoucherCategory.DebitNote => "This voucher",
            _ => "This bill",
        });
}
