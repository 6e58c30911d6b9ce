using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.ViewModels;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;

namespace ElraTro.Desktop.App.Views;

public partial class VoucherEntryView : UserControl
{
    private static readonly ConditionalWeakTable<Control, object> OriginalColumn = new();

    // True when the visual is the panel itself or lies inside it.
    internal static bool IsInPanel(Control? panel, Visual? visual)
    {
        return panel != null && visual != null
               && (ReferenceEquals(visual, panel) || visual.GetVisualAncestors().Contains(panel));
    }

    // Focuses the first visible, enabled input inside the named panel.
    private bool FocusFirstInput(string panelName)
    {
        var panel = this.FindControl<Control>(panelName);
        if (panel == null || !panel.IsEffectivelyVisible) return false;

        bool Focusable(Control c) => (c is TextBox or ComboBox or CalendarDatePicker or SearchComboBox)
                                     && c.IsEffectivelyVisible && c.IsEffectivelyEnabled;

        var target = panel.GetVisualDescendants().OfType<Control>().FirstOrDefault(Focusable);
        if (target is SearchComboBox combo) { combo.FocusBox(); return true; }               // one caret, the combo's own
        if (target != null) { target.Focus(); return true; }
        return false;
    }

    // Focuses the item combo of the first empty item row (else the last row),
    // or the quick-add box when there is no row.
    private void FocusItemEntry(VoucherEntryViewModel vm)
    {
        Grid? blank = (from g in this.GetVisualDescendants().OfType<Grid>()
                       where g.Name == "ItemLineRowGrid"
                          && g.DataContext is VoucherItemLineModel i
                          && g.IsEffectivelyVisible
                       select g).ToList()
            .FirstOrDefault(g => (g.DataContext as VoucherItemLineModel) is { StockItemId: var id } lineToUse && id == Guid.Empty && lineToUse.StockItem == null)
                            ?? (from g in this.GetVisualDescendants().OfType<Grid>()
                                where g.Name == "ItemLineRowGrid"
                                   && g.DataContext is VoucherItemLineModel i
                                   && g.IsEffectivelyVisible
                                select g).ToList().LastOrDefault();
        var combo = blank?.GetVisualDescendants().OfType<SearchComboBox>().FirstOrDefault();
        if (combo != null) combo.FocusBox();
        else this.FindControl<TextBox>("QuickItemBox")?.Focus();
    }

    // Deferred so the key that triggered it is fully handled before focus moves.
    private void FocusNarration() => Dispatcher.UIThread.Post(
        () => this.FindControl<TextBox>("VoucherNarrationBox")?.Focus(), DispatcherPriority.Input);

    // Returns true when the Enter was consumed:
    // - on the ledger combo with no ledger chosen -> finish the lines, or ask for a ledger
    // - on the last editable field                -> pending bills, then the next line or the narration
    // - anything else                             -> false, the normal field advance
    private bool HandleLedgerLineEnter(VoucherEntryViewModel vm, VoucherLineModel line, InputElement? focused)
    {
        Grid? row = (focused as Visual)?.FindAncestorOfType<Grid>(true);
        while (row?.FindAncestorOfType<Grid>()?.DataContext == line) row = row.FindAncestorOfType<Grid>();   // outer row of a nested detail
        // The climb above stops at the outermost grid still bound to this line, so a field inside
        // a nested detail grid resolves to the whole row; a grid bound to anything else means the
        // focus is not in this line's row.
        if (row == null || row.DataContext != line) return false;

        var combo = row.GetVisualDescendants().OfType<SearchComboBox>().FirstOrDefault();
        // Editable text boxes of the row, outside the combo.
        var fields = row.GetVisualDescendants().OfType<TextBox>().Where(t =>
            t.IsEffectivelyVisible && t.IsEnabled && !t.IsReadOnly
            && t.FindAncestorOfType<SearchComboBox>() == null).ToList();

        // Focus can sit on the combo itself or on a part inside its template, so all three forms
        // count as being on the combo.
        bool onCombo = combo != null && (ReferenceEquals(focused, combo)
                       || ReferenceEquals(focused as Visual, combo)
                       || (focused as Visual)?.FindAncestorOfType<SearchComboBox>() == combo);

        bool isLast = vm.Lines.IndexOf(line) == vm.Lines.Count - 1;
        if (onCombo)
        {
            // Committing first lets an exactly typed ledger name count as chosen before the Ledger
            // check below.
            combo!.TryCommitSelection();        // commit an exact-name match first

            // A chosen ledger: the normal field advance moves on to the amount.
            if (line.Ledger is not null) return false;

            // Enter on an empty ledger box while other lines have their ledgers
            // finishes the lines: a blank trailing line is dropped, narration next.
            if (string.IsNullOrWhiteSpace(combo.TypedText)
                && vm.Lines.Any(l => !ReferenceEquals(l, line) && l.Ledger is not null))
            {
                // Only a trailing line with no amount is dropped, so an amount already typed is
                // never lost; a blank line in the middle stays.
                if (isLast && line.Amount == 0) vm.RemoveLineCommand.Execute(line);
                FocusNarration();               // narration next
                return true;
            }

            // Enter is consumed here so the caret stays in the ledger box instead of moving on to
            // an amount with no ledger.
            vm.FlashMessage = "Choose the ledger first (type to search), or leave it blank and press Enter to finish the lines.";
            return true;
        }

        // Only the last editable text box of the row finishes the line; an empty list also falls
        // through to the normal advance.
        if (fields.Count == 0 || !ReferenceEquals(focused, fields[^1])) return false;   // not the amount: field advance handles it

        // Pending bills are walked one by one before the line finishes.
        if (line.ShowBillPicker && line.HasPendingBills && FocusBillControl(row, 0, "BillTick")) return true;

        FinishLedgerLine(vm, line, row);
        return true;
    }

