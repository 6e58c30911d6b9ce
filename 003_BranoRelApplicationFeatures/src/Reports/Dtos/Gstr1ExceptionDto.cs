using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// One voucher that would be failed or flagged by a GSTR-1 upload.
///
/// A single voucher can carry several issues at once (for example a missing party
/// state <i>and</i> a missing item HSN), so the issues travel as a flat list rather
/// than one row per voucher-per-issue.
/// </summary>
public record Gstr1ExceptionDto(
    Guid VoucherId,
    string VoucherNumber,
    DateOnly VoucherDate,
    string PartyName,
    IReadOnlyList<string> Issues,
    IReadOnlyList<Guid> MissingHsnStockItemIds,
    Gstr1ExceptionFixDto? Fix = null);
