/*
 * Saves two balance confirmations from the ledger statement screen and draws the view in a window.
 * It reads each confirmation row's text from its inline runs, then removes the disputed row with
 * its ✕ button and checks that the server's list matches what the screen keeps.
 */
using BranoRel.Application.Features.BalanceConfirmations;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Core.Reports;

namespace ElraTro.Desktop.App.Tests;

public partial class ScreenJobTests
{
    [AvaloniaFact]
    public async Task Two_balance_confirmations_are_drawn_as_state_party_books_and_difference()
    {
        var s = await SignedIn();
        var party = await Ledger(s, "Confirm Traders", "Sundry Debtors", 5000);
        var vm = new LedgerStatementViewModel(s.Client, s.Settings, new ReportExportService());
        await vm.InitializeAsync(party.Id);
        // The first save keeps the form's defaults, which the drawn text shows as confirmed and
        // agreeing with the books. The second save picks the second status and a party balance of
        // 4200.
        vm.OpenConfirmForm();
        await vm.SaveConfirmationAsync();
        vm.OpenConfirmForm();
        vm.ConfirmStatus = LedgerStatementViewModel.ConfirmStatuses[1];
        vm.ConfirmPartyBalance = 4200;
        await vm.SaveConfirmationAsync();
        Assert.Null(vm.ConfirmError);

        var window = new Window { Width = 1366, Height = 800, Content = new LedgerStatementView { DataContext = vm } };
        window.Show();
        // RunJobs drains queued UI work so that layout and bindings have finished before the
        // visual tree is read.
        Dispatcher.UIThread.RunJobs();
        var drawn = window.GetVisualDescendants().OfType<TextBlock>()
            .Where(t => t.DataContext is BalanceConfirmationRow && t.Inlines?.Count > 0)
            .Select(t => string.Concat(t.Inlines!.OfType<Run>().Select(r => r.Text)));
        var day = $"{DateOnly.FromDateTime(DateTime.Today):dd-MMM-yyyy}";
        // With the books at 5,000 Dr and the party at 4,200 Dr, the difference is 800; the
        // agreeing row shows 0.
        Assert.Equal([
            $"DISPUTED {day}   ·   Confirm Traders    —   Books  ₹5,000.00 Dr  ·  party ₹4,200.00 Dr  ·  difference ₹800.00",
            $"Confirmed {day}   ·   Confirm Traders    —   Books  ₹5,000.00 Dr  ·  party agrees  ·  difference ₹0.00"], drawn);

        // The ✕ on the disputed row takes it off; the confirmed one stays, here and on the server.
        var remove = window.GetVisualDescendants().OfType<Button>()
            .First(b => b.DataContext is BalanceConfirmationRow { IsDisputed: true } && Equals(b.Content, "✕"));
        remove.Command!.Execute(remove.CommandParameter);
        // The command completes asynchronously, so the test waits for the list to shrink before it
        // checks the server.
        await Until(() => vm.Confirmations.Count == 1);
        Assert.False(Assert.Single(vm.Confirmations).IsDisputed);
        var left = await ErpApi.GetAsync<List<BalanceConfirmationDto>>(s.Client.HttpClient,
            $"api/v1/companies/{s.CompanyId}/balance-confirmations?ledgerId={party.Id}");
        Assert.Equal(vm.Confirmations[0].Dto.Id, Assert.Single(left).Id);
    }
}