    // After a ledger line's amount (or its last bill): the next line, a fresh
    // blank line if the voucher still needs one, else the narration.
    private void FinishLedgerLine(VoucherEntryViewModel vm, VoucherLineModel line, Control row)
    {
        int index = vm.Lines.IndexOf(line);
        if (index < vm.Lines.Count - 1)
        {
            FocusLedgerLine(row, index + 1);            // next line
            return;
        }

        // A new blank line is added only when the voucher still needs one; otherwise a fully used,
        // balanced voucher goes to the narration.
        if (vm.IsSingleAccountMode || vm.HasDifference)
        {
            vm.AddLineCommand.Execute(null);             // a fresh blank line
            FocusLedgerLine(row, index + 1);
            return;
        }

        FocusNarration();                                // balanced -> to the narration
    }

    // Focuses the named control of a line's bill, by index.
    private static bool FocusBillControl(Control anyInLine, int billIndex, string name)
    {
        var line = anyInLine.DataContext as VoucherLineModel
                   ?? anyInLine.GetVisualAncestors().Select(c => c.DataContext).OfType<VoucherLineModel>().FirstOrDefault();
        if (line == null) return false;
        // The bill picker sits in the line's stack panel, a sibling of the row grid, so the search
        // climbs to that panel before looking down.
        var panel = anyInLine.GetVisualAncestors().OfType<StackPanel>().FirstOrDefault(s => ReferenceEquals(s.DataContext, line));
        var bills = panel?.GetVisualDescendants().OfType<Border>().FirstOrDefault(b => b.Name == "BillPickerPanel")
                                 ?.GetVisualDescendants().OfType<ItemsControl>().FirstOrDefault();
        // ContainerFromIndex gives null for an index with no realized container, so a missing bill
        // returns false and the caller falls back.
        if (bills?.ContainerFromIndex(billIndex) is not Control bill) return false;
        var target = bill.GetVisualDescendants().OfType<Control>().FirstOrDefault(c =>
            c.Name == name && c.IsEffectivelyVisible && c.IsEffectivelyEnabled);
        if (target == null) return false;
        target.Focus();
        // Selection is posted after focus so it is not undone by the focus change, letting a typed
        // amount replace the old one.
        if (target is TextBox box) Dispatcher.UIThread.Post(() => box.SelectAll(), DispatcherPriority.Input);
        return true;
    }

    // Enter on a bill's tick toggles it (ticked -> its Applied box); otherwise on to
    // the next bill, and after the last bill the line finishes.
    private bool HandleBillListEnter(VoucherEntryViewModel vm, PendingBillChoice bill, InputElement? focused)
    {
        if (focused is not Control c) return false;
        var line = c.GetVisualAncestors().Select(v => v.DataContext).OfType<VoucherLineModel>().FirstOrDefault();
        if (line == null) return false;
        // A bill not found among the line's pending bills means the event is for another list; a
        // negative index returns false.
        int billIndex = line.PendingBills.IndexOf(bill);
        if (billIndex < 0) return false;

        if (c is CheckBox { Name: "BillTick" })
        {
            bill.IsSelected = !bill.IsSelected;
            // An unticked bill, or a ticked one whose Applied box cannot be focused, falls through
            // to the next bill.
            if (bill.IsSelected && FocusBillControl(c, billIndex, "BillApplied")) return true;   // ticked: step into its Applied box
        }
        else if (c is not TextBox { Name: "BillApplied" }) return false;

        if (billIndex < line.PendingBills.Count - 1 && FocusBillControl(c, billIndex + 1, "BillTick")) return true;  // on to the next bill

        var lastPanel = c.GetVisualAncestors().OfType<StackPanel>().FirstOrDefault(s => ReferenceEquals(s.DataContext, line));
        // The row grid is taken as the first grid child of the line's panel, the same row
        // FinishLedgerLine expects.
        var row = lastPanel?.Children.OfType<Grid>().FirstOrDefault();
        if (row == null) return false;
        FinishLedgerLine(vm, line, row);
        return true;
    }

