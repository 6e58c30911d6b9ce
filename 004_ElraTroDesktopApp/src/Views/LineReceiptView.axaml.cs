using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

/// <summary>Collecting a route's or load sheet's dues: customers to tick, collector and cash ledger.</summary>
public partial class LineReceiptView : UserControl
{
    public LineReceiptView()
    {
        InitializeComponent();
    }

    /// <summary>The clerk typed a collector: keep it over the sheet's driver or salesman.</summary>
    private void OnCollectorTyped(object? sender, KeyEventArgs e) => (DataContext as LineReceiptViewModel)?.CollectorEdited();

    /// <summary>
    /// Asks to post with the view model's confirmation text, posts the receipt, and opens the
    /// posted line receipt (with its just-posted banner) to send, print or hand over.
    /// </summary>
    private async void OnPost(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LineReceiptViewModel vm) return;
        if (!await ConfirmWindow.AskAsync(this, vm.ScreenTitle, vm.ConfirmText(), "Post receipt")) return;
        if (await vm.GenerateAsync() is { } created && TopLevel.GetTopLevel(this) is Window owner)
            await LineReceiptWindow.ShowAsync(owner,
                new LineReceiptDetailViewModel(vm.Http, vm.Company, vm.CompanyName) { CanHandOver = vm.CanHandOver, CanCancel = vm.CanCancel },
                created.Id, justCreated: true);
    }
}
