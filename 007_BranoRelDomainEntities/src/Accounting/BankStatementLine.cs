using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// One CREDIT line of an uploaded company bank statement. Only money coming in is kept.
/// A line can be matched to a recorded payment, or ignored.
/// </summary>
public class BankStatementLine : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public Guid ImportBatchId { get; private set; }

    /// <summary>The source statement file name.</summary>
    public string FileName { get; private set; } = string.Empty;

    /// <summary>The date of the line as given by the statement.</summary>
    public DateOnly LineDate { get; private set; }

    public string Description { get; private set; } = string.Empty;

    /// <summary>The reference number of the line; null where the statement row has none.</summary>
    public string? Reference { get; private set; }

    /// <summary>Always positive — only credit (money-in) lines are stored.</summary>
    public decimal Credit { get; private set; }

    /// <summary>Running balance after the line, when the statement gives one — informational only.</summary>
    public decimal? Balance { get; private set; }

    /// <summary>Per-line hash supplied by the importer.</summary>
    public string LineHash { get; private set; } = string.Empty;

    public BankLineStatus Status { get; private set; } = BankLineStatus.Unmatched;

    /// <summary>Set when <see cref="Status"/> is <see cref="BankLineStatus.Matched"/>.</summary>
    public Guid? MatchedOrderPaymentId { get; private set; }

    private BankStatementLine() { }

    public BankStatementLine(
        Guid companyId,
        Guid importBatchId,
        string fileName,
        DateOnly lineDate,
        string description,
        string? reference,
        decimal credit,
        decimal? balance,
        string lineHash)
    {
        // Only the company id is required. An empty import batch id is accepted.
        if (companyId == Guid.Empty)
            throw new ArgumentException("Company is required.", nameof(companyId));
        // Zero and negative amounts are rejected so debits are never stored. The check runs before
        // rounding, so 0.001 passes and is stored as 0.00.
        if (credit <= 0m)
            throw new ArgumentException("Only credit lines are kept.", nameof(credit));
        if (string.IsNullOrWhiteSpace(lineHash))
            throw new ArgumentException("A line hash is required.", nameof(lineHash));

        CompanyId = companyId;
        ImportBatchId = importBatchId;
        // Truncate returns null for blank input, so FileName and Description fall back to an empty
        // string while Reference may stay null.
        FileName = Truncate(fileName, 260) ?? string.Empty;
        LineDate = lineDate;
        Description = Truncate(description, 500) ?? string.Empty;
        Reference = Truncate(reference, 100);
        Credit = Math.Round(credit, 2, MidpointRounding.AwayFromZero);
        Balance = balance is null ? null : Math.Round(balance.Value, 2, MidpointRounding.AwayFromZero);
        // The hash is stored as given, untrimmed and uncut, unlike the other text fields.
        LineHash = lineHash;
    }

    /// <summary>
    /// Matching again to the same payment changes nothing. An Ignored line can be matched directly
    /// without a Restore.
    /// </summary>
    public void MatchTo(Guid orderPaymentId)
    {
        if (Status == BankLineStatus.Matched
            && MatchedOrderPaymentId != orderPaymentId)
        {
            throw new InvalidOperationException("This bank line is already matched to another payment.");
        }

        Status = BankLineStatus.Matched;
        MatchedOrderPaymentId = orderPaymentId;
    }

    /// <summary>
    /// Ignoring an already ignored line has no effect. Only a matched line blocks it.
    /// </summary>
    public void Ignore()
    {
        if (Status == BankLineStatus.Matched)
            throw new InvalidOperationException("A matched bank line cannot be ignored.");
        Status = BankLineStatus.Ignored;
    }

    /// <summary>
    /// A matched line is left as it is without error, so Restore never unlinks a payment.
    /// </summary>
    public void Restore()
    {
        if (Status != BankLineStatus.Matched)
            Status = BankLineStatus.Unmatched;
    }

    /// <summary>
    /// Trimming comes before the length cut, so leading spaces do not use up the limit.
    /// Whitespace-only input becomes null.
    /// </summary>
    private static string? Truncate(string? s, int max)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        return s.Length <= max ? s : s[..max];
    }
}
