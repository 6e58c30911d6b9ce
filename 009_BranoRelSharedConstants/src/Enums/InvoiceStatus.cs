namespace BranoRel.Shared.Enums;

/// <summary>
/// States of an invoice that end or have not started its life. The numbers are those of the
/// voucher status they stand for (Draft 1, Cancelled 5, Rejected 6), so the two compare as ints.
/// </summary>
public enum InvoiceStatus
{
    Draft = 1,
    Cancelled = 5,
    Invalidated = 6
}
