using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// Trading P&amp;L table wired for keyboard/click activation:
/// <para>• Mouse: a click on a cell or row activates it.</para>
/// <para>• Keyboard: Enter on the selected row activates its default cell (the
/// full row).</para>
/// <para>Enter is marked handled so the list does not process it further.</para>
/// </summary>
public partial class TradingPlView : UserControl
{
    private TradingPlViewModel? _vm;

    /// <summary>Set once the list has been focused after the first data load,
    /// so arrow keys work without clicking a row first.</summary>
    private bool _focusedOnce;

    /// <summary>Shared transform the frozen-left cells (borders with class
    /// "frz") use, kept in step with the horizontal scroll offset.</summary>
    private readonly Avalonia.Media.TranslateTransform _freeze = new();

    public TradingPlView()
    {
        InitializeComponent();

        // Every "frz" border shares the one transform, so a single X update moves all of them
        // together with the scroll offset.
        Styles.Add(new Avalonia.Styling.Style(x => x.OfType<Border>().Class("frz"))
        {
            Setters = { new Avalonia.Styling.Setter(Visual.RenderTransformProperty, _freeze) },
        });

        // Follow the horizontal offset on every scroll change.
        if (this.FindControl<ScrollViewer>("HScroll") is { } scroll)
            scroll.ScrollChanged += (_, _) => _freeze.X = scroll.Offset.X;

        // Re-subscribe whenever the view model changes.
        DataContextChanged += (_, _) =>
        {
            // Detaching from the previous view model keeps its changes from reaching this view.
            if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
            _vm = DataContext as TradingPlViewModel;
            if (_vm is not null) _vm.PropertyChanged += OnVmChanged;
        };
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(TradingPlViewModel.HasData) || _vm?.HasData != true || _focusedOnce) return;
        // The flag is set before posting, so focus is tried only once even if the posted work
        // returns early.
        _focusedOnce = true;
        // Posted at Background so the items exist before selecting and focusing.
        Dispatcher.UIThread.Post(() =>
        {
            var list = this.FindControl<ListBox>("PlList");
            if (list is null || !list.IsEffectivelyVisible) return;

            // Don't take focus away from a text box being edited.
            if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox)
                return;

            // The first row is chosen only when nothing is selected yet.
            if (list.SelectedIndex < 0 && list.ItemCount > 0) list.SelectedIndex = 0;
            list.Focus();
        }, DispatcherPriority.Background);
    }

    /// <summary>Activates <paramref name="item"/> and, for expandable rows,
    /// restores the selection and focus afterwards.
    /// <paramref name="column"/> null = the row's default cell (full row).</summary>
    private void Act(ListBox list, TradingPlLineItem item, int? column)
    {
        // The index is read before Activate because expanding a row can change the list's items
        // and drop the selection.
        var keep = list.SelectedIndex;
        _vm?.Activate(item, column);
        if (keep < 0 || !item.CanExpand) return;   // only expandable rows reselect
        // Background priority lets the list rebuild after Activate before the old index is
        // restored.
        Dispatcher.UIThread.Post(() =>
        {
            // The list may have fewer items after Activate, so an index past the end is skipped
            // rather than set.
            if (keep < list.ItemCount) list.SelectedIndex = keep;
            if (list.IsEffectivelyVisible) list.Focus();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// A tap on a row activates the selected line; a tap inside a cell
    /// passes that cell's column.
    /// </summary>
    private void OnTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (sender is not ListBox list) return;
        if (e.Source is not Visual v) return;
        // Taps outside any item, such as on empty space below the rows, are ignored.
        if (v.FindAncestorOfType<ListBoxItem>(true) is null) return;
        if (list.SelectedItem is not TradingPlLineItem item || !item.IsActionable) return;

        int? column = null;
        // Walks up from the tapped visual to the nearest cell data context; if none is found, the
        // column stays null and the whole row is activated.
        for (Visual? c = v; c is not null; c = c.GetVisualParent())
        {
            if (c.DataContext is TradingPlCell cell)
            {
                column = cell.Column;
                break;
            }
        }

        Act(list, item, column);
    }

    /// <summary>
    /// Enter activates the selected line's default cell, like a click on the
    /// row. Handled=true stops further handling of Return.
    /// </summary>
    private void OnKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Enter with any modifier is left to the list.
        if (e.Key != Key.Enter || e.KeyModifiers != 0) return;
        if (sender is not ListBox list) return;
        if (list.SelectedItem is not TradingPlLineItem item || !item.IsActionable) return;
        e.Handled = true;   // stop further handling of Return
        Act(list, item, null);
    }
}
