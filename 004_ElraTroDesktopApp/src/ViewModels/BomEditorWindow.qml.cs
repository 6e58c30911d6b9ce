/*
 * Holds one bill-of-materials component row as observable properties: the chosen stock item's id
 * and name, a quantity starting at 1, and optional notes. Setting ComponentItem copies the item's
 * Id and Name into those properties, so either one can be bound.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using ElraTro.Desktop.App.ViewModels;
using BranoRel.Application.Features.Inventory.Dtos;

namespace ElraTro.Desktop.App.ViewModels
{
    public partial class BomComponentInputModel : ObservableObject
    {
        [ObservableProperty]
        private Guid _componentStockItemId;

        [ObservableProperty]
        private string _componentStockItemName = string.Empty;

        [ObservableProperty]
        private decimal _quantity = 1m;

        [ObservableProperty]
        private string? _notes;

        private StockItemDto? _componentItem;

        public System.Collections.Generic.IEnumerable<StockItemDto>? Choices { get; set; }

        public StockItemDto? ComponentItem
        {
            get => _componentItem;
            set
            {
                // A null assignment is ignored, so a selection is never cleared. The notification
                // is posted to the UI thread to run after the current update, so bindings re-read
                // the kept item.
                if (value == null)
                {
                    if (_componentItem != null)
                    {
                        Avalonia.Threading.Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(ComponentItem)));
                    }
                    return;
                }
                // SetProperty returns true only when the value actually changes, so Id and Name
                // are copied only on a new selection.
                if (SetProperty(ref _componentItem, value))
                {
                    ComponentStockItemId = value.Id;
                    ComponentStockItemName = value.Name;
                }
            }
        }
    }
}
