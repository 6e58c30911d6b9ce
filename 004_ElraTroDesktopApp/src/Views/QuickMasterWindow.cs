/*
 * Gives each quick-create or alter call a modal form. The call resolves a view model from
 * App.Services, primes it with a BeginSpot or BeginSpotAlter call, and then passes it with a form
 * view to ShowAsync. Priming must come first, because ShowAsync reads SpotRefusal straight away
 * and binds the form to the view model as it stands. ShowAsync sizes and opens the window and
 * listens for SpotCreated and SpotCancelled. The record is captured in a local variable that the
 * handlers close over, and it is returned once the dialog has closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Masters;
using BranoRel.Application.Features.AccountGroups.Dtos;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// Opens the regular edit form — LedgerFormView / StockItemFormView / AccountGroupFormView /
/// UnitFormView / SimpleMasterFormView — in a modal window, driven by the same view models.
/// Returns the created or altered record, or null if cancelled.
/// Escape closes the window; Ctrl+S presses the form's "primary" save button.
/// </summary>
public static class QuickMasterWindow
{
    public static async Task<LedgerDto?> CreateLedgerAsync(
        IElraTroClient client, Guid companyId, string name, string defaultGroupName,
        IEnumerable<LedgerDto>? existing = null, string title = "New ledger", string? mobile = null)
    {
        var vm = App.Services.GetRequiredService<LedgersViewModel>();
        // Only the default title "New ledger" is swapped for the heading "Create New Ledger"; a
        // caller-supplied title such as "Customer" is passed to the view model unchanged.
        await vm.BeginSpotAsync(name, defaultGroupName, mobile, title == "New ledger" ? "Create New Ledger" : title);
        return await ShowAsync<LedgerDto>(title, new LedgerFormView(), vm, 1100, 780);
    }

    public static async Task<StockItemDto?> CreateItemAsync(
        IElraTroClient client, Guid companyId, string name,
        IEnumerable<StockItemDto>? existing = null, string? barcode = null)
    {
        var vm = App.Services.GetRequiredService<StockItemsViewModel>();
        await vm.BeginSpotAsync(name, barcode);
        return await ShowAsync<StockItemDto>("New stock item", new StockItemFormView(), vm, 1100, 800);
    }

    /// <summary>Create a bank ledger under the Bank Accounts group,
    /// pre-filled from the given bank details.</summary>
    public static async Task<LedgerDto?> CreateBankLedgerAsync(BankDetails shown)
    {
        var vm = App.Services.GetRequiredService<LedgersViewModel>();
        // The bank name becomes the ledger name and the group is fixed to "Bank Accounts"; the
        // other bank details are applied by PrefillBankDetails on the next line, after the form
        // has been started.
        await vm.BeginSpotAsync(shown.BankName, "Bank Accounts", null, "New bank ledger");
        vm.PrefillBankDetails(shown);
        return await ShowAsync<LedgerDto>("New bank ledger", new LedgerFormView(), vm, 1100, 780);
    }

    /// <summary>Alter an existing ledger in a modal — pre-loaded with its saved values.</summary>
    public static async Task<LedgerDto?> AlterLedgerAsync(Guid ledgerId, string? name = null)
    {
        var vm = App.Services.GetRequiredService<LedgersViewModel>();
        await vm.BeginSpotAlterAsync(ledgerId);
        // With name "Cash" the title reads "Alter ledger - Cash"; with a null or empty name it is
        // just "Alter ledger".
        return await ShowAsync<LedgerDto>($"Alter ledger{(string.IsNullOrEmpty(name) ? "" : $" - {name}")}", new LedgerFormView(), vm, 1100, 780);
    }

    /// <summary>Alter an existing stock item in a modal — pre-loaded with its saved values.</summary>
    public static async Task<StockItemDto?> AlterItemAsync(Guid stockItemId, string? name = null)
    {
        var vm = App.Services.GetRequiredService<StockItemsViewModel>();
        await vm.BeginSpotAlterAsync(stockItemId);
        return await ShowAsync<StockItemDto>($"Alter stock item{(string.IsNullOrEmpty(name) ? "" : $" - {name}")}", new StockItemFormView(), vm, 1100, 800);
    }

    public static async Task<AccountGroupDto?> CreateAccountGroupAsync(
        IElraTroClient client, Guid companyId, string name)
    {
        var vm = App.Services.GetRequiredService<AccountGroupsViewModel>();
        await vm.BeginSpotAsync(name);
        return await ShowAsync<AccountGroupDto>("New account group", new AccountGroupFormView(), vm, 760, 560);
    }

    public static async Task<UnitDto?> CreateUnitAsync(
        IElraTroClient client, Guid companyId, string symbol,
        IEnumerable<UnitDto>? existing = null)
    {
        var vm = App.Services.GetRequiredService<UnitsViewModel>();
        await vm.BeginSpotAsync(symbol);
        return await ShowAsync<UnitDto>("New unit", new UnitFormView(), vm, 760, 560);
    }

    public static async Task<StockItemGroupDto?> CreateItemGroupAsync(
        IElraTroClient client, Guid companyId, string name,
        IEnumerable<StockItemGroupDto>? existing = null)
    {
        var vm = App.Services.GetRequiredService<SimpleMasterViewModel>();
        await vm.BeginSpotAsync(SimpleMasterKind.ItemGroups, name);
        // A null height makes ShowAsync size the window to the form's content height instead of a
        // fixed height.
        return await ShowAsync<StockItemGroupDto>("New item group", new SimpleMasterFormView(), vm, 480, null);
    }

    public static async Task<StockCategoryDto?> CreateStockCategoryAsync(
        IElraTroClient client, Guid companyId, string name,
        IEnumerable<StockCategoryDto>? existing = null)
    {
        var vm = App.Services.GetRequiredService<SimpleMasterViewModel>();
        await vm.BeginSpotAsync(SimpleMasterKind.StockCategories, name);
        return await ShowAsync<StockCategoryDto>("New stock category", new SimpleMasterFormView(), vm, 480, null);
    }

    // ----- the modal that hosts any of those forms -----

    private static async Task<T?> ShowAsync<T>(string title, Control form, ISpotCreateForm vm, double width, double? height) where T : class
    {
        // The owner is the last active window in the desktop lifetime's window list, falling back
        // to MainWindow; it is null when the lifetime is not a classic desktop one.
        var owner = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
                  ?.Windows.LastOrDefault(x => x.IsActive)
                 ?? (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

        // A non-null refusal set by the earlier BeginSpot call is shown as a message, and null is
        // returned without ever building the form window.
        var refusal = vm.SpotRefusal;
        if (refusal is not null)
        {
            await MessageWindow.ShowAsync(title, refusal);
            return null;
        }

        T? result = null;
        // The requested width is capped at 95% of the owner's width, e.g. 1100 with an owner 1000
        // wide gives 950; with no owner, or an owner of zero width, the requested width is used as
        // is.
        var w = new Window
        {
            Title = title,
            Width = owner is { Bounds.Width: > 0 } ? Math.Min(width, owner.Bounds.Width * 0.95) : width,
            MinWidth = 420,
            MinHeight = 360,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush("Paper", "#F4F6F9")
        };
        // Height follows the same 95% cap against the owner's height.
        if (height is double h) w.Height = owner is { Bounds.Height: > 0 } ? Math.Min(h, owner.Bounds.Height * 0.95) : h;
        else w.SizeToContent = SizeToContent.Height;

        form.DataContext = vm;
        form.Margin = new Thickness(16);
        w.Content = form;

        // Created: capture the record and close. Cancelled: just close.
        void OnCreated(object created)
        {
            if (result is not null) return;            // a second Save is a no-op
            // A created object that is not a T leaves result null, so the caller sees the same
            // outcome as a cancel.
            result = created as T;
            // Drop cached master lists so the new record is visible at once.
            VoucherEntryViewModel.InvalidateMasterCaches();
            w.Close();
        }
        void OnCancelled() => w.Close();
        // These handlers are local functions, so they share result and w with this call of
        // ShowAsync.
        vm.SpotCreated += OnCreated;
        vm.SpotCancelled += OnCancelled;

        // Once the window has loaded, focus the first visible, enabled, editable TextBox.
        w.Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Posting at Loaded priority lets the form's visual tree exist before it is searched;
            // if no TextBox qualifies, focus is left alone.
            var first = form.GetVisualDescendants().OfType<TextBox>()
                            .FirstOrDefault(t => t.IsEffectivelyVisible && t.IsEffectivelyEnabled && !t.IsReadOnly);
            first?.Focus();
        }, Avalonia.Threading.DispatcherPriority.Loaded);

        // The view model gets the key first. Escape closes; Ctrl+S presses the save button.
        w.KeyDown += (_, e) =>
        {
            if (e.Handled) return;
            if (vm is ViewModels.IKeyboardScreen screen)
            {
                // The view model is told whether focus sits in a text-entry control, so it can
                // decide whether to claim a key or leave it for typing.
                bool textInput = w.FocusManager?.GetFocusedElement() is TextBox or AutoCompleteBox;
                if (screen.HandleKey(e.Key, e.KeyModifiers, textInput))
                {
                    e.Handled = true;
                    return;
                }
            }

            // Escape closes without raising SpotCancelled, and result stays null, so the caller
            // receives null.
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                w.Close();
                e.Handled = true;
            }
            else if (e.Key == Avalonia.Input.Key.S && e.KeyModifiers == Avalonia.Input.KeyModifiers.Control)
            {
                // Only the first visible, enabled button with the "primary" class and no HotKey of
                // its own is used; buttons that have their own HotKey are skipped.
                var save = form.GetVisualDescendants().OfType<Button>()
                              .FirstOrDefault(b => b.Classes.Contains("primary") && b.HotKey is null
                                                && b.IsEffectivelyVisible && b.IsEffectivelyEnabled);
                // If there is no such button, or its command cannot execute, the key press is left
                // unhandled.
                if (save?.Command is { } cmd && cmd.CanExecute(save.CommandParameter))
                {
                    cmd.Execute(save.CommandParameter);
                    e.Handled = true;
                }
            }
        };

        // ShowDialog waits until the window closes, so result holds whatever OnCreated stored;
        // without an owner the window is shown non-modally and the method returns without waiting
        // for it.
        if (owner is not null) await w.ShowDialog(owner);
        else w.Show();
        return result;
    }

    /// <summary>
    /// Looks up an application resource by key and uses it only if it is an IBrush; otherwise a
    /// solid brush is built by parsing the fallback colour string.
    /// </summary>
    private static IBrush Brush(string key, string fallback) =>
        Avalonia.Application.Current?.TryGetResource(key, null, out var r) == true && r is IBrush b
            ? b : new SolidColorBrush(Color.Parse(fallback));
}
