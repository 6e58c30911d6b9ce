using System;
using System.Collections.Generic;
using System.Linq;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Ledgers the report engines treat as bookkeeping artifacts rather than
/// counterparties: the importer's clearing ledgers and the Profit &amp; Loss ledger.
/// </summary>
public static class ReservedLedgers
{
    // Clearing ledger names. Names are whitespace-normalized (see Norm) before the
    // lookup, so inconsistent spacing still matches.
    public static readonly HashSet<string> ImporterClearingNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Manufacturing Account", "Stock Transfer Account", "Stock Adjustment Account",
        "Delivery Note Clearing A/c", "Receipt Note Clearing A/c",
        "Material In Clearing A/c", "Material Out Clearing A/c",
    };

    /// <summary>
    /// Splits on spaces only, so runs of spaces and leading or trailing spaces collapse, but tabs
    /// are kept. For example, "  Stock   Transfer Account " becomes "Stock Transfer Account". Null
    /// becomes the empty string.
    /// </summary>
    private static string Norm(string? name) =>
        string.Join(' ', (name ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Name-only test against the clearing ledger names (case-insensitive, whitespace-normalized).</summary>
    public static bool IsImporterClearingLedger(string? name) => ImporterClearingNames.Contains(Norm(name));

    /// <summary>Clearing ledger whose debit and credit are equal (balance settled to zero).</summary>
    public static bool IsSettledClearingLedger(string? name, decimal debit, decimal credit) =>
        debit == credit && IsImporterClearingLedger(name);

    /// <summary>Whether the name is the Profit &amp; Loss ledger.</summary>
    public static bool IsProfitAndLoss(string? name) =>
        string.Equals(Norm(name), ProfitAndLossName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Compared case-insensitively after whitespace normalization, so "profit &amp;  loss a/c"
    /// matches.
    /// </summary>
    public const string ProfitAndLossName = "Profit & Loss A/c";
    public static readonly Guid ProfitAndLossGroupId = new("00000000-0000-0000-0000-000000000001");
}
