/*
 * Carries both unequal totals, and builds a message for the user that shows them and their gap to
 * two decimals.
 */
namespace BranoRel.Shared.Exceptions;

/// <summary>The debit and credit totals of a voucher differ.</summary>
public sealed class UnbalancedVoucherException : AppException
{
    /// <summary>
    /// Math.Abs keeps the gap positive whichever side is larger: debit 100 and credit 99.5 read
    /// "differ by 0.50".
    /// </summary>
    public UnbalancedVoucherException(decimal debit, decimal credit)
        : base($"Voucher is not balanced: debit {debit:0.00} and credit {credit:0.00} differ by {Math.Abs(debit - credit):0.00}.")
    {
        Debit = debit;
        Credit = credit;
    }

    public decimal Debit { get; }
    public decimal Credit { get; }
}
