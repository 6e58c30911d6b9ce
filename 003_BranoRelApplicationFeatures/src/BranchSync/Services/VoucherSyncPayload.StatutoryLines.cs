using BranoRel.Domain.Entities;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.BranchSync.Services;

/// <summary>
/// One ledger (accounting) line, with the ledger and group reduced to NAMES.
/// </summary>
public sealed record SyncLedgerLine(
    string LedgerName,
    string GroupName,
    BalanceType Side,
    decimal Amount,
    string? Narration);
