using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BranoRel.Application.Features.Inventory.Dtos;

namespace ElraTro.Desktop.App.ViewModels
{
    /// <summary>
    /// One line on a <b>sales invoice in exchange mode</b> — an item the customer is handing
    /// over, with a quantity and a rate. <see cref="Value"/> is the line's rounded worth.
    /// </summary>
    public partial class ExchangeItemRow : ObservableObject
    {
        /// <summary>
        /// Supplied by the host; Remove passes this row back so the host decides how the line
        /// leaves the bill.
        /// </summary>
        private readonly Action<ExchangeItemRow> _remove;

        public ExchangeItemRow(ObservableCollection<StockItemDto> stockItems, Action<ExchangeItemRow> remove)
        {
            StockItems = stockItems;
            _remove = remove;
        }

        /// <summary>The pickable catalogue of stock items.</summary>
        public ObservableCollection<StockItemDto> StockItems { get; }

        [ObservableProperty] private StockItemDto? _stockItem;
        [ObservableProperty] private string _description = string.Empty;
        [ObservableProperty] private decimal _quantity = 1m;
        [ObservableProperty] private decimal _rate;

        /// <summary>Raised when the item, quantity or rate changes so the host can re-total
        /// the bill.</summary>
        public event Action? Changed;

        /// <summary>Quantity times rate, negatives treated as zero, rounded to two places.</summary>
        public decimal Value => Math.Round(Math.Max(0m, Quantity) * Math.Max(0m, Rate), 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Value does not depend on the item, so only Changed is raised here; the host re-totals
        /// the bill.
        /// </summary>
        partial void OnStockItemChanged(StockItemDto? value) => Changed?.Invoke();
        /// <summary>
        /// Value is computed, so the binding is told it changed before the host re-totals; a
        /// negative quantity counts as zero.
        /// </summary>
        partial void OnQuantityChanged(decimal value) { OnPropertyChanged(nameof(Value)); Changed?.Invoke(); }
        /// <summary>
        /// Same order as quantity: refresh Value first, then let the host re-total.
        /// </summary>
        partial void OnRateChanged(decimal value) { OnPropertyChanged(nameof(Value)); Changed?.Invoke(); }

        /// <summary>
        /// Generates RemoveCommand for the line's remove button.
        /// </summary>
        [RelayCommand]
        public void Remove() => _remove(this);
    }
}
