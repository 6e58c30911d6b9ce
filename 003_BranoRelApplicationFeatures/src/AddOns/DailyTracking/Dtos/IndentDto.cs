using BranoRel.Domain.Entities.AddOns;
using System.Text.Json.Serialization;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Dtos
{
    // ============================================================
    // Stock History (read-only register)
    // ============================================================

    /// <summary>
    /// One horizontal bar in the Stock History register pivot.
    /// Carries an item's stock for each date, keyed by date.
    /// </summary>
    public record DailyStockHistoryItemRowDto(
        Guid StockItemId,
        string ItemName,
        Guid? ItemGroupId,
        string? GroupName,
        BranoRel.Domain.Entities.AddOns.AddOnItemType ItemType,
        bool IsFavourite,
        Dictionary<DateOnly, decimal> StockByDate,
        decimal CurrentStock);

    /// <summary>One vertical column for the Stock History pivot — a date.</summary>
    public record DailyStockHistoryRegisterColumnDto(DateOnly Date, string DateFormatted);
}
