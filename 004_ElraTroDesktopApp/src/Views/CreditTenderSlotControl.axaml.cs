using Avalonia.Controls;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// One credit-sale payment line with its Pick button and choice panel.
/// The DataContext is a CreditTenderSlot.
/// </summary>
public partial class CreditTenderSlotControl : UserControl
{
    public CreditTenderSlotControl() => InitializeComponent();

    /// <summary>
    /// Chains to this() so the XAML tree exists before bindings resolve against the slot.
    /// </summary>
    public CreditTenderSlotControl(CreditTenderSlot slot) : this()
    {
        DataContext = slot;
    }
}
