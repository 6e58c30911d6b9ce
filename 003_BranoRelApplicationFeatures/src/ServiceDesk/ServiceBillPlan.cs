namespace BranoRel.Application.Features.ServiceDesk;

/// <summary>
/// The money columns of an invoice raised from a service ticket's charges.
/// </summary>
public sealed record ServiceBillPlan(
    decimal Total,
    decimal Taxable,
    decimal Cgst,
    decimal Sgst,
    decimal Igst,
    decimal AdvanceUsed,
    decimal CashNow,
    decimal OnCredit,
    decimal Refund)
{
    /// <summary>
    /// Combined GST; normally only CGST+SGST or IGST is non-zero, so this adds the three parts.
    /// </summary>
    public decimal Tax => Cgst + Sgst + Igst;
}
