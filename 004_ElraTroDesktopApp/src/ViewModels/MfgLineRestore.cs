using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;
using ElraTro.Desktop.Core.Vouchers;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Tells a saved manufacturing voucher's lines apart by the narrations
/// <c>BuildManufacturingPayload</c> writes, so the form can be rebuilt on edit.
/// </summary>
internal static class MfgLineRestore
{
    /// <summary>An outward line tagged "Production Loss n%".</summary>
    public static bool IsProductionLoss(VoucherItemLineModel line) =>
        !line.IsInward && ProductionLoss.ParsePercent(line.Narration) is not null;

    /// <summary>The inward line of the manufactured primary item.</summary>
    public static bool IsPrimaryOutput(VoucherItemLineModel line) =>
        line.IsInward && (line.Narration ?? string.Empty).StartsWith("Manufactured Primary Item");

    /// <summary>A credit line booked as a manufacturing overhead.</summary>
    public static bool IsOverhead(VoucherLineDto line) =>
        line.Side == BalanceType.Credit && line.Narration == "Manufacturing overhead";
}
