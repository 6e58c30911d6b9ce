using CommunityToolkit.Mvvm.ComponentModel;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels
{
    /// <summary>
    /// One row of the Bills window list. Wraps the read-model DTO
    /// with display-ready properties (formatted date, name fallback, status
    /// label) and an IsSelected flag for multi-select.
    /// </summary>
    public partial class BillListRow : ObservableObject
    {
        public VoucherListItemDto Bill { get; }

        public BillListRow(VoucherListItemDto bill)
        {
            Bill = bill;
        }

        /// <summary>
        /// Generates the IsSelected property with change notification, so tick-box bindings update.
        /// </summary>
        [ObservableProperty]
        private bool _isSelected;

        public System.Guid Id => Bill.Id;

        public string Number => Bill.VoucherNumber;

        /// <summary>
        /// Formatted with the current culture, so the month abbreviation follows the user's locale;
        /// sorting this column sorts text, not dates.
        /// </summary>
        public string Date => Bill.VoucherDate.ToString("dd-MMM-yyyy");

        /// <summary>
        /// Party name when resolved, otherwise "Cash".
        /// </summary>
        public string Party => string.IsNullOrWhiteSpace(Bill.PartyName) ? "Cash" : Bill.PartyName!;

        public decimal Amount => Bill.Amount;

        /// <summary>
        /// True when the bill has been cancelled.
        /// </summary>
        public bool IsCancelled => Bill.Status == VoucherStatus.Cancelled;

        /// <summary>
        /// Only Draft and Cancelled get a label; every other status shows an empty string, so a
        /// status added to VoucherStatus stays blank until it gets a case here.
        /// </summary>
        public string StatusText => Bill.Status switch
        {
            VoucherStatus.Draft => "Draft",
            VoucherStatus.Cancelled => "Cancelled",
            _ => string.Empty
        };
    }
}
