using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.VisualTree;
using ElraTro.Desktop.App.Controls;

namespace ElraTro.Desktop.App;

/// <summary>The shared column editor: opens the column chooser of the screen's grid, then lets the screen apply it.</summary>
public static class ColumnEditor
{
    public static Task ShowAsync(Control view, object viewModel, Action apply)
    {
        var grid = view.GetVisualDescendants().OfType<ErpGrid>().FirstOrDefault();
        grid?.OpenColumnChooser(view);
        apply();
        return Task.CompletedTask;
    }
}
