using System;
using System.Collections.Generic;
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// The company mapping that drives the GP &amp; P&amp;L report: for each head of
/// <see cref="GpPlCatalog"/>, the account ledgers it pools, the account groups it covers and
/// the head's default note.
/// </summary>
public sealed record GpPlHeadMapping(
    Dictionary<string, HashSet<Guid>> Ledgers,
    Dictionary<string, List<Guid>> RootGroups,
    Dictionary<string, string> DefaultNotes)
{
    /// <summary>
    /// Ledgers of the trading credit side: those under an Income group that affects gross profit,
    /// as the Standard P&amp;L counts its direct incomes.
    /// </summary>
    public HashSet<Guid> TradingIncomeLedgerIds { get; init; } = [];

    /// <summary>True when the ledger is a books' sales ledger of the trading credit side.</summary>
    public bool IsLedger(Ledger ledger) => TradingIncomeLedgerIds.Contains(ledger.Id);
}
