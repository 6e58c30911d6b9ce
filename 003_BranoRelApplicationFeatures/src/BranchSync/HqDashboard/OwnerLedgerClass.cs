namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// The owner-KPI vocabulary — the ledger classes the HQ dashboard rolls up.
/// </summary>
public enum OwnerLedgerClass
{
    /// <summary>Not yet classified.</summary>
    Other,
    /// <summary>
    /// Other is the first member, so an unset value falls back to it.
    /// </summary>
    Sales,
    Purchase,
    Tax,
    DirectExpense,
    DirectIncome,
    IndirectExpense,
    IndirectIncome,
    Receivable,
    Payable,
    Cash,
    Bank,
}
