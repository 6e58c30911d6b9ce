/*
 * Ties a help view to its view model: refresh runs only while the control is in the visual tree,
 * the assistant window shares the same view model, and licence requests are routed through the
 * shell view model from the app's service provider.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class HelpSupportView : UserControl
{
    public HelpSupportView()
    {
        InitializeComponent();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        (DataContext as HelpSupportViewModel)?.StartAutoRefresh();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        (DataContext as HelpSupportViewModel)?.StopAutoRefresh();
        base.OnDetachedFromVisualTree(e);
    }

    private async void OnAssistantClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HelpSupportViewModel vm) return;

        var win = new SupportAssistantWindow(vm);
        var topLevel = TopLevel.GetTopLevel(this);
        // ShowDialog needs an owner Window; other top levels get a non-modal window instead.
        if (topLevel is Window owner)
        {
            await win.ShowDialog(owner);
        }
        else
        {
            win.Show();
        }
    }

    /// <summary>The licence request goes through the licence screen.</summary>
    private void OnLicenseRequestClick(object? sender, RoutedEventArgs e)
    {
        // Does nothing when Services is null or yields no MainWindowViewModel.
        if (ElraTro.Desktop.App.App.Services?.GetService(typeof(MainWindowViewModel)) is MainWindowViewModel shell)
            shell.NavigateToLicense();
    }
}
