namespace BranoRel.Application.Features.Vouchers.EditApproval;

/// <summary>
/// Error codes for the approval flow, so callers never rely on
/// message-string matching.
/// </summary>
public static class InvoiceEditApprovalCodes
{
    /// <summary>An edit of an approval-gated invoice needs approval.</summary>
    public const string Required = "InvoiceEditApprovalRequired";
}
