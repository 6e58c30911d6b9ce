using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// The "Printer Configuration" management tab.
///
/// On Windows the tab hosts a live preview of the generated print file.
/// The preview is hidden while the main window's overlay is open.
/// </summary>
public partial class PrinterConfigurationView : UserControl
{
    private readonly WebPreviewHost? _web;
    private PrinterConfigurationViewModel? _vm;

    public PrinterConfigurationView()
    {
        InitializeComponent();

        if (OperatingSystem.IsWindows())
        {
            _web = new WebPreviewHost();
            // If WebView2 can't start on this machine the host fires Failed -
            // fall back to the message instead of a permanent white square.
            _web.Failed += msg => Dispatcher.UIThread.Post(() =>
                ShowFallback($"The live preview could not start ({msg})."));
            PreviewHost.Child = _web;
        }
        else
        {
            ShowFallback("The live preview needs Windows.");
        }

        DataContextChanged += (_, _) => Attach(DataContext as PrinterConfigurationViewModel);
        // Detaching drops both subscriptions, so the main window's view model does not keep this
        // view alive after it leaves the tree.
        DetachedFromVisualTree += (_, _) => Attach(null);
        // Re-attaching restores them for the current DataContext.
        AttachedToVisualTree += (_, _) => Attach(DataContext as PrinterConfigurationViewModel);
    }

    private void ShowFallback(string text)
    {
        // Once the fallback shows, UpdateOverlay never makes the host visible again.
        PreviewHost.IsVisible = false;
        PreviewFallback.Text = text;
        PreviewFallback.IsVisible = true;
    }

    private void Attach(PrinterConfigurationViewModel? vm)
    {
        if (_vm is not null)
        {
            // Unsubscribe from the previous view model before switching, so a replaced or detached
            // view model keeps no handler pointing at this view and changes are never handled
            // twice.
            _vm.PropertyChanged -= OnVmChanged;
            _vm.Main.PropertyChanged -= OnMainChanged;
        }
        _vm = vm;
        if (_vm is null) return;

        _vm.PropertyChanged += OnVmChanged;
        _vm.Main.PropertyChanged += OnMainChanged;

        // The file may already be set before attaching, and no change event would then arrive, so
        // show it now.
        if (_vm.PreviewFile is { } path)
            _web?.Show(path);
        // Apply the current overlay state at once rather than waiting for the next change.
        UpdateOverlay();
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PrinterConfigurationViewModel.PreviewFile) &&
            _vm?.PreviewFile is { } path)
            _web?.Show(path);
    }

    private void OnMainChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.IsOverlayOpen))
            UpdateOverlay();
    }

    private void UpdateOverlay()
    {
        // Don't second-guess a visible in-window fallback.
        if (_vm is null || PreviewFallback.IsVisible)
            return;

        PreviewHost.IsVisible = !_vm.Main.IsOverlayOpen;
    }
}
