/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class DataSecureView : UserControl
{
    public DataSecureView()
    {
        InitializeComponent();
    }
}
