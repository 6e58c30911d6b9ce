/*
 * Defines an Avalonia user control whose constructor builds its content from the paired markup
 * file.
 */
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
public partial class StockLevelsView : UserControl
{
    public StockLevelsView()
    {
        // Loads the markup-defined content, so it must run before any code touches that content.
        InitializeComponent();
    }

};
