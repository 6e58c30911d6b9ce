using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

/// <summary>Enter-key moves along an item line (the inputs are told apart by their watermark, as in OnKeyDown).</summary>
public partial class VoucherEntryView
{
    /// <summary>True when the visual is the panel or inside it.</summary>
    private static bool IsInsidePanel(Control? panel, Visual? visual) =>
        panel is not null && visual is not null && (ReferenceEquals(panel, visual) || panel.IsVisualAncestorOf(visual));

    /// <summary>Focuses the row's quantity box; false when the row has none to take it.</summary>
    private static bool FocusItemQuantity(Control row) => FocusBox(row, t => t.Watermark == "Qty");

    /// <summary>After the quantity: the rate, else on past the discount.</summary>
    private void FocusAfterQuantity(VoucherEntryViewModel vm, VoucherItemLineModel line, Control row)
    {
        if (FocusBox(row, t => t.Watermark == "Rate")) return;
        FocusAfterDiscount(vm, line, row);
    }

    /// <summary>After the rate and discount: the line's description, else the next item line.</summary>
    private void FocusAfterDiscount(VoucherEntryViewModel vm, VoucherItemLineModel line, Control row)
    {
        if (FocusBox(row, t => t.Classes.Contains("itemdesc"))) return;
        AdvanceToNextItemLine(vm, line);
    }

    private static bool FocusBox(Control row, System.Func<TextBox, bool> which)
    {
        var box = row.GetVisualDescendants().OfType<TextBox>()
            .FirstOrDefault(t => which(t) && t.IsEffectivelyVisible && t.IsEffectivelyEnabled);
        if (box is null || !box.Focus()) return false;
        Dispatcher.UIThread.Post(() => box.SelectAll(), DispatcherPriority.Input);
        return true;
    }
}
