/*
 * Turns button clicks in the quotations view into calls on the commands of a QuotationsViewModel
 * held in DataContext, so this code-behind keeps no state or logic of its own. Every handler makes
 * the same type check and then executes one command with a null parameter.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class QuotationsView : UserControl
{
    private void Refresh_Click(object? sender, RoutedEventArgs e)
    {
        // The type pattern both tests and casts: if DataContext is null or of another type, the
        // click is ignored instead of throwing.
        if (DataContext is QuotationsViewModel vm)
            vm.RefreshCommand.Execute(null);
    }

    private void Create_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is QuotationsViewModel vm)
            vm.CreateQuotationCommand.Execute(null);
    }

    /// <summary>
    /// No argument is passed, so the target quotation is not taken from the clicked control.
    /// </summary>
    private void View_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is QuotationsViewModel vm)
            vm.ViewDetailsCommand.Execute(null);
    }

    private void Edit_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is QuotationsViewModel vm)
            vm.EditCommand.Execute(null);
    }

    private void Pdf_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is QuotationsViewModel vm)
            vm.GeneratePdfCommand.Execute(null);
    }

    /// <summary>
    /// The send action is wired to IssueCommand.
    /// </summary>
    private void Send_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is QuotationsViewModel vm)
            vm.IssueCommand.Execute(null);
    }

    private void ConvertToOrder_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is QuotationsViewModel vm)
            vm.ConvertToOrderCommand.Execute(null);
    }

    private void Delete_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is QuotationsViewModel vm)
            vm.DeleteCommand.Execute(null);
    }

    private void Search_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is QuotationsViewModel vm)
            vm.SearchCommand.Execute(null);
    }
}
