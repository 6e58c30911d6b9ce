using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// Code-behind only loads the XAML; fields and actions are bound to SimpleMasterFormViewModel via
/// x:DataType.
/// </summary>
public class SimpleMasterFormView : UserControl
{
    public SimpleMasterFormView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the XAML.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if(loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}
