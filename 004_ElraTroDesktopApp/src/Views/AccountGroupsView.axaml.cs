/*
 * Avalonia user control whose constructor only loads its markup-defined layout, adding no
 * behavior.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class AccountGroupsView : UserControl
{
    public AccountGroupsView()
    {
        InitializeComponent();
    }
}
