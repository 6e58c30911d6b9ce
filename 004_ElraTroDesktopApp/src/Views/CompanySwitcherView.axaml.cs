/*
 * Code-behind click handlers for the company switcher, each passing a button click to its
 * CompanySwitcherViewModel by switching create mode on or off or opening the group form.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class CompanySwitcherView : UserControl
{
    public CompanySwitcherView()
    {
        InitializeComponent();
    }

    private void OnToggleCreateModeClick(object? sender, RoutedEventArgs e)
    {
        // The type pattern makes each handler do nothing when DataContext is null or holds another
        // type.
        if (DataContext is CompanySwitcherViewModel vm)
        {
            vm.IsCreateMode = true;
        }
    }

    private void OnCreateGroupInsteadClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CompanySwitcherViewModel vm)
        {
            vm.OpenGroupForm();
        }
    }

    private void OnCancelCreateModeClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CompanySwitcherViewModel vm)
        {
            vm.IsCreateMode = false;
        }
    }
}
