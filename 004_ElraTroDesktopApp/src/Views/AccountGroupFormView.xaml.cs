/*
 * Avalonia user control whose constructor builds its layout from the paired XAML markup.
 */
using Avalonia.Controls;
namespace ElraTro.Desktop.App.Views;
public partial class AccountGroupFormView : UserControl
{
    public AccountGroupFormView()
    {
        // Named child controls stay unset until this call completes.
        InitializeComponent();
    }
}
