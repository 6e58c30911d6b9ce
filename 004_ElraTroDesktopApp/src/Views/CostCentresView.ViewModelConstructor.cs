using Avalonia.Controls;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class CostCentresView : UserControl
{
    /// <summary>
    /// Parameterless constructor keeps the view creatable without a view model; DataContext stays
    /// unset.
    /// </summary>
    /// <summary>
    /// Chains to this() so InitializeComponent runs before the DataContext is set.
    /// </summary>
    public CostCentresView(CostCentresViewModel vm) : this() => DataContext = vm;
}
