using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Shared FIFO settlement engine for the Tally-style Bills Outstanding / Payable family of
/// reports (Bills Receivable, Bills Payable, Ageing Analysis).
/// </summary>
public static partial class BillOutstandingCalculator
{
    /// <summary>Bucket label for payments/credits that never settled any bill nor reference one.</summary>
    public const string OnAccountReference = "On Account (unreferenced)";

    /// <summary>
    /// Holds one bill's running balance during settlement. Payments made directly against the bill
    /// and payments applied by FIFO are tracked apart, and both come off the original amount.
    /// </summary>
    private class WorkingBill
    {
        /// <summary>
        /// Always set before use. The null-forgiving initializer only silences the nullable
        /// warning.
        /// </summary>
        public string Reference { get; set; } = null!;
        public BillRefType RefType { get; set; }
        public DateOnly? BillDate { get; set; }
        public string? InvoiceNumber { get; set; }
        public DateOnly? DueDate { get; set; }
        public decimal OriginalAmount { get; set; }
        public decimal DirectPaidAmount { get; set; }
        public decimal FifoPaidAmount { get; set; }
        public decimal RemainingAmount { get; set; }
        public bool IsExplicit { get; set; }
    }
}
