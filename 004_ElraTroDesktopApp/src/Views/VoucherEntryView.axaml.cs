using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class VoucherEntryView : UserControl
{
    private static Action<object?>? ftl;

    public VoucherEntryView()
    {
        InitializeComponent();
        // GotFocus bubbles, so this one handler covers every ComboBox in every line row, including
        // rows added later; checking e.Source rather than the sender targets the control that
        // actually took focus.
        GotFocus += (_, e) =>
        {
            // An empty list is skipped so no blank popup opens, and an already open dropdown is
            // left alone so refocusing doesn't reset it.
            if (e.Source is ComboBox cb && cb.ItemCount > 0 && !cb.IsDropDownOpen)
                cb.IsDropDownOpen = true;
        };

        // Tunnel handlers that also see handled events: every click and key press counts as user input.
        AddHandler(PointerPressedEvent, (_, _) => (DataContext as VoucherEntryViewModel)?.NoteUserInput(),
            RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(KeyDownEvent, (_, _) => (DataContext as VoucherEntryViewModel)?.NoteUserInput(),
            RoutingStrategies.Tunnel, handledEventsToo: true);

        // Unlike the activity handlers, this one skips keys that a child control has already
        // handled.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);

        AddHandler(GotFocusEvent, OnElementGotFocus, RoutingStrategies.Bubble);
    }

    // Select all of the text in a single-line box when the field is entered.
    private void OnElementGotFocus(object? sender, GotFocusEventArgs e)
    {
        if (e.Source is not TextBox tb || tb.AcceptsReturn)
        {
            return;
        }

        // Posted so the selection runs after the focus change completes. Otherwise the caret
        // placed by the same click could collapse it.
        Dispatcher.UIThread.Post(() => tb.SelectAll(), DispatcherPriority.Input);
    }

    /// <summary>
    /// Returns true when the description is blank or was finished with Enter. For example, "Bolt\n"
    /// with the caret at 5 becomes "Bolt" and returns true. "Bolt" alone returns false.
    /// </summary>
    private static bool ItemDescriptionIsDone(TextBox box)
    {
        string text = box.Text ?? string.Empty;

        if (text.Trim().Length == 0)
        {
            if (text.Length > 0)
            {
                box.Text = string.Empty; // blank but typed — clear it so the placeholder shows again
            }

            return true;
        }

        // A newline typed before the end of the text is a line break inside the description, so
        // editing goes on.
        if (box.CaretIndex < text.Length || !text.EndsWith('\n'))
        {
            return false;
        }

        box.Text = text.TrimEnd('\r', '\n', ' '); // Enter leaves a trailing newline; close the editor on a clean description
        return true;
    }

    // Re-arrange the item columns whenever the view model reports a new column order.
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is VoucherEntryViewModel vm)
        {
            // Removing the handlers first keeps them single when the same view model is assigned
            // again.
            vm.ItemColumnOrderChanged -= OnItemColumnOrderChanged;
            vm.ItemColumnOrderChanged += OnItemColumnOrderChanged;
            vm.FocusItemLineRequested -= FocusItemLine;
            vm.FocusItemLineRequested += FocusItemLine;
            // Loaded priority defers the arrangement until the item columns have been laid out.
            Dispatcher.UIThread.Post(ArrangeAllItemColumns, DispatcherPriority.Loaded);
        }
    }

    private SearchComboBox? EditingPicker()
    {
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Visual;
        var box = (focused as SearchComboBox) ?? focused?.FindAncestorOfType<SearchComboBox>();
        // Yields null when the focused picker is not editing text.
        return (box is not null && box.IsEditingText) ? box : null;
    }
}
