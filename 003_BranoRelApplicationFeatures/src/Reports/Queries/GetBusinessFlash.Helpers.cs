using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Queries;

public partial class GetBusinessFlashQueryHandler
{
    private static bool IsSales(Voucher v)
        => v.VoucherType.Category is VoucherCategory.Sales or VoucherCategory.PosInvoice;

    /// <summary>
    /// The bill's value: its ledger lines on the given side, or its item lines when it has no
    /// ledger lines.
    /// </summary>
    private static decimal InvoiceValue(Voucher v, BalanceType side)
        => v.Lines.Count > 0
            ? v.Lines.Where(l => l.Side == side).Sum(l => l.Amount)
            : v.ItemLines.Sum(i => i.Amount);

    /// <summary>
    /// Inter-state when the place of supply (consignee, else buyer state) differs from the
    /// dispatch state; unknown states count as intra-state.
    /// </summary>
    private static bool IsInterState(Voucher v)
    {
        var to = !v.ShipToSameAsBuyer && !string.IsNullOrWhiteSpace(v.ConsigneeState) ? v.ConsigneeState : v.BuyerState;
        return !string.IsNullOrWhiteSpace(to) && !string.IsNullOrWhiteSpace(v.DispatchFromState)
               && !string.Equals(to.Trim(), v.DispatchFromState.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static decimal? PctOf(decimal now, decimal before) => ChangePercent(now, before);
}
