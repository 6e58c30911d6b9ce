/*
 * Avalonia user control code-behind whose constructor does nothing except build the layout
 * declared in its markup.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class SimpleMasterFormView : UserControl
{
    public SimpleMasterFormView()
    {
        // Controls declared in the markup exist only after this call.
        InitializeComponent();
    }

}
