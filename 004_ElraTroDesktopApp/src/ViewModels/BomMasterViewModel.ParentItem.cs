/*
 * Adds the BOM's parent stock item, which stays null until one is chosen, and its quantity, which
 * starts at one.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BranoRel.Application.Features.Inventory.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

public partial class BomMasterViewModel
{
    [ObservableProperty] private StockItemDto? _parentItem;
    [ObservableProperty] private decimal _bomQuantity = 1m;
}
