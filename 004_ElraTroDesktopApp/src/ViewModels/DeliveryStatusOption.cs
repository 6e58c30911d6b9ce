/*
 * Pairs each delivery status, or null for untracked legs, with its display label for a filter
 * dropdown, and maps a status back to its label.
 */
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>A delivery-status option in the filter dropdown ("(not tracked)" = blank legs).</summary>
public sealed record DeliveryStatusOption(DeliveryStatus? Value, string Label)
{
    public static readonly IReadOnlyList<DeliveryStatusOption> All =
    [
        new(null, "(not tracked)"),
        new(DeliveryStatus.Pending, "Pending"),
        new(DeliveryStatus.Processing, "Processing"),
        new(DeliveryStatus.Dispatched, "Dispatched"),
        new(DeliveryStatus.OutForDelivery, "Out for Delivery"),
        new(DeliveryStatus.Delivered, "Delivered"),
        new(DeliveryStatus.Cancelled, "Cancelled"),
    ];

    /// <summary>
    /// Searches All in order; null gives "(not tracked)", and a status with no entry gives an empty
    /// string.
    /// </summary>
    public static string LabelOf(DeliveryStatus? status) =>
        All.FirstOrDefault(o => o.Value == status)?.Label ?? "";

    public override string ToString() => Label;
}
