using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ElraTro.Desktop.App.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class PaymentApprovalsView : UserControl
{
    /// <summary>
    /// Code-behind only builds the view; grid behaviour lives in the markup.
    /// </summary>
    public PaymentApprovalsView()
    {
        // Loads the AXAML layout; named controls are unset before this call.
        InitializeComponent();
    }
}