    private void FocusLedgerLine(Control currentRow, int index)
    {
        var items = currentRow.FindAncestorOfType<ItemsControl>();
        // Dispatcher-deferred so the Enter key that completed the cell is fully handled before focus moves
        Dispatcher.UIThread.Post(async () =>
        {
            if (items?.ContainerFromIndex(index) is not Control row) return;
            // A fresh blank is often added while the previous line's combo still owns
            // the key event. Move focus into the new blank's combo first and let it
            // settle before entering the line's bills.
            var blankLine = row.DataContext as VoucherLineModel;
            // Only a fully blank, non-billwise line gets the settle step; a line already filled
            // goes straight to its bills or combo.
            if (blankLine is { Ledger: null, Amount: 0, ShowBillPicker: false } &&
                row.GetVisualDescendants().OfType<SearchComboBox>().FirstOrDefault() is { } blankCombo)
            {
                blankCombo.FocusBox(); // FocusBox defers the real focus until the box is ready
                // The short wait and the Input-priority job run give the combo's deferred focus
                // time to land before bills are probed.
                await Task.Delay(80);
                // A row no longer in the visual tree skips the job run, so pending work is not
                // driven for a removed line.
                if (row.GetVisualRoot() != null) Dispatcher.UIThread.RunJobs(DispatcherPriority.Input);
            }
            var line = row.DataContext as VoucherLineModel;
            if (line?.ShowBillPicker == true && line.HasPendingBills &&
                FocusBillControl(row, 0, "BillTick")) return;
            var combo = row.GetVisualDescendants().OfType<SearchComboBox>().FirstOrDefault();
            if (combo != null) combo.FocusBox();
            else row.Focus();                             // no combo - land on the row
        }, DispatcherPriority.Input);
    }

    // Enter on an item cell: next line, a fresh blank if at the end
    private void AdvanceToNextItemLine(VoucherEntryViewModel vm, VoucherItemLineModel line)
    {
        int index = vm.ItemLines.IndexOf(line);
        if (index >= 0)
        {
            if (index == vm.ItemLines.Count - 1)
            {
                // Focus moves only when the view model actually added a line; a refused add leaves
                // focus where it is.
                if (vm.TryAddItemLine()) FocusItemLine(index + 1);
            }
            else FocusItemLine(index + 1);
        }
    }

    /// <summary>
    /// Moves focus to item line <paramref name="index"/>, deferred until its container
    /// has been realized (new containers materialize on the next render pass)
    /// </summary>
    private void FocusItemLine(int index)
    {
        // Dispatcher-deferred so the Enter key that completed the cell is fully handled before focus moves
        Dispatcher.UIThread.Post(async () =>
        {
            // Posting at Input priority gives a newly added line time to get its container; if
            // none exists yet, nothing is focused.
            if (ItemLinesItemsControl.ContainerFromIndex(index) is not Control row) return;
            // A freshly generated row can still be laying out its bills: focus the
            // item combo first, then re-enter through the same quantity/bill route as Tab.
            var itemCombo = row.GetVisualDescendants().OfType<SearchComboBox>().FirstOrDefault();
            if (itemCombo != null) itemCombo.FocusBox();
            else row.Focus();
            await Task.Delay(80);                       // let the row's bills realize/lay out
            if (row.GetVisualRoot() != null) Dispatcher.UIThread.RunJobs(DispatcherPriority.Input);
            // A row whose bills already show Applied boxes re-enters through the quantity route,
            // the same as Tab.
            if (row.GetVisualDescendants().OfType<TextBox>().Any(t => t.Name == "BillApplied")
                && FocusItemQuantity(row)) return;

            // (Item lines carry no bill picker in this view model, so there is no bill to enter.)
            // Focus is tried on the row first; the item combo is the fallback only when the row
            // refuses it.
            if (row.Focus()) return;
            // The row refused focus: land on its item combo instead.
            var first = row.GetVisualDescendants().OfType<SearchComboBox>().FirstOrDefault();
            if (first != null) first.FocusBox();
            else row.Focus();
        }, DispatcherPriority.Input);
    }

    // ----- quick add/edit row (under the grid) -----

    private void OnQuickSuggestionDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Without a selected suggestion the tap does nothing, so a tap on empty space picks
        // nothing.
        if (DataContext is not VoucherEntryViewModel vm || vm.SelectedQuickSuggestion is not { } item) return;
        vm.PickQuickSuggestion(item);
        // Focus returns to the quick-add box so the next item can be typed at once.
        this.FindControl<TextBox>("QuickItemBox")?.Focus();
    }

    private void OnQuickSuggestionTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not VoucherEntryViewModel vm || vm.SelectedQuickSuggestion is not { } item) return;
        vm.PickQuickSuggestion(item);
        this.FindControl<TextBox>("QuickItemBox")?.Focus();
    }
}
