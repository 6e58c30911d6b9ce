/*
 * Avalonia user control whose code-behind only builds its markup-defined layout when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ElraTro.Desktop.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.Views;

public partial class LoyaltySettingsView : UserControl
{
    public LoyaltySettingsView()
    {
        // Without this generated call, the controls declared in the markup are never created.
        InitializeComponent();
    }
}
