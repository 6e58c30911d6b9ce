/*
 * Builds the controls in code for a list of barcode profiles. One method makes a row that shows a
 * profile's name, plus a "Default" badge shown only for the default profile. The other makes a
 * horizontal wrapping panel. Both values shown in the row come from bindings on the row's data
 * context.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views
{
    public partial class BarcodeProfilesView : UserControl
    {
        private static class ProfileTemplates
        {
            public static Control BuildProfileItem(BarcodeProfilesView view)
            {
                // The name column "*" takes the leftover width and the badge column "Auto" fits
                // its content, so long names shrink and get an ellipsis rather than pushing the
                // badge out.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto")
                };

                var nameText = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                };
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                grid.Children.Add(nameText);

                // If view is null, or a resource is missing or isn't a brush, the brush is null
                // and the badge draws with no background.
                var defaultBadge = new Border
                {
                    Background = view?.FindResource("BrandTealSoft") as IBrush,
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 1, 6, 1)
                };
                Grid.SetColumn(defaultBadge, 1);
                // The badge's visibility follows the bound IsDefault value.
                defaultBadge.Bind(Visual.IsVisibleProperty, new Binding("IsDefault"));

                defaultBadge.Child = new TextBlock
                {
                    Text = "Default",
                    FontSize = 11,
                    Foreground = view?.FindResource("BrandBlue") as IBrush
                };
                grid.Children.Add(defaultBadge);

                return grid;
            }

            public static Control BuildProfilesPanel()
            {
                // Each call returns a new panel that places items left to right and wraps them
                // onto new rows.
                return new WrapPanel
                {
                    Orientation = Orientation.Horizontal
                };
            }
        }
    }
}
