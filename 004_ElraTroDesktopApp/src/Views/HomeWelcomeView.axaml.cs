using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// The hero panel shown in the Home area.
/// </summary>
public partial class HomeWelcomeView : UserControl
{
    public HomeWelcomeView()
    {
        // Loads the markup; its compiled bindings expect a HomeViewModel DataContext.
        InitializeComponent();
    }
}
