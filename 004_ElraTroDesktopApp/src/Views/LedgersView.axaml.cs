/*
 * Relays the ledger grid's selected rows and Enter presses in the search box to the
 * LedgersViewModel bound as DataContext, and does nothing when some other context is bound.
 */
#nullable disable
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.ViewModels;
using BranoRel.Application.Features.Ledgers.Dtos;

namespace ElraTro.Desktop.App.Views;

public partial class LedgersView : UserControl
{
    public LedgersView()
    {
        InitializeComponent();
    }

    private void OnLedgerSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // OfType passes on only the LedgerDto rows from the selection.
        if (sender is DataGrid g && DataContext is LedgersViewModel vm)
            vm.SetPicked(g.SelectedItems.OfType<LedgerDto>());
    }

    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        // Setting Handled after running the load command stops the Enter press from being routed
        // to further handlers.
        if (e.Key == Key.Enter && DataContext is LedgersViewModel vm)
        { vm.LoadLedgersCommand.Execute(null); e.Handled = true; }
    }
}
