/*
 * Avalonia user control whose code-behind only loads its XAML layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ElraTro.Desktop.App.Views;

public partial class BarcodeProfilesView : UserControl
{
    public BarcodeProfilesView()
    {
        // Builds the XAML-defined content; without it the control renders empty.
        InitializeComponent();
    }
}
