namespace ElraTro.Desktop.Core.Printing;

/// <summary>A printable row — a party / a head — shared by receipts and payments.</summary>
public sealed record VoucherPrintLine(
    string Ledger, bool IsDebit, decimal Amount, string? Note,
    IReadOnlyList<VoucherPrintBill>? Bills = null);

/// <summary>A bill settled against a <see cref="VoucherPrintLine"/>.</summary>
public sealed record VoucherPrintBill(
    string RefType, string Reference, decimal Amount, DateOnly? DueDate);

/// <summary>A settled bill against an accounting row.</summary>
public sealed record AccountingBillRow(
    string Label, string Reference, decimal Amount, DateOnly? DueDate);

/// <summary>
///   One row of an accounting voucher — the ledger it posted to, its amount,
///   its debit and credit, the bills it settles (<see cref="Bills"/>) and an
///   optional <see cref="Note"/>.
/// </summary>
public sealed record AccountingRow(
    string Name, decimal Amount, decimal Debit, decimal Credit,
    IReadOnlyList<AccountingBillRow>? Bills, string? Note);

/// <summary>
///   An accounting voucher — a receipt, a payment, a journal, a contra — as it
///   prints.
/// </summary>
public sealed record AccountingVoucherModel(
    AccountingVoucherKind Kind,
    string Title,
    IReadOnlyList<AccountingRow> Accounts,
    IReadOnlyList<AccountingRow> Through,
    decimal Total,
    string? Narration,
    string? Reference)
{
    /// <summary>Who took the cash / cheque.</summary>
    public string? CollectedBy { get; init; }

    /// <summary>Who entered the voucher.</summary>
    public string? EnteredBy { get; init; }

    /// <summary>When the voucher was entered, in UTC.</summary>
    public DateTimeOffset? EnteredAtUtc { get; init; }

    /// <summary>Who entered the voucher and when, as a single line — for
    ///   whichever half of it the document knows.</summary>
    public string? EnteredText()
    {
        // The time is formatted by AccountingVoucherLayout.Stamp from the UTC value; a null
        // EnteredAtUtc leaves only the name.
        string? when = EnteredAtUtc is { } t ? AccountingVoucherLayout.Stamp(t) : null;

        // EnteredBy is trimmed and blank halves are dropped, so a whitespace-only name or missing
        // time never leaves a dangling " on " in the printed line.
        var parts = new[] { EnteredBy?.Trim(), when }.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();

        // Both halves give "name on stamp", one half prints alone, and neither yields null so the
        // document can skip the line entirely.
        return parts.Length > 0 ? string.Join(" on ", parts)! : null;
    }

    /// <summary>"This receipt" — the column holding what the voucher itself posts.</summary>
    public string ThisLabel => Kind switch
    {
        AccountingVoucherKind.Receipt => "This receipt",
        AccountingVoucherKind.Payment => "This payment",
        _ => "This voucher",
    };

    /// <summary>"Received through" — the column holding the other side of it.</summary>
    public string ThroughLabel => Kind switch
    {
        AccountingVoucherKind.Receipt => "Received through",
        AccountingVoucherKind.Payment => "Paid through",
        _ => "Through",
    };
}
