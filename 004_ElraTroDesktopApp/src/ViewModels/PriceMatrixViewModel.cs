using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BranoRel.Domain.Entities;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>A selectable Sales/Quotation/Order/Delivery form.</summary>
public record VoucherTypeChoice(System.Guid Id, string Name, VoucherCategory Category)
{
    /// <summary>
    /// The type picker shows this text for each choice.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// One slab cell. <see cref="IsAuto"/> = inherits the item's Base Rate; typing a value makes it
/// explicit (and flips the flag off).
/// </summary>
public partial class SlabCell : ObservableObject
{
    public string Slab { get; init; } = string.Empty;
    [ObservableProperty] private decimal _rate;   // generates OnRateChanged(decimal) in the partial
    public bool IsAuto { get; set; }

    /// <summary>
    /// Setting Rate when filling the grid also runs this, so IsAuto must be assigned after Rate or
    /// the flag is lost.
    /// </summary>
    partial void OnRateChanged(decimal value) => IsAuto = false;   // any edit freezes it as explicit
}

/// <summary>One grid row: a catalog item + one cell per slab.</summary>
public sealed class PriceMatrixRow
{
    public System.Guid StockItemId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Sku { get; init; } = string.Empty;
    public string GroupName { get; init; } = string.Empty;
    public string Unit { get; init; } = string.Empty;
    public System.Guid? ItemGroupId { get; init; }
    public decimal BaseRate { get; init; }
    public decimal CurrentStock { get; init; }
    /// <summary>
    /// Trim drops the trailing space when Unit is empty; 1234.5 with "kg" gives "1,234.5 kg".
    /// </summary>
    public string StockText => $"{CurrentStock:#,##0.###} {Unit}".Trim();
    public bool IsFavorite { get; init; }
    public string FavoriteGlyph => IsFavorite ? "★" : "";
    public System.Collections.Generic.List<SlabCell> Cells { get; } = new();
}

/// <summary>One row of the Customers tab — a ledger and its assigned price list.</summary>
public sealed record PriceAssignmentRow(System.Guid Id, System.Guid LedgerId, string Customer, string Gstin,
    System.Guid? PriceListId, string PriceList, string Slab, System.DateTime? From, System.DateTime? To, bool IsActive)
{
    /// <summary>
    /// Missing dates show a dash instead of an empty cell.
    /// </summary>
    public string FromText => From?.ToString("dd-MMM-yyyy") ?? "—";
    public string ToText => To?.ToString("dd-MMM-yyyy") ?? "—";
    /// <summary>
    /// Inactive wins over dates; otherwise an end date before today gives Expired, then a start
    /// date after today gives Upcoming. Comparison uses only the date part, so a range ending today
    /// still reads Active.
    /// </summary>
    public string Status => IsActive ? (To is { } t && t.Date < System.DateTime.Today ? "Expired"
        : From is { } f && f.Date > System.DateTime.Today ? "Upcoming" : "Active") : "Inactive";
}
