/*
 * Builds in code the templates the routes view uses: a horizontal panel with one checkbox per
 * filter option, and a four-column grid row per route. The templates are typed to object and bind
 * by property name, so the names Label, IsSelected, Name, Description and Status are matched only
 * at runtime against each item. The row template is an instance method because its muted text
 * colour is looked up through this view's resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ElraTro.Desktop.App.ViewModels;
using CheckBox = Avalonia.Controls.CheckBox;

namespace ElraTro.Desktop.App.Views;

public partial class RoutesView : UserControl
{
    private static ITemplate<Panel?> CreateFilterPanelTemplate()
    {
        return new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12
        });
    }

    private static IDataTemplate CreateFilterItemTemplate()
    {
        // The indexer with ! binds the property to the item's data context. IsChecked binds
        // two-way by default, so ticking a box writes IsSelected back to the item.
        return new FuncDataTemplate<object>((_, _) => new CheckBox
        {
            [!ContentControl.ContentProperty] = new Binding("Label"),
            [!ToggleButton.IsCheckedProperty] = new Binding("IsSelected")
        });
    }

    private IDataTemplate CreateRouteRowTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            // The checkbox and status columns size to content, while name and description split
            // the rest evenly.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,2*,2*,Auto")
            };

            // No column is set, so the checkbox stays in column 0.
            grid.Children.Add(new CheckBox
            {
                [!ToggleButton.IsCheckedProperty] = new Binding("IsSelected"),
                VerticalAlignment = VerticalAlignment.Center
            });

            var nameText = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Name"),
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(nameText, 1);
            grid.Children.Add(nameText);

            var descriptionText = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Description"),
                Foreground = FindMutedBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(8, 0, 8, 0)
            };
            Grid.SetColumn(descriptionText, 2);
            grid.Children.Add(descriptionText);

            var statusText = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Status"),
                Foreground = FindMutedBrush(),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(statusText, 3);
            grid.Children.Add(statusText);

            return grid;
        });
    }

    private IBrush? FindMutedBrush()
    {
        // The lookup checks this control's resources first, then the application's. It yields null
        // when neither holds a brush under that key.
        return (this.FindResource("InkMuted") ?? Application.Current?.FindResource("InkMuted")) as IBrush;
    }
}
