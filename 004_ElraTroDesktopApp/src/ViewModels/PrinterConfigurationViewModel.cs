using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Core.Printing;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Printer configuration: which document's print profile is being set up, with the preview file the
/// view shows beside it. Used on its own (Settings → Printers) and inside the print designer.
/// </summary>
public partial class PrinterConfigurationViewModel : ViewModelBase
{
    public PrinterConfigurationViewModel(MainWindowViewModel main)
    {
        Main = main;
    }

    /// <summary>The shell; the view hides its preview while a shell overlay is open.</summary>
    public MainWindowViewModel Main { get; }

    /// <summary>The documents a print profile can be set for.</summary>
    public IReadOnlyList<string> Documents => PrintProfileChoices.Documents;

    [ObservableProperty]
    private string _selectedDocument = PrintProfileChoices.Documents[0];

    /// <summary>The HTML preview of the selected document's print, once one is made.</summary>
    [ObservableProperty]
    private string? _previewFile;

    [ObservableProperty]
    private string? _statusMessage;

    /// <summary>True when shown inside the print designer page.</summary>
    public bool IsDesignMode { get; set; }

    /// <summary>Set by the print designer: moves to its layouts tab.</summary>
    public Action? SwitchToLayouts { get; set; }

    /// <summary>Set by the print designer: Back leaves through the designer's own Back.</summary>
    public Action? BackOverride { get; set; }

    /// <summary>Layouts: the print designer's layouts tab (this page's own when shown inside it).</summary>
    [RelayCommand]
    private void ShowLayouts()
    {
        if (SwitchToLayouts is { } switchTab) switchTab();
        else Main.OpenPrintDesigner(PrintDesignerViewModel.LayoutsTab, SelectedDocument);
    }

    /// <summary>Back: the print designer's Back when shown inside it, else the previous screen.</summary>
    [RelayCommand]
    private void Back()
    {
        if (BackOverride is { } back) back();
        else Main.NavigateBack();
    }
}
