using Avalonia.Controls;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class DailyProductionView : UserControl
{
    /// <summary>
    /// Parameterless constructor leaves DataContext unset until a view model is assigned.
    /// </summary>
    /// <summary>
    /// Chains to this() so InitializeComponent runs before the view model is bound.
    /// </summary>
    public DailyProductionView(DailyProductionViewModel vm) : this() => DataContext = vm;
}
