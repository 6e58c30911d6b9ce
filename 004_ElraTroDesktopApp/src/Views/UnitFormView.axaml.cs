using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

/// <summary>The unit-of-measure form, hosted by the quick-master modal; bound to UnitsViewModel.</summary>
public partial class UnitFormView : UserControl
{
    public UnitFormView()
    {
        InitializeComponent();
    }
}
