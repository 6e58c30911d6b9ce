/*
 * Avalonia user control whose constructor only builds its XAML-defined content.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class EodDenominationView : UserControl
{
    public EodDenominationView()
    {
        InitializeComponent();
    }
}
