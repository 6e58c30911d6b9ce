using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class CreditTenderPicker : UserControl
{
    public CreditTenderPicker()
    {
        InitializeComponent();
    }

    // The pick panel's keys. Escape closes the panel while it is open. Enter in the search
    // box runs the search. Any other Enter is left to the focused control.
    public static PickerKey HandleKey(Key key, object? focused)
    {
        if ((key != Key.Enter && key != Key.Escape)
            || focused is not Control control)
            return PickerKey.NotMine;

        // Focus usually sits on a child control, so the picker is found by walking up from it.
        var picker = control as CreditTenderPicker ?? control.FindAncestorOfType<CreditTenderPicker>();
        if (picker?.DataContext is not CreditTenderSlot slot)
            return PickerKey.NotMine;

        if (key == Key.Escape)
        {
            // A closed panel doesn't claim Escape, leaving it for other handlers.
            if (!slot.IsPicking) return PickerKey.NotMine;
            slot.ClosePickerCommand.Execute(null);
            return PickerKey.Handled;
        }

        // The search box is matched by its Name, so renaming PickSearchBox in the markup silently
        // turns Enter there into LeaveToControl.
        if (control is TextBox box && box.Name == "PickSearchBox")
        {
            slot.SearchChoicesCommand.Execute(null);
            return PickerKey.Handled;
        }

        return PickerKey.LeaveToControl;
    }
}
