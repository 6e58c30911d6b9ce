/*
 * Routes keyboard input for the voucher entry screen and keeps the item grid's column layout in
 * step with a column map held by the view model. OnPreviewKeyDown checks its cases in a fixed
 * order: open side panels, the quick item box, open pickers, the exit confirmation, the import
 * dialog, Escape-to-cancel, and finally Enter navigation. When a case leaves a key unhandled, the
 * focused control receives it. ArrangeColumns repositions each cell of the header and row grids
 * and sets its TabIndex, so the Enter and Tab order follows the on-screen column order. The toggle
 * handlers queue focus moves on the dispatcher so they run after the panel's visibility has
 * changed.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.App.Controls;
using BranoRel.Application.Features.Inventory.Dtos;

namespace ElraTro.Desktop.App.Views;

public partial class VoucherEntryView : UserControl
{
    // Handles a key before the focused control does. Enter moves to the next input, following the
    // form's entry order. Escape closes an open picker or dialog, or cancels the voucher.
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // While the tender, held-bills, today's-bills or compliance panel is open, keys belong to that panel.
        if (DataContext is VoucherEntryViewModel vmTender &&
            (vmTender.IsTenderOpen || vmTender.IsHeldBillsOpen ||
             vmTender.IsTodaysBillsOpen || vmTender.IsComplianceOpen) &&
            !vmTender.IsExitConfirmOpen)
        {
            // EditingPicker is read once here and used by both the Escape and Enter branches
            // below; a null result means no picker is in editing state.
            var openPicker = EditingPicker();
            if (vmTender.IsTenderOpen)
            {
                // A Handled result consumes the key. LeaveToControl returns without setting
                // Handled, so the focused control still receives the key. Any other result falls
                // through to the Escape and Enter checks below.
                switch (CreditTenderPicker.HandleKey(e.Key, TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement()))
                {
                    case PickerKey.Handled:
                        e.Handled = true;
                        return;
                    case PickerKey.LeaveToControl:
                        return;
                }
            }
            // Escape: an open picker closes itself; otherwise the panel handles it.
            if (e.Key == Key.Escape)
            {
                // Returning without setting Handled lets Escape reach the picker so it can close,
                // instead of the panel closing underneath it.
                if (openPicker != null)
                {
                    return;
                }
                // The view model decides whether the panel consumes Escape; if it returns false,
                // the key is left unhandled and the return at the end of this block still applies.
                if (vmTender.HandleKey(e.Key, e.KeyModifiers, inTextInput: false))
                {
                    e.Handled = true;
                    return;
                }
            }
            else
            {
                // Enter confirms the highlighted picker entry and is consumed, so it does not also
                // move focus.
                if (e.Key == Key.Enter && openPicker != null)
                {
                    openPicker.TryCommitSelection();
                    e.Handled = true;
                    return;
                }
                // Enter in the return / exchange boxes of the tender panel runs their lookup.
                if (e.Key == Key.Enter && vmTender.IsTenderOpen &&
                    TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is
                    TextBox { Name: "TenderReturnBox" or "TenderExchangeBox" } lookupBox)
                {
                    // The pattern above matches only these two names, so the else branch always
                    // belongs to the exchange box.
                    if (lookupBox.Name == "TenderReturnBox")
                    {
                        vmTender.LookupTenderReturnCommand.Execute(null);
                    }
                    else
                    {
                        vmTender.LookupTenderExchangeCommand.Execute(null);
                    }
                    e.Handled = true;
                }
            }
            // Every key pressed while a panel is open stops here, handled or not, so none of the
            // voucher navigation below runs behind the panel.
            return;
        }

        // Quick item box: Space on an empty box opens the quick-item list; Escape clears the suggestions.
        if (DataContext is VoucherEntryViewModel vmQuickKeys && e.KeyModifiers == KeyModifiers.None &&
            TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox focusedBox
            && focusedBox.Name == "QuickItemBox")
        {
            // Space is intercepted only when the box is empty or whitespace; with text present it
            // is typed normally.
            if (e.Key == Key.Space && string.IsNullOrWhiteSpace(focusedBox.Text))
            {
                vmQuickKeys.BrowseQuickItems();
                e.Handled = true;
                return;
            }
            // Escape is consumed only when suggestions are showing; otherwise it falls through and
            // can reach the cancel-voucher branch further down.
            if (e.Key == Key.Escape && vmQuickKeys.HasQuickSuggestions)
            {
                vmQuickKeys.ClearQuickSuggestions();
                e.Handled = true;
                return;
            }
        }

        // This check sits before the cancel branch so that Escape closes an editing picker rather
        // than cancelling the whole voucher.
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && EditingPicker() != null)
        {
            return;
        }

        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
        {
            var picker = EditingPicker();
            // Enter is left to a picker that can create an entry from its typed text; pickers that
            // cannot fall through to normal Enter navigation.
            if (picker != null && picker.CanCreateFromText)
            {
                return;
            }
        }

        // The exit confirmation is checked after the picker cases, so a picker still in edit mode
        // receives Escape or Enter before the confirmation does.
        if (DataContext is VoucherEntryViewModel vmExit && vmExit.IsExitConfirmOpen)
        {
            if (e.Key == Key.Escape)
            {
                vmExit.DismissExitConfirm();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter)
            {
                vmExit.ConfirmExit();
                e.Handled = true;
                return;
            }

            // Block every other key while the modal is open so no stray key reaches a row behind it.
            e.Handled = true;
            return;
        }

        // This runs only when the exit confirmation is not open, because that branch returns for
        // every key.
        if (e.Key == Key.Escape && DataContext is VoucherEntryViewModel vmAck && vmAck.IsSyncCentreImportOpen)
        {
            vmAck.CloseSyncCentreImportDialog();
            e.Handled = true;
            return;
        }

        // Escape only gets here when no panel, picker, quick suggestion list, exit confirmation or
        // import dialog has claimed it, and then it cancels the voucher.
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
        {
            if (DataContext is VoucherEntryViewModel vm)
            {
                vm.Cancel();
                e.Handled = true;
                return;
            }
        }

        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
        {
            // If nothing has focus, Enter is left unhandled and no navigation happens.
            if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is InputElement enteredElement)
            {
                // Description row: stays on the row until a non-blank value is entered.
                if (enteredElement is TextBox descriptionTextBox &&
                    descriptionTextBox.Classes.Contains("itemdesc") &&
                    !ItemDescriptionIsDone(descriptionTextBox))
                {
                    // Returning without setting Handled keeps focus in the description box and
                    // lets it receive Enter. A finished description falls through to the item-line
                    // handling, which moves on to the next line.
                    return;
                }

                // Multi-line boxes and the quick item boxes handle Enter themselves.
                if (enteredElement is TextBox tabBox && !tabBox.Classes.Contains("itemdesc"))
                {
                    // These boxes are skipped by name or by AcceptsReturn, so Enter there is never
                    // turned into focus movement.
                    if (tabBox.AcceptsReturn || tabBox.Name is "QuickItemBox" or "QuickItemQtyBox")
                    {
                        return;
                    }
                }

                // An open combo box uses Enter to pick its highlighted option.
                if (enteredElement is ComboBoxItem || enteredElement is ComboBox { IsDropDownOpen: true })
                {
                    return;
                }

                // Applies only when the focused element is bound to a pending bill choice;
                // HandleBillListEnter reports whether it used the key.
                if (DataContext is VoucherEntryViewModel billVm &&
                    enteredElement.DataContext is PendingBillChoice bill &&
                    HandleBillListEnter(billVm, bill, enteredElement))
                {
                    e.Handled = true;
                    return;
                }

                // Left unhandled so the focused button receives Enter itself rather than having
                // focus moved past it.
                if (enteredElement is Button)
                {
                    return;
                }

                // Item lines: Enter walks stock item -> qty -> free qty -> alt qty -> rate -> inclusive
                // rate -> discount % -> discount value, skipping hidden columns.
                if (DataContext is VoucherEntryViewModel itemVm &&
                    (itemVm.IsItemInvoiceMode || itemVm.IsInventoryOnlyMode) &&
                    enteredElement.DataContext is VoucherItemLineModel itemLine)
                {
                    // The climb starts at the nearest Grid, which may be the element itself, and
                    // walks up through grids bound to the same line. It stops at ItemLineRowGrid
                    // or just below the first grid bound to something else. For example, a qty box
                    // in a nested grid inside the row resolves to the row grid, so every cell of
                    // the line is searched.
                    var rowGrid = enteredElement.FindAncestorOfType<Grid>(true);
                    while (rowGrid != null && rowGrid.Name != "ItemLineRowGrid" && rowGrid.DataContext == itemLine)
                    {
                        var parentGrid = rowGrid.FindAncestorOfType<Grid>();
                        if (parentGrid == null || parentGrid.DataContext != itemLine)
                        {
                            break;
                        }
                        rowGrid = parentGrid;
                    }

                    if (rowGrid != null)
                    {
                        // Cells are found by type and watermark text, so changing a watermark in
                        // the markup silently removes that column from Enter navigation.
                        var itemCombo = rowGrid.GetVisualDescendants().OfType<SearchComboBox>().FirstOrDefault();
                        var boxes = rowGrid.GetVisualDescendants().OfType<TextBox>().ToList();
                        var qtyBox = boxes.FirstOrDefault(t => t.Watermark == "Qty");
                        var freeQtyBox = boxes.FirstOrDefault(t => t.Watermark == "Free");
                        var altQtyBox = boxes.FirstOrDefault(t => t.Watermark == "Alt Qty");
                        var rateBox = boxes.FirstOrDefault(t => t.Watermark == "Rate");
                        var inclRateBox = boxes.FirstOrDefault(t => t.Watermark == "Incl. tax");
                        var discPercentBox = boxes.FirstOrDefault(t => t.Watermark == "%");
                        var discValBox = boxes.FirstOrDefault(t => t.Watermark == "₹");
                        var descBox = boxes.FirstOrDefault(t => t.Classes.Contains("itemdesc"));

                        // Only a finished description reaches this point, because unfinished ones
                        // returned earlier.
                        if (enteredElement == descBox)
                        {
                            e.Handled = true;
                            AdvanceToNextItemLine(itemVm, itemLine);
                            return;
                        }

                        if (enteredElement == itemCombo || enteredElement.FindAncestorOfType<SearchComboBox>() == itemCombo)
                        {
                            // Committing first makes the SelectedItem test below see whatever the
                            // user typed and highlighted.
                            itemCombo?.TryCommitSelection();
                            // An empty stock item on a blank row ends item entry and moves on to narration.
                            if ((itemCombo == null || itemCombo.SelectedItem == null && string.IsNullOrWhiteSpace(itemCombo.TypedText)) &&
                                itemLine.StockItemId == Guid.Empty && itemLine.StockItem == null &&
                                string.IsNullOrWhiteSpace(itemLine.StockItemName) &&
                                itemVm.ItemLines.Any(l => !ReferenceEquals(l, itemLine)))
                            {
                                e.Handled = true;
                                itemVm.FlashMessage = null;
                                if (itemVm.ItemLines.LastOrDefault() == itemLine)
                                {
                                    itemVm.RemoveItemLine(itemLine);
                                }
                                FocusNarration();
                                return;
                            }
                            // Grouping: a present combo with no selection, or a line with no item
                            // id, object or name. Either case keeps focus on the item box and
                            // shows the message.
                            if (itemCombo != null && itemCombo.SelectedItem == null ||
                                itemLine.StockItemId == Guid.Empty && itemLine.StockItem == null &&
                                string.IsNullOrWhiteSpace(itemLine.StockItemName))
                            {
                                itemVm.FlashMessage = "Please select a stock item before proceeding to quantity.";
                                e.Handled = true;
                                itemCombo?.FocusBox();
                                return;
                            }
                            itemVm.FlashMessage = null;
                            // With no qty box found, Enter falls through the remaining checks to
                            // the general next-element navigation below.
                            if (qtyBox != null)
                            {
                                e.Handled = true;
                                qtyBox.Focus();
                                // SelectAll is queued at Input priority so it runs after the focus
                                // change has been processed, leaving the whole existing value
                                // selected for overtyping.
                                Dispatcher.UIThread.Post(() => qtyBox.SelectAll(), DispatcherPriority.Input);
                                return;
                            }
                        }

                        // Order after qty is free qty, then alt qty (only for lines with an
                        // alternate unit and an enabled box), then whatever FocusAfterQuantity
                        // chooses.
                        if (enteredElement == qtyBox)
                        {
                            e.Handled = true;
                            if (itemVm.ShowColFreeQty && freeQtyBox != null && freeQtyBox.IsEffectivelyVisible)
                            {
                                freeQtyBox.Focus();
                                Dispatcher.UIThread.Post(() => freeQtyBox.SelectAll(), DispatcherPriority.Input);
                                return;
                            }
                            // The alternate-quantity box is used only when the column is shown,
                            // the line has an alternate unit, and the box is both visible and
                            // enabled.
                            if (itemVm.ShowColAltQty && itemLine.HasAlternateUnit && altQtyBox != null &&
                                altQtyBox.IsEffectivelyVisible && altQtyBox.IsEnabled)
                            {
                                altQtyBox.Focus();
                                Dispatcher.UIThread.Post(() => altQtyBox.SelectAll(), DispatcherPriority.Input);
                                return;
                            }
                            FocusAfterQuantity(itemVm, itemLine, rowGrid);
                            return;
                        }

                        // Free qty skips its own step and goes on to the alternate quantity, or to
                        // FocusAfterQuantity.
                        if (enteredElement == freeQtyBox)
                        {
                            e.Handled = true;
                            if (itemVm.ShowColAltQty && itemLine.HasAlternateUnit && altQtyBox != null &&
                                altQtyBox.IsEffectivelyVisible && altQtyBox.IsEnabled)
                            {
                                altQtyBox.Focus();
                                Dispatcher.UIThread.Post(() => altQtyBox.SelectAll(), DispatcherPriority.Input);
                                return;
                            }
                            FocusAfterQuantity(itemVm, itemLine, rowGrid);
                            return;
                        }

                        // Alt qty is the last quantity column, so it always hands off to
                        // FocusAfterQuantity.
                        if (enteredElement == altQtyBox)
                        {
                            e.Handled = true;
                            FocusAfterQuantity(itemVm, itemLine, rowGrid);
                            return;
                        }

                        // Each target is taken only when its column flag is on and its box is
                        // effectively visible. For example, with the inclusive-rate column hidden
                        // and discount % shown, Enter on rate goes straight to %.
                        if (enteredElement == rateBox)
                        {
                            e.Handled = true;
                            if (itemVm.ShowInclusiveRate && inclRateBox != null && inclRateBox.IsEffectivelyVisible)
                            {
                                inclRateBox.Focus();
                                Dispatcher.UIThread.Post(() => inclRateBox.SelectAll(), DispatcherPriority.Input);
                                return;
                            }
                            if (itemVm.ShowColDiscount && discPercentBox != null && discPercentBox.IsEffectivelyVisible)
                            {
                                discPercentBox.Focus();
                                Dispatcher.UIThread.Post(() => discPercentBox.SelectAll(), DispatcherPriority.Input);
                                return;
                            }
                            if (itemVm.ShowColDiscountValue && discValBox != null && discValBox.IsEffectivelyVisible)
                            {
                                discValBox.Focus();
                                Dispatcher.UIThread.Post(() => discValBox.SelectAll(), DispatcherPriority.Input);
                                return;
                            }
                            FocusAfterDiscount(itemVm, itemLine, rowGrid);
                            return;
                        }

                        // From the inclusive rate the walk continues with discount %, then
                        // discount value, then FocusAfterDiscount.
                        if (enteredElement == inclRateBox)
                        {
                            e.Handled = true;
                            if (itemVm.ShowColDiscount && discPercentBox != null && discPercentBox.IsEffectivelyVisible)
                            {
                                discPercentBox.Focus();
                                Dispatcher.UIThread.Post(() => discPercentBox.SelectAll(), DispatcherPriority.Input);
                                return;
                            }
                            if (itemVm.ShowColDiscountValue && discValBox != null && discValBox.IsEffectivelyVisible)
                            {
                                discValBox.Focus();
                                Dispatcher.UIThread.Post(() => discValBox.SelectAll(), DispatcherPriority.Input);
                                return;
                            }
                            FocusAfterDiscount(itemVm, itemLine, rowGrid);
                            return;
                        }

                        // From discount % the only remaining column is discount value; otherwise
                        // FocusAfterDiscount decides the next stop.
                        if (enteredElement == discPercentBox)
                        {
                            e.Handled = true;
                            if (itemVm.ShowColDiscountValue && discValBox != null && discValBox.IsEffectivelyVisible)
                            {
                                discValBox.Focus();
                                Dispatcher.UIThread.Post(() => discValBox.SelectAll(), DispatcherPriority.Input);
                                return;
                            }
                            FocusAfterDiscount(itemVm, itemLine, rowGrid);
                            return;
                        }

                        // Discount value is the last column in the walk, so the next stop is
                        // always decided by FocusAfterDiscount.
                        if (enteredElement == discValBox)
                        {
                            e.Handled = true;
                            FocusAfterDiscount(itemVm, itemLine, rowGrid);
                            return;
                        }
                    }
                }

                // Ledger lines get their own Enter handling; if HandleLedgerLineEnter returns
                // false, the generic next-element move below runs.
                if (DataContext is VoucherEntryViewModel ledgerVm &&
                    enteredElement.DataContext is VoucherLineModel ledgerLine &&
                    HandleLedgerLineEnter(ledgerVm, ledgerLine, enteredElement))
                {
                    e.Handled = true;
                    return;
                }

                // The next element in Tab order is the default target; the checks below may
                // redirect or suppress the move to it.
                var nextElement = KeyboardNavigationHandler.GetNext(enteredElement, NavigationDirection.Next);

                if (DataContext is VoucherEntryViewModel tabParty && tabParty.IsItemInvoiceMode &&
                    nextElement is Button nextButton && nextButton.Name is "PartyDetailsButton" or "DispatchButton")
                {
                    // Open the section and focus its first input so Enter moves INTO the panel.
                    e.Handled = true;
                    // If the party details panel is hidden, the dispatch panel is tried even when
                    // the next button is PartyDetailsButton. For example, with details hidden and
                    // dispatch shown, focus lands in the dispatch panel.
                    if (nextButton.Name == "PartyDetailsButton" && tabParty.ShowPartyDetails
                        && FocusFirstInput("PartyDetailsPanel"))
                    {
                        return;
                    }
                    if (tabParty.ShowDispatch && FocusFirstInput("DispatchPanel"))
                    {
                        return;
                    }
                    // Panel not revealed -> skip to the item-entry row instead.
                    FocusItemEntry(tabParty);
                    return;
                }

                // Leaving the party details or dispatch panel goes straight to item entry.
                if (DataContext is VoucherEntryViewModel panelVm && panelVm.IsItemInvoiceMode)
                {
                    // FindControl can return null here; a null panel presumably makes
                    // IsInsidePanel false, but that helper is not shown.
                    var partyPanel = this.FindControl<Control>("PartyDetailsPanel");
                    var dispatchPanel = this.FindControl<Control>("DispatchPanel");
                    // The redirect fires only when focus would leave both panels; moving from the
                    // party panel into the dispatch panel follows normal Tab order.
                    if ((IsInsidePanel(partyPanel, enteredElement) || IsInsidePanel(dispatchPanel, enteredElement)) &&
                        !IsInsidePanel(partyPanel, nextElement as Visual) &&
                        !IsInsidePanel(dispatchPanel, nextElement as Visual))
                    {
                        e.Handled = true;
                        FocusItemEntry(panelVm);
                        return;
                    }
                }

                // A next element that is not a Control leaves the key unhandled and focus
                // unchanged.
                if (nextElement is Control tabNext)
                {
                    // Enter never walks onto the Cancel / Confirm-exit buttons.
                    if (tabNext is Button nextCommandButton &&
                        DataContext is VoucherEntryViewModel exitVm &&
                        (nextCommandButton.Command == exitVm.CancelCommand || nextCommandButton.Command == exitVm.ConfirmExitCommand))
                    {
                        // Setting Handled without moving leaves focus where it is, so Enter on the
                        // last field cannot land on these commands.
                        e.Handled = true;
                        return;
                    }

                    // SearchComboBox is focused through FocusBox rather than Focus so that its
                    // inner input receives focus.
                    if (tabNext is SearchComboBox tabCombo)
                    {
                        tabCombo.FocusBox();
                    }
                    else
                    {
                        tabNext.Focus();
                        if (tabNext is TextBox tb)
                        {
                            Dispatcher.UIThread.Post(() => tb.SelectAll(), DispatcherPriority.Input);
                        }
                    }
                    // Handled is set after the move so the newly focused control does not also
                    // receive this Enter.
                    e.Handled = true;
                }
            }
        }
    }

        /// <summary>
        /// Remaps each child from its original column through map, and leaves it in place when the
        /// original is out of range or map is null. For example, map [2,0,1] moves an original
        /// column 0 cell to column 2 with TabIndex 2, while an original column 5 stays at 5.
        /// </summary>
        private static void ArrangeColumns(Grid? grid, int[]? map)
        {
            if (grid is null)
            {
                return;
            }

            foreach (var child in grid.Children.OfType<Control>())
            {
                // The column read through OriginalColumn is the index into map, so the map is
                // applied to the original layout rather than to the column set by an earlier pass.
                var original = (int)OriginalColumn.GetValue(child, c => Grid.GetColumn(c));
                // With a null map the comparison with null is false, so visual is the original
                // column. Negative or too-large originals also stay unchanged.
                var visual = original >= 0 && original < map?.Length ? map[original] : original;
                // SetColumn is skipped when the column already matches, which avoids a layout
                // update for cells that do not move.
                if (Grid.GetColumn(child) != visual)
                {
                    Grid.SetColumn(child, visual);
                }
                // Keep the Tab order aligned with the visual column order.
                child.TabIndex = visual;
            }
        }

        /// <summary>
        /// Each row grid applies the current map when it loads, so rows created after a reorder
        /// still match the header.
        /// </summary>
        private void OnItemRowGridLoaded(object? sender, RoutedEventArgs e)
        {
            if (DataContext is VoucherEntryViewModel vm)
            {
                ArrangeColumns(sender as Grid, vm.ItemColumnMap);
            }
        }

        /// <summary>
        /// Posting defers the rearrangement rather than running it inside the change notification.
        /// </summary>
        private void OnItemColumnOrderChanged()
        {
            // Re-arrange once the binding update has settled; Background batches a flood of
            // notifications into one pass.
            Dispatcher.UIThread.Post(ArrangeAllItemColumns, DispatcherPriority.Background);
        }

        /// <summary>
        /// Only the header and the row grids currently in the visual tree are rearranged; rows
        /// loaded later are handled by OnItemRowGridLoaded.
        /// </summary>
        private void ArrangeAllItemColumns()
        {
            if (DataContext is not VoucherEntryViewModel vm)
            {
                return;
            }
            // The header is arranged with the same map as the rows so the headings stay above
            // their cells.
            ArrangeColumns(this.FindControl<Grid>("ItemHeaderGrid"), vm.ItemColumnMap);
            foreach (var rowGrid in this.GetVisualDescendants().OfType<Grid>()
                .Where(g => g.Name == "ItemLineRowGrid"))
            {
                ArrangeColumns(rowGrid, vm.ItemColumnMap);
            }
        }

        /// <summary>
        /// The flag is read again inside the posted callback, so toggling the section closed does
        /// not move focus.
        /// </summary>
        private void OnPartyDetailsToggled(object? sender, RoutedEventArgs e)
        {
            // Focus the panel's first input once the toggle has taken effect.
            Dispatcher.UIThread.Post(() =>
            {
                if (DataContext is VoucherEntryViewModel { ShowPartyDetails: true })
                {
                    FocusFirstInput("PartyDetailsPanel");
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Same pattern as the party details toggle: focus moves only when the dispatch section has
        /// ended up shown.
        /// </summary>
        private void OnDispatchToggled(object? sender, RoutedEventArgs e)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (DataContext is VoucherEntryViewModel { ShowDispatch: true })
                {
                    FocusFirstInput("DispatchPanel");
                }
            }, DispatcherPriority.Background);
        }
}
