namespace ElraTro.Desktop.Core.Printing;

/// <summary>Which accounting voucher an <see cref="AccountingVoucherModel"/> prints.</summary>
public enum AccountingVoucherKind
{
    Journal,
    Receipt,
    Payment,
    Contra,
}
