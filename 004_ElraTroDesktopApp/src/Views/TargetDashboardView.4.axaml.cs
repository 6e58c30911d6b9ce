/*
 * Builds the visual for one table row: a bordered strip holding a twelve-column grid whose cells
 * bind to the current item's properties. Column 0 shows a label, columns 1 to 10 are right-aligned
 * value cells made by CreateValueCell, and column 11 holds a rounded badge. Row, remark and badge
 * colours come from string properties turned into brushes by UiConverters.StringToBrush, so each
 * item chooses its own colours.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Input;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class TargetDashboardView : UserControl
{
    private partial class XamlClosure_69
    {
        public static object Build_5(IServiceProvider? provider)
        {
            var root = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(4, 0, 4, 0),
                MinHeight = 34
            };
            root.Bind(Border.BackgroundProperty, new Binding("HexColour") { Converter = UiConverters.StringToBrush });
            // Only the bottom edge has thickness, so this draws a divider line between rows; the
            // resource observable makes the colour follow later resource changes.
            root.Bind(Border.BorderBrushProperty, root.GetResourceObservable("SurfaceSunken"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2.2*,*,*,*,*,*,*,1.3*,1.1*,*,1.1*,*")
            };
            root.Child = grid;

            var label = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(8, 0, 8, 0)
            };
            Grid.SetColumn(label, 0);
            label.Bind(TextBlock.TextProperty, new Binding("ActMtd"));
            grid.Children.Add(label);

            // N0 rounds to a whole number with group separators, so 12345.6 shows as 12,346 in an
            // English culture; the N2 cells keep two decimals.
            grid.Children.Add(CreateValueCell(1, "ActRev", "{0:N0}"));
            grid.Children.Add(CreateValueCell(2, "ActInv", "{0:N0}"));
            grid.Children.Add(CreateValueCell(3, "ActDrr", "{0:N0}"));
            grid.Children.Add(CreateValueCell(4, "ActGrw", "{0:N2}"));

            var highlighted = CreateValueCell(5, "AccDrr", "{0:N0}");
            // A fixed opaque colour set after creation, so this one column stands out from the
            // others.
            highlighted.Foreground = new ImmutableSolidColorBrush(0xFF7C3AED);
            grid.Children.Add(highlighted);

            grid.Children.Add(CreateValueCell(6, "DayPercent", "{0:N0}"));
            grid.Children.Add(CreateValueCell(7, "AchMtd", "{0:N2}"));
            grid.Children.Add(CreateValueCell(8, "AchRev", "{0:N2}"));
            grid.Children.Add(CreateValueCell(9, "AccAch", "{0:N2}"));

            // With no format the text shows as bound; its colour, wrapping and right alignment are
            // then set on top of the shared cell setup.
            var remark = CreateValueCell(10, "AchBadge", null);
            remark.Bind(TextBlock.ForegroundProperty, new Binding("AchBadgeColor") { Converter = UiConverters.StringToBrush });
            remark.TextWrapping = TextWrapping.Wrap;
            remark.TextAlignment = TextAlignment.Right;
            grid.Children.Add(remark);

            var badge = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 2, 8, 2),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 58
            };
            Grid.SetColumn(badge, 11);
            // Background and text colour bind to separate properties, so the item controls the
            // badge's contrast.
            badge.Bind(Border.BackgroundProperty, new Binding("AchPercentBadgeColor") { Converter = UiConverters.StringToBrush });

            var badgeText = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            badgeText.Bind(TextBlock.TextProperty, new Binding("AchPercentText"));
            badgeText.Bind(TextBlock.ForegroundProperty, new Binding("AchPercentTextColor") { Converter = UiConverters.StringToBrush });
            badge.Child = badgeText;
            grid.Children.Add(badge);

            return root;
        }

        private static TextBlock CreateValueCell(int column, string path, string? format)
        {
            var cell = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0)
            };
            Grid.SetColumn(cell, column);
            // A null format leaves the value unformatted.
            cell.Bind(TextBlock.TextProperty, new Binding(path) { StringFormat = format });
            // Every value cell shares one weight binding, so an item can make its whole row bold
            // at once.
            cell.Bind(TextBlock.FontWeightProperty, new Binding("FontBold"));
            return cell;
        }
    }
}
