/*
 * Holds the bill list's filter state as bindable properties that raise change notifications, plus
 * the fixed option lists a view can offer for voucher type and period.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;

namespace ElraTro.Desktop.App.ViewModels;

public partial class BillListViewModel : ObservableObject
{
    [ObservableProperty] private bool _isSiteWeb;

    /// <summary>
    /// Starts null, so no voucher type is chosen; the period starts on the first period option.
    /// </summary>
    [ObservableProperty] private string? _selectedVoucherType;
    [ObservableProperty] private string _selectedPeriod = "This Month";
    public List<string> VoucherTypeOptions { get; } = ["Quick View Vouchers", "Sales", "Purchase", "Receipt", "Payment", "Sales Return", "Purchase Return", "Debit Note", "Credit Note", "Delivery Note", "Receipt Note", "Material Issue", "Stock Journal", "JobCard"];
    public List<string> PeriodOptions { get; } = ["This Month", "Previous Month", "Today", "Yesterday", "This Quarter", "Previous Quarter", "This Year", "Previous Year"];
}
