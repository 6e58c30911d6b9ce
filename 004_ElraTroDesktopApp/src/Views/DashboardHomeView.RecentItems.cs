/*
 * Builds in code the template and panel that show a list of records as clickable tiles. Each
 * record becomes a ghost-styled button holding a two-column grid: type, number and narration on
 * the left, amount and date on the right. The panel lays the tiles out four per row. Clicking a
 * tile runs OpenVoucherCommand from the enclosing ItemsControl's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.App.Views.Dialogs;
using ElraTro.Desktop.Core;

namespace ElraTro.Desktop.App.Views
{
    public partial class DashboardHomeView : UserControl
    {
        /// <summary>
        /// Looks up the resource on every call. A missing key or a non-brush value falls back to
        /// transparent.
        /// </summary>
        private static IBrush Brush(string key) =>
            Application.Current!.FindResource(key) as IBrush ?? Brushes.Transparent;

        /// <summary>
        /// Both template arguments are ignored. The button gets the record through its inherited
        /// DataContext, so its bindings resolve against that record.
        /// </summary>
        private static IDataTemplate CreateRecentItemTemplate() =>
            new FuncDataTemplate<object>((_, _) => CreateRecentItem());

        /// <summary>
        /// UniformGrid makes every cell the same size. For example, 10 items fill three rows, and
        /// the last row holds two.
        /// </summary>
        private static ITemplate<Panel?> CreateRecentItemsPanel() =>
            new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 4 });

        private static Button CreateRecentItem()
        {
            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(16, 7, 16, 7),
                CornerRadius = new CornerRadius(0)
            };
            button.Classes.Add("ghost");
            // The button's own DataContext is the record, so the command is found by climbing to
            // the ItemsControl and reading its DataContext instead.
            button.Bind(Button.CommandProperty, new Binding("DataContext.OpenVoucherCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // An empty binding passes the whole record as the parameter, so OpenVoucherCommand
            // receives the item rather than a field of it.
            button.Bind(Button.CommandParameterProperty, new Binding());

            // The Auto column takes only the width its amount and date need. The star column gets
            // the rest, which lets the title trim with an ellipsis.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };

            var left = new StackPanel { Spacing = 1 };

            var title = new TextBlock
            {
                Foreground = Brush("Ink"),
                FontWeight = FontWeight.Medium,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Separate runs let the type and number share one line in different colours, with a
            // literal space between them.
            var titleRun = new Run();
            titleRun.Bind(Run.TextProperty, new Binding("Type"));
            title.Inlines!.Add(titleRun);
            title.Inlines.Add(" ");
            var referenceRun = new Run { Foreground = Brush("InkMuted") };
            referenceRun.Bind(Run.TextProperty, new Binding("Number"));
            title.Inlines.Add(referenceRun);
            left.Children.Add(title);

            // MaxWidth caps long narration at 260 so it trims even when the column is wider.
            var subtitle = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 260,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            subtitle.Bind(TextBlock.TextProperty, new Binding("Narration"));
            subtitle.Classes.Add("caption");
            left.Children.Add(subtitle);

            grid.Children.Add(left);

            var right = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 1
            };
            // Puts the amount and date in the Auto column.
            Grid.SetColumn(right, 1);

            var value = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                Foreground = Brush("Ink"),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            value.Bind(TextBlock.TextProperty, new Binding("Amount"));
            right.Children.Add(value);

            var detail = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right
            };
            detail.Bind(TextBlock.TextProperty, new Binding("Date"));
            detail.Classes.Add("caption");
            right.Children.Add(detail);

            grid.Children.Add(right);

            button.Content = grid;
            return button;
        }
    }
}
