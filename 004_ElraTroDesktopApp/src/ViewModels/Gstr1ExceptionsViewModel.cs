using System;
using System.Collections.Generic;
using System.Linq;
using BranoRel.Application.Features.Compliance.Gstr1Fix;
using BranoRel.Application.Features.Reports.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>One GSTR‑1 blocker, in a shape the grid can bind.</summary>
/// <param name="Source">
/// The full report row, when the row was built from the report; otherwise null.
/// </param>
public record Gstr1ExceptionRow(Guid VoucherId, string VoucherNumber, DateOnly VoucherDate, string PartyName, string Issues,
    Gstr1ExceptionDto? Source = null)
{
    /// <summary>
    /// True when the report carried fix data for this row and it flags something to fix:
    /// a state, a GSTIN, or an item's HSN or rate.
    /// </summary>
    public bool CanFixHere => Source?.Fix is { } f
        && (f.NeedsState || f.StateMismatch || f.InvalidGstin
            || f.Items.Any(i => i.NeedsHsn || i.InvalidRate));
}

/// <summary>The voucher and item fixes built from the report rows, with a description of each change.</summary>
public sealed record Gstr1AutoFixPlan(
    IReadOnlyList<GstVoucherFixInput> Vouchers,
    IReadOnlyList<GstItemFixInput> Items,
    IReadOnlyList<string> Changes);
