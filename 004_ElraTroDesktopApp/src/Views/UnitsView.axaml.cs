/*
 * Avalonia user control whose constructor builds its layout from the paired markup file.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace ElraTro.Desktop.App.Views;

public partial class UnitsView : UserControl
{
    public UnitsView()
    {
        InitializeComponent();
    }
}
