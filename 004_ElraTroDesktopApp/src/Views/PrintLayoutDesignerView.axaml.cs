/*
 * Turns designer UI events into calls on the layout designer view and its view model. Each handler
 * reaches the view model through View._vm, and most do nothing while it is null. Switching to
 * another saved layout or to a sample template first awaits ConfirmDiscardAsync. The add-band
 * combo and the field and sample lists are cleared right after a pick, so the same entry can be
 * chosen again. The async void handlers await the view or view model directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.App.ViewModels;
using BranoRel.Application.Features.Designer.Layouts;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// The layout designer: a palette of fields and a canvas of stacked bands (page header, header,
/// item, ledger, tax and tender details, footer, page footer) with a snap grid and zoom.
/// </summary>
public sealed partial class PrintLayoutDesignerView : UserControl
{
    /// <summary>
    /// View and the control fields are used without null checks, so they must be set before any
    /// handler can fire.
    /// </summary>
    private sealed class DesignerHandlers
    {
        public PrintLayoutDesignerView View;
        public MenuItem openFolder;
        public ComboBox snap;
        public CheckBox grid;
        public ComboBox addBand;
        public ScrollViewer paperScroll;

        internal void OnClose(object sender, RoutedEventArgs e)
        {
            View.TryClose();
        }

        internal async void OnNew(object sender, RoutedEventArgs e)
        {
            await View.NewAsync();
        }

        internal async void OnOpen(object sender, RoutedEventArgs e)
        {
            await View.OpenPickerAsync();
        }

        internal void OnUndo(object sender, RoutedEventArgs e)
        {
            View._vm?.Undo();
        }

        internal void OnRedo(object sender, RoutedEventArgs e)
        {
            View._vm?.Redo();
        }

        internal async void OnDelete(object sender, RoutedEventArgs e)
        {
            await View.DeleteLayoutAsync();
        }

        internal async void OnOpenFolder(object sender, RoutedEventArgs e)
        {
            if (View._vm != null)
                await View._vm.OpenProfilesFolderAsync();
        }

        internal async void OnSaveAll(object sender, RoutedEventArgs e)
        {
            if (View._vm != null)
                await View._vm.SaveAllToFolderAsync();
        }

        internal async void OnImport(object sender, RoutedEventArgs e)
        {
            if (View._vm == null)
                return;
            var path = await FileDialogs.OpenAsync("Import a print layout file", "ElraTro print profiles", new[] { "erpprint" });
            if (path != null)
                await View._vm.ImportProfileFileAsync(path);
        }

        internal void OnOpenFolderShown(object sender, EventArgs e)
        {
            // The tooltip is set each time the menu item is shown, so it shows the view model's
            // current ProfilesFolder, or nothing when there is no view model.
            ToolTip.SetTip(openFolder, View._vm?.ProfilesFolder);
        }

        internal void OnNameCommitted(object sender, RoutedEventArgs e)
        {
            // Ignored while _loadingName is set; a null Text is stored as an empty name.
            if (View._vm != null && !View._loadingName)
                View._vm.LayoutName = View._name.Text ?? string.Empty;
        }

        internal async void OnActiveToggled(object sender, RoutedEventArgs e)
        {
            if (View._vm == null || View._loadingName)
                return;
            // A saved layout has its active flag applied through SetActiveAsync, while an unsaved
            // one only has IsActive set on the view model.
            if (View._vm.IsSaved)
                await View._vm.SetActiveAsync(View._active.IsChecked.GetValueOrDefault());
            else
                View._vm.IsActive = View._active.IsChecked.GetValueOrDefault();
        }

        internal async void OnLayoutSelected(object sender, SelectionChangedEventArgs e)
        {
            if (View._vm == null || View._layouts.SelectedItem is not PrintLayoutSummaryDto summary || summary.Id == View._vm.LayoutId)
                return;
            if (!await View.ConfirmDiscardAsync())
            {
                // When the user keeps their changes, the list goes back to the open layout's
                // summary.
                View._layouts.SelectedItem = View._vm.Summary;
                return;
            }
            await View._vm.OpenAsync(summary);
        }

        internal async void OnSampleSelected(object sender, SelectionChangedEventArgs e)
        {
            if (View._vm == null || View._samples.SelectedItem is not PrintLayoutTemplateDto template)
                return;
            // Clearing the selection raises SelectionChanged again, but that call returns early
            // because SelectedItem is now null.
            View._samples.SelectedItem = null;
            if (!await View.ConfirmDiscardAsync())
                return;
            View._vm.NewFromTemplate(template);
        }

        internal void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            View.FillFields();
        }

        internal void OnFieldPicked(object sender, SelectionChangedEventArgs e)
        {
            if (View._fields.SelectedItem is DesignerFieldDto field)
                View._vm?.AddField(field, null, null, null);
            // The list is cleared after every pick, including a non-field item, so no entry stays
            // highlighted.
            View._fields.SelectedItem = null;
        }

        internal void OnZoomOut(object sender, RoutedEventArgs e)
        {
            View.SetZoom(-1);
        }

        internal void OnZoomIn(object sender, RoutedEventArgs e)
        {
            View.SetZoom(1);
        }

        internal void OnSnapChanged(object sender, SelectionChangedEventArgs e)
        {
            if (View._vm != null)
            {
                // Maps the snap combo index to a grid size in millimetres: 0 turns snapping off, 1
                // gives 0.5, 3 gives 2 and 4 gives 5. Index 2 and any other value give 1, so index
                // 2 yields 1m.
                View._vm.GridMm = snap.SelectedIndex switch
                {
                    0 => 0m,
                    1 => 0.5m,
                    3 => 2m,
                    4 => 5m,
                    _ => 1m,
                };
            }
            // The paper is redrawn even when there is no view model.
            View.RenderPaper();
        }

        internal void OnGridToggled(object sender, RoutedEventArgs e)
        {
            if (View._vm != null)
            {
                View._vm.ShowGrid = grid.IsChecked.GetValueOrDefault();
                View.RenderPaper();
            }
        }

        internal void OnDistributeHorizontally(object sender, RoutedEventArgs e)
        {
            View._vm?.Distribute(true);
        }

        internal void OnDistributeVertically(object sender, RoutedEventArgs e)
        {
            View._vm?.Distribute(false);
        }

        internal void OnDuplicate(object sender, RoutedEventArgs e)
        {
            View._vm?.DuplicateSelection();
        }

        internal void OnAddBand(object sender, SelectionChangedEventArgs e)
        {
            if (View._vm == null || addBand.SelectedIndex < 0)
                return;
            var index = addBand.SelectedIndex;
            // Resetting to -1 re-raises this handler, which returns at the SelectedIndex < 0
            // check.
            addBand.SelectedIndex = -1;
            // Label layouts get no added bands, though the combo is still reset.
            if (View._vm.IsLabel)
                return;
            // A layout holds at most one page header and one page footer. The other kinds can be
            // added again.
            if (index == 0 && View._vm.Layout.Bands.Any(b => b.Kind == "pageHeader"))
                return;
            if (index == 8 && View._vm.Layout.Bands.Any(b => b.Kind == "pageFooter"))
                return;
            (string Kind, string Source) band = index switch
            {
                0 => ("pageHeader", null),
                1 => ("header", null),
                2 => ("detail", "items"),
                3 => ("detail", "ledgers"),
                4 => ("detail", "hsn"),
                5 => ("detail", "taxrates"),
                6 => ("detail", "tenders"),
                7 => ("footer", null),
                _ => ("pageFooter", null),
            };
            // Indexes 2 to 6 all add detail bands that differ only by data source; for example,
            // index 4 adds ("detail", "hsn"). Index 8, or any index above 7, adds a page footer.
            View._vm.AddBand(band.Kind, band.Source);
        }

        internal void OnPaperPressed(object sender, PointerPressedEventArgs e)
        {
            // Selection is cleared only when the press lands on the scroll viewer itself or its
            // content presenter, not on any element inside the paper.
            if (ReferenceEquals(e.Source, paperScroll) || e.Source is ScrollContentPresenter)
                View._vm?.ClearSelection();
            // The view takes focus on every press, whatever element was hit.
            View.Focus();
        }

        internal async void OnNewEmpty(object sender, RoutedEventArgs e)
        {
            // Behaves the same as OnNew.
            await View.NewAsync();
        }
    }
}
