using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ElraTro.Desktop.App.Modules;

/// <summary>
/// Main-window content when the window is built with a module view factory: shows the screen of
/// the module last navigated to and opens the command palette.
/// </summary>
public partial class ModuleHostViewModel : ObservableObject
{
    private readonly IModuleViewFactory _factory;
    private readonly Func<Task> _openCommandPalette;

    [ObservableProperty] private Control? _currentView;

    public ModuleHostViewModel(IModuleViewFactory factory, Func<Task> openCommandPalette)
    {
        _factory = factory;
        _openCommandPalette = openCommandPalette;
    }

    [RelayCommand]
    private Task OpenCommandPalette() => _openCommandPalette();

    public void NavigateTo(string module) => CurrentView = _factory.Create(module);

    /// <summary>Opens the first screen (the home module).</summary>
    public Task InitializeAsync()
    {
        NavigateTo("Home");
        return Task.CompletedTask;
    }
}
