using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// THE top-level "Printing" admin page - printer profiles + print layouts
/// merged into ONE designer: a two-tab page (Profiles | Layouts), so the
/// operator configures printers and designs documents from one place.
///
/// It composes the two existing designer view models and simply hosts one tab
/// at a time (the Layout Designer loads lazily on first visit). Navigation goes
/// through a reference to the SHELL view model.
/// </summary>
public partial class PrintDesignerViewModel : ViewModelBase
{
    // Exposed booleans stay correct however the current tab is chosen, and keep
    // the controls' IsVisible bindings simple.
    public const int ProfilesTab = 0;
    public const int LayoutsTab  = 1;

    private readonly IServiceProvider _services;
    private readonly MainWindowViewModel _main;

    public PrintDesignerViewModel(IServiceProvider services, MainWindowViewModel main)
    {
        _services = services;
        _main = main;

        Profiles = this.Resolve<PrinterConfigurationViewModel>();
        // Already embedded in the merged page.
        Profiles.IsDesignMode = true;
        // Chaining a profile's Print button straight to its layout now happens on
        // THIS page: switch tabs instead of navigating, so nothing is lost.
        Profiles.SwitchToLayouts = () => SelectedTab = LayoutsTab;
        // Its own Back button also exits via the merged page's Back.
        Profiles.BackOverride = Back;
    }

    /// <summary>
    /// A missing registration fails loudly here rather than leaving Profiles or Layouts null.
    /// </summary>
    private T Resolve<T>() where T : class =>
        _services.GetService(typeof(T)) as T
        ?? throw new InvalidOperationException($"{typeof(T).Name} is not registered.");

    /// <summary>The printer-profile designer, always instantiated.</summary>
    public PrinterConfigurationViewModel Profiles { get; }

    /// <summary>The layout designer - created on first visit, then kept for this
    /// session.</summary>
    [ObservableProperty]
    private PrintLayoutDesignerViewModel? _layouts;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProfilesTab), nameof(IsLayoutsTab))]
    private int _selectedTab = ProfilesTab;

    /// <summary>
    /// Any value other than 0 or 1 makes both flags false, so neither tab is shown.
    /// </summary>
    public bool IsProfilesTab => SelectedTab == ProfilesTab;
    public bool IsLayoutsTab => SelectedTab == LayoutsTab;

    public void Back()
    {
        // Layouts stays null until the tab is first opened, so Back from a never-visited designer
        // navigates straight away.
        var layouts = Layouts;
        if (layouts?.IsDirty == true)
        {
            // A dirty layout keeps the page open: show its tab and say why,
            // instead of navigating away and silently losing the edit.
            SelectedTab = LayoutsTab;
            // A second Back finds IsDirty still true and lands here again; the page is only left
            // once the layout is saved or no longer dirty.
            layouts.StatusMessage = "This layout has unsaved changes - save it, or press Back here to discard them.";
            return;
        }
        _main.NavigateBack();
    }

    /// <summary>
    /// Runs only when the value actually changes, so selecting LayoutsTab while already on it does
    /// not call EnsureLayouts again.
    /// </summary>
    partial void OnSelectedTabChanged(int value)
    {
        // The designer is only worth loading once its tab is actually asked for.
        if (value == LayoutsTab)
            EnsureLayouts();
    }

    private void EnsureLayouts()
    {
        // Guard keeps one designer per page, so switching tabs back and forth never resolves a
        // second instance or subscribes NavigateBack twice.
        if (Layouts is not null)
            return;

        var layouts = this.Resolve<PrintLayoutDesignerViewModel>();
        // Closing the layout designer leaves this page.
        layouts.RequestClose += _main.NavigateBack;
        // The returned task is not awaited, so Layouts is set and the tab shows while loading may
        // still be running; a failure in it is not observed here.
        layouts.InitializeAsync("Document");
        Layouts = layouts;
    }

    [RelayCommand]
    public void ShowProfiles() => SelectedTab = ProfilesTab;

    [RelayCommand]
    public void ShowLayouts() => SelectedTab = LayoutsTab;
}
