/*
 * Builds a centered check box whose checked state is bound two-way to an IsSelected property on
 * its inherited data context.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using Microsoft.Win32;

namespace ElraTro.Desktop.App.Views;

public partial class TallyImportView : UserControl
{
    private static Control BuildSelectionCheckBox()
    {
        var checkBox = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // With TwoWay, a user's click writes back to IsSelected, not only displays it.
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        return checkBox;
    }
}
