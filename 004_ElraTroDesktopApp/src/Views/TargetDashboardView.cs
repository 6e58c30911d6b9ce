/*
 * Builds in code the visual tree for one row of a target table: a Border holding a six-column grid
 * with name, current value, target value, coloured difference, achievement and a rounded status
 * badge. Every shown value and colour comes from a binding by property name, so the row displays
 * whichever object becomes its data context and updates through those bindings, not through code
 * here. Colour properties arrive as strings and pass through UiConverters.StringToBrush before
 * reaching brush properties.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class TargetDashboardView : UserControl
{
    private partial class XamlClosure_69
    {
        /// <summary>
        /// Hedef satırı: ad, değerler, renkli fark ve durum rozeti.
        /// </summary>
        public static object Build_3(IServiceProvider? provider)
        {
            // The root Border draws only a bottom line, so stacked rows get a divider between
            // them.
            var root = new Border();
            var app = Application.Current;
            // The divider colour comes from the application's "SurfaceSunken" resource; if there
            // is no current Application, the key is missing or the value is not a brush,
            // BorderBrush stays unset.
            if (app != null && app.TryFindResource("SurfaceSunken", out var surface) && surface is IBrush sunkenBrush)
                root.BorderBrush = sunkenBrush;
            root.BorderThickness = new Thickness(0, 0, 0, 1);
            root.Padding = new Thickness(4, 0, 4, 0);
            root.MinHeight = 44;

            var grid = new Grid();
            root.Child = grid;
            // Star widths total 7.4, so the name column gets 1.5/7.4, about 20% of the row, and
            // the status column 1/7.4, about 13.5%.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1.5, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1.2, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1.2, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1.2, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1.3, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            };

            var nameText = new TextBlock();
            grid.Children.Add(nameText);
            Grid.SetColumn(nameText, 0);
            nameText.Bind(TextBlock.TextProperty, new Binding("TargetName"));
            nameText.FontWeight = FontWeight.Bold;
            nameText.VerticalAlignment = VerticalAlignment.Center;
            // Long names end in an ellipsis instead of pushing into the value columns.
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            nameText.Margin = new Thickness(8, 0, 8, 0);

            var currentText = new TextBlock();
            grid.Children.Add(currentText);
            Grid.SetColumn(currentText, 1);
            currentText.Bind(TextBlock.TextProperty, new Binding("CurrentValue"));
            // The numeric columns are right-aligned so their digits line up from row to row.
            currentText.HorizontalAlignment = HorizontalAlignment.Right;
            currentText.VerticalAlignment = VerticalAlignment.Center;
            currentText.Margin = new Thickness(8, 0, 8, 0);

            var targetText = new TextBlock();
            grid.Children.Add(targetText);
            Grid.SetColumn(targetText, 2);
            targetText.Bind(TextBlock.TextProperty, new Binding("TargetValue"));
            targetText.HorizontalAlignment = HorizontalAlignment.Right;
            targetText.VerticalAlignment = VerticalAlignment.Center;
            targetText.Margin = new Thickness(8, 0, 8, 0);

            var differenceText = new TextBlock();
            grid.Children.Add(differenceText);
            Grid.SetColumn(differenceText, 3);
            differenceText.Bind(TextBlock.TextProperty, new Binding("Difference"));
            differenceText.HorizontalAlignment = HorizontalAlignment.Right;
            differenceText.VerticalAlignment = VerticalAlignment.Center;
            differenceText.Margin = new Thickness(8, 0, 8, 0);
            differenceText.FontWeight = FontWeight.Bold;
            // Only the text colour of the difference is bound; its weight stays bold whatever the
            // colour.
            differenceText.Bind(TextBlock.ForegroundProperty, new Binding("DifferenceColor") { Converter = UiConverters.StringToBrush });

            var achievementText = new TextBlock();
            grid.Children.Add(achievementText);
            Grid.SetColumn(achievementText, 4);
            achievementText.Bind(TextBlock.TextProperty, new Binding("Achievement"));
            achievementText.HorizontalAlignment = HorizontalAlignment.Right;
            achievementText.VerticalAlignment = VerticalAlignment.Center;
            achievementText.Margin = new Thickness(8, 0, 8, 0);

            var statusBadge = new Border();
            grid.Children.Add(statusBadge);
            Grid.SetColumn(statusBadge, 5);
            // The badge background is bound from a string through the same converter as the text
            // colours.
            statusBadge.Bind(Border.BackgroundProperty, new Binding("StatusBackground") { Converter = UiConverters.StringToBrush });
            statusBadge.CornerRadius = new CornerRadius(10);
            statusBadge.Padding = new Thickness(8, 2, 8, 2);
            statusBadge.HorizontalAlignment = HorizontalAlignment.Center;
            statusBadge.VerticalAlignment = VerticalAlignment.Center;
            // A minimum width keeps badges with short status texts from shrinking below the
            // others.
            statusBadge.MinWidth = 58;

            var statusText = new TextBlock();
            // The status text is the badge's only child, so it sits inside the rounded, coloured
            // background.
            statusBadge.Child = statusText;
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatusForeground") { Converter = UiConverters.StringToBrush });
            statusText.FontWeight = FontWeight.Bold;
            statusText.FontSize = 12;
            statusText.HorizontalAlignment = HorizontalAlignment.Center;

            // The Border is the whole row; the grid and badge are reached only through it.
            return root;
        }
    }
}
