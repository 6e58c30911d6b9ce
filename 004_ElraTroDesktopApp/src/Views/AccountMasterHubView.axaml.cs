/*
 * Avalonia code-behind whose layout comes entirely from its XAML.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class AccountMasterHubView : UserControl
{
    public AccountMasterHubView()
    {
        // Loads the paired XAML; without it the view shows nothing.
        InitializeComponent();
    }
}
