using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Designs and assigns barcode labels from one place, with the two jobs on
/// two tabs that are never on screen together.
/// </summary>
public partial class BarcodeDesignerViewModel : ViewModelBase
{
    public const int DesignTab = 0;
    public const int AssignTab = 1;

    private readonly IServiceProvider _services;
    private readonly MainWindowViewModel _main;

    /// <summary>
    /// Both tabs are built on first use and then live for the run, so an
    /// unsaved label or an unsaved assignment is kept while the other half
    /// is being looked at.
    /// </summary>
    [ObservableProperty] private PrintLayoutDesignerViewModel? _design;
    [ObservableProperty] private BarcodeLabelAssignViewModel? _assign;
    /// <summary>
    /// Set once the unsaved-assignment warning has been shown; it is never cleared, so later Back
    /// presses on the Assign tab leave without warning again.
    /// </summary>
    private bool _assignWarned;

    // -1 so that the first tab that is selected fires OnSelectedTabChanged.
    [ObservableProperty] private int _selectedTab = -1;

    public BarcodeDesignerViewModel(IServiceProvider services, MainWindowViewModel main)
    {
        _services = services;
        _main     = main;
    }

    private T Resolve<T>() where T : class =>
        _services.GetService(typeof(T)) is T service
            ? service
            : throw new InvalidOperationException(typeof(T).Name
                                                  + " is not registered.");

    /// <summary>
    /// Back steps back where there is somewhere to step - to a label that is
    /// still open with unsaved changes, or past a warning about an unsaved
    /// assignment - and otherwise leaves the page.
    /// </summary>
    public void Back()
    {
        // An unsaved label is shown first, whichever tab is selected.
        var design = Design;
        // Only redirects when another tab is selected; on the Design tab itself Back leaves,
        // discarding the label as the message promises.
        if (design is not null && design.IsDirty && SelectedTab != DesignTab)
        {
            SelectedTab = DesignTab;
            design.StatusMessage = "This label has unsaved changes - save it, or press Back "
                                   + "here to discard them.";
            return;
        }

        // On the Assign tab the first press only warns about an unsaved
        // assignment; the next one leaves.
        var assign = Assign;
        if (assign is not null && assign.IsDirty && SelectedTab == AssignTab && !_assignWarned)
        {
            _assignWarned        = true;
            assign.StatusMessage = "The label or printer chosen here is not saved - press Save, "
                                   + "or Back again to leave without saving.";
            return;
        }

        Leave();
    }

    private void Leave() => _main.NavigateBack();

    partial void OnSelectedTabChanged(int value)
    {
        if (value is DesignTab && Design is null)
        {
            PrintLayoutDesignerViewModel design = Resolve<PrintLayoutDesignerViewModel>();
            // Closing the designer leaves the whole page, not just the Design tab.
            design.RequestClose += Leave;
            // The load is not awaited, so the tab is assigned and shown before the layout finishes
            // loading.
            _ = design.InitializeAsync("BarcodeLabel");
            Design = design;
        }
        else if (value is AssignTab)
        {
            if (Assign is null)
            {
                Assign = Resolve<BarcodeLabelAssignViewModel>();
                // Lets the Assign tab switch to Design, which builds the designer if it is not yet
                // there.
                Assign.ShowDesign = () => SelectedTab = DesignTab;
            }
            // Reloads on every visit to the Assign tab, not only on first creation, so labels
            // saved on the Design tab appear in the list.
            _ = Assign.LoadAsync();
        }
    }
}
