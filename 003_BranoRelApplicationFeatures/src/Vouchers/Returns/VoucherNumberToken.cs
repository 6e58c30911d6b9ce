using BranoRel.Application.Features.Vouchers.Commands;

namespace BranoRel.Application.Features.Vouchers.Returns;

/// <summary>
/// Substitutes the saved voucher's own number into the auto-allocations a return screen sends
/// along, where it could not know the number before saving.
///   A sales/purchase return names the credit note it reverses ("RET-4"); the reference it posts
///   a fresh note under can only be "CRN-XYZ/26-27/15", known once the voucher takes its number.
/// </summary>
public static class VoucherNumberToken
{
    /// <summary>
    /// The placeholder a return screen sends where the voucher's own number belongs; matched
    /// case-insensitively.
    /// </summary>
    public const string ThisVoucher = "@VOUCHER";

    /// <summary>
    /// Only a reference that is wholly the token, after trimming, is replaced; any other reference,
    /// null included, comes back unchanged.
    /// </summary>
    public static string? Resolve(string? reference, string voucherNumber) =>
        string.Equals(reference?.Trim(), ThisVoucher, StringComparison.OrdinalIgnoreCase)
            ? voucherNumber
            : reference;

    public static string? ResolveText(string? text, string voucherNumber) =>
        text?.Replace(ThisVoucher, voucherNumber, StringComparison.OrdinalIgnoreCase);

    /// <summary>Every line a return screen posted: its allocation on the paid-from/received-into
    /// ledger, and its narration.</summary>
    public static List<VoucherLineInput> Apply(IEnumerable<VoucherLineInput> lines, string voucherNumber) =>
        lines.Select(l => l with
        {
            Narration = ResolveText(l.Narration, voucherNumber),
            BillAllocations = l.BillAllocations?
                .Select(a => a with { BillReference = Resolve(a.BillReference, voucherNumber) })
                .ToList(),
        }).ToList();
}
