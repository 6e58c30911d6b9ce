/*
 * Holds bindable state for barcode printing: a layout choice whose id may be null, and an item row
 * whose fields raise change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Core.Printing;

namespace ElraTro.Desktop.App.ViewModels;

public sealed record DesignedLayoutChoice(Guid? Id, string Name);

public partial class BarcodePrintItemModel : ObservableObject
{
    [ObservableProperty] private Guid _stockItemId;
    [ObservableProperty] private string _itemName = string.Empty;
    [ObservableProperty] private string _barcode = string.Empty;
    [ObservableProperty] private decimal _rate;
    /// <summary>
    /// Starts at 1 so a new row prints one label.
    /// </summary>
    [ObservableProperty] private int _labelCount = 1;
}
