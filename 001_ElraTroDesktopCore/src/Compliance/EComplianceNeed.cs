namespace ElraTro.Desktop.Core.Compliance;

/// <summary>Which documents an invoice needs, and why (see <see cref="EComplianceRules.Check"/>).</summary>
public sealed record EComplianceNeed(bool EInvoice, bool EWayBill, string Summary)
{
    public bool Any => EInvoice || EWayBill;
}
