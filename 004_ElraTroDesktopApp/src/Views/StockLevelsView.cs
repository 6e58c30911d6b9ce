using Avalonia;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Metadata;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.ViewModels;
using ICommand = System.Windows.Input.ICommand;

namespace ElraTro.Desktop.App.Views;
/// <summary>
/// Code-behind for the stock levels screen; layout and bindings come from the matching AXAML, which
/// is typed against StockLevelsViewModel.
/// </summary>
public class StockLevelsView : UserControl
{
    public StockLevelsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the markup, leaving the control empty.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
};
