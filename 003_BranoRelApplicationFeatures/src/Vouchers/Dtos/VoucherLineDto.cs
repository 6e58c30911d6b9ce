using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Vouchers.Dtos;

/// <param name="BillAllocations">
/// Optional AR/AP bill allocations attached to this line.
/// </param>
public record VoucherLineDto(
    Guid Id,
    Guid LedgerId,
    string LedgerName,
    BalanceType Side,
    decimal Amount,
    string Narration,
    Guid? CostCentreId,
    IReadOnlyCollection<BillAllocationDto>? BillAllocations = null,
    // The GST head (CGST/SGST/IGST/UTGST/CESS) of a tax line. Null for non-tax lines.
    string? TaxHead = null);

/// <summary>Derives the GST head from a tax-ledger name.</summary>
public static class GstTaxHead
{
    /// <summary>
    /// Matching is substring-based and case-insensitive; names without a known head give null.
    /// </summary>
    public static string? Of(string? name)
    {
        // Null, empty or whitespace names return null.
        if (string.IsNullOrWhiteSpace(name)) return null;
        var n = name.ToUpperInvariant();
        // Checked before CGST and SGST so a name containing "UTGST" maps to UTGST rather than
        // falling through; order also means a name mentioning several heads takes the first match
        // here.
        if (n.Contains("UTGST")) return "UTGST";
        if (n.Contains("CGST")) return "CGST";
        if (n.Contains("SGST")) return "SGST";
        if (n.Contains("IGST")) return "IGST";
        if (n.Contains("CESS")) return "CESS";
        return null;
    }
}
