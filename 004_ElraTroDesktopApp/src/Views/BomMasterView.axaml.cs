/*
 * Avalonia user control whose constructor loads its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ElraTro.Desktop.App.Views;

public partial class BomMasterView : UserControl
{
    public BomMasterView()
    {
        InitializeComponent();
    }
}
