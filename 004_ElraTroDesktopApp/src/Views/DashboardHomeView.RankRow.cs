/*
 * Builds, in code, the item template that renders each RankRow as a two-row grid: rank, name, and
 * a right-aligned note and amount on top, with a share bar beneath. The bindings use property-name
 * paths, so they resolve against whichever RankRow becomes each row's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views
{
    public partial class DashboardHomeView : UserControl
    {
        private IDataTemplate CreateRankRowTemplate()
        {
            // Both arguments are ignored, and each call builds a fresh control tree, so controls
            // are never shared between rows.
            return new FuncDataTemplate<RankRow>((_, _) =>
            {
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("26,*,Auto"),
                    RowDefinitions = new RowDefinitions("Auto,Auto"),
                    Margin = new Thickness(16, 5, 16, 3)
                };

                var rankBlock = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center
                };
                rankBlock.Bind(TextBlock.TextProperty, new Binding("Rank"));
                rankBlock.Classes.Add("caption");
                grid.Children.Add(rankBlock);

                var titleBlock = new TextBlock
                {
                    Foreground = this.FindResource("Ink") as IBrush,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                Grid.SetColumn(titleBlock, 1);
                titleBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
                // The tooltip repeats the name so that a title cut off by the ellipsis can still
                // be read in full.
                titleBlock.Bind(ToolTip.TipProperty, new Binding("Name"));
                grid.Children.Add(titleBlock);

                var valueStack = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                Grid.SetColumn(valueStack, 2);

                var shareBlock = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center
                };
                shareBlock.Bind(TextBlock.TextProperty, new Binding("Note"));
                shareBlock.Classes.Add("caption");
                valueStack.Children.Add(shareBlock);

                var amountBlock = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    Foreground = this.FindResource("Ink") as IBrush
                };
                amountBlock.Bind(TextBlock.TextProperty, new Binding("Amount"));
                valueStack.Children.Add(amountBlock);

                grid.Children.Add(valueStack);

                var shareBar = new ProgressBar
                {
                    Margin = new Thickness(0, 4, 0, 0)
                };
                Grid.SetRow(shareBar, 1);
                Grid.SetColumn(shareBar, 1);
                // Spanning columns 1 and 2 puts the bar under the name and values and leaves the
                // rank column empty.
                Grid.SetColumnSpan(shareBar, 2);
                shareBar.Classes.Add("share");
                // Binds to the ProgressBar's default range of 0 to 100, so Share must
                // already be a percentage: a 0.25 share must arrive as 25, or the bar stays nearly
                // empty.
                shareBar.Bind(ProgressBar.ValueProperty, new Binding("Share"));
                grid.Children.Add(shareBar);

                return grid;
            });
        }
    }
}
