using Avalonia.Controls;
using Avalonia.Interactivity;

namespace ElraTro.Desktop.App.Views;

public partial class ComplianceHubView : UserControl
{
    public ComplianceHubView()
    {
        InitializeComponent();
        // Async void handler: exceptions from InitializeAsync are not observed by the caller.
        Loaded += async (s, e) =>
        {
            // Loading only starts when the DataContext is a ComplianceHubViewModel at load time;
            // otherwise nothing loads.
            if (DataContext is ElraTro.Desktop.App.ViewModels.ComplianceHubViewModel vm)
                await vm.InitializeAsync();
        };
    }
}
