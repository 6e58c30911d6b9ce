using Avalonia.Controls;
using Avalonia.Interactivity;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

/// <summary>The list of line receipts.</summary>
public partial class LineReceiptRegisterView : UserControl
{
    public LineReceiptRegisterView()
    {
        InitializeComponent();
    }

    /// <summary>Opens the selected line receipt to hand over, cancel or resend; the list reloads after a change.</summary>
    private async void OnOpen(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LineReceiptRegisterViewModel { Selected: { } row } vm || TopLevel.GetTopLevel(this) is not Window owner) return;
        var detail = new LineReceiptDetailViewModel(vm.Http, vm.Company, vm.CompanyName) { CanHandOver = vm.CanHandOver, CanCancel = vm.CanCancel };
        detail.Changed += () => vm.LoadCommand.Execute(null);
        await LineReceiptWindow.ShowAsync(owner, detail, row.Id);
    }
}
