using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// The "can't sign in" screen. The owner proves who they are with an OTP to the
/// registered mobile or a recovery PIN from support. They then either set a new
/// password for an owner account or open support access for a few hours.
/// </summary>
public partial class AccessRecoveryView : UserControl
{
    public AccessRecoveryView()
    {
        // Loads the XAML; its bindings are compiled against AccessRecoveryViewModel, so the
        // DataContext must be that type.
        InitializeComponent();
    }
}
