using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Everything the voucher-edit screen needs to repair a flagged voucher in one page.
/// </summary>
public record Gstr1ExceptionFixDto(
    Guid? PartyLedgerId,
    string? PartyLedgerName,
    string? CurrentState,
    string? CurrentGstin,
    bool NeedsState,
    bool StateMismatch,
    bool InvalidGstin,
    string? SuggestedState,
    string? SuggestedGstin,
    bool AmountMismatch,
    bool DocNumberAutoCorrected,
    IReadOnlyList<Gstr1ItemFixDto> Items);

/// <summary>
/// The stock items on a flagged voucher that need repair, each with fresh master data.
/// </summary>
public record Gstr1ItemFixDto(
    Guid StockItemId,
    string? Name,
    string? HsnCode,
    decimal? GstRatePercent,
    bool NeedsHsn,
    bool InvalidRate,
    string? SuggestedHsn);
