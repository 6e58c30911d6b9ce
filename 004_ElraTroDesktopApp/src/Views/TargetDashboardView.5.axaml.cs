/*
 * Builds, in code, the visual for one dashboard row: a bottom-bordered container holding an
 * eleven-column grid whose cells bind to properties of the row's data context. Two local helpers
 * add either right-aligned text cells or rounded badges. Each call places its control in the grid
 * column it is given, so column indexes must stay within the eleven definitions. Colour strings
 * from the data context pass through UiConverters.StringToBrush to become brushes.
 */
#nullable enable
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views {
    public partial class TargetDashboardView : UserControl {
        private partial class XamlClosure_69 {
            /// <summary>
            /// Returns the row's root border; the service provider argument is not read here.
            /// </summary>
            public static object Build_6(System.IServiceProvider serviceProvider) {
                var rowBorder = new Border
                {
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(4, 0, 4, 0),
                    MinHeight = 34
                };
                // The row background comes from a string on the item, converted to a brush, so
                // each row can be tinted separately.
                rowBorder.Bind(Border.BackgroundProperty, new Binding("Background") { Converter = UiConverters.StringToBrush });
                // The divider brush follows the SurfaceSunken resource as an observable, so it
                // updates whenever the resource resolved for this control changes.
                rowBorder.Bind(Border.BorderBrushProperty, rowBorder.GetResourceObservable("SurfaceSunken"));

                // Star widths share space in proportion: the stars sum to 12.2, so the first
                // column gets 1.6/12.2, about 13% of the row width.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("1.6*,*,*,1.2*,*,1.2*,0.9*,0.9*,1.1*,1.2*,1.1*")
                };
                rowBorder.Child = grid;

                // Ellipsis trimming keeps a long Country value inside column 0 instead of
                // overlapping the next cell.
                var countryText = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(8, 0, 8, 0)
                };
                countryText.Bind(TextBlock.TextProperty, new Binding("Country"));
                Grid.SetColumn(countryText, 0);
                grid.Children.Add(countryText);

                // Captures grid; each cell also binds FontWeight from the item, so one item
                // property switches the weight of all its value cells at once.
                void AddValueCell(int column, string path)
                {
                    var cell = new TextBlock
                    {
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(8, 0, 8, 0)
                    };
                    cell.Bind(TextBlock.TextProperty, new Binding(path));
                    cell.Bind(TextBlock.FontWeightProperty, new Binding("FontWeight"));
                    Grid.SetColumn(cell, column);
                    grid.Children.Add(cell);
                }

                // Background and text colour bind to separate string paths through the converter,
                // and MinWidth 58 keeps short labels from shrinking the pill.
                void AddBadge(int column, string textPath, string backgroundPath, string foregroundPath)
                {
                    var badge = new Border
                    {
                        CornerRadius = new CornerRadius(10),
                        Padding = new Thickness(8, 2, 8, 2),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        MinWidth = 58
                    };
                    badge.Bind(Border.BackgroundProperty, new Binding(backgroundPath) { Converter = UiConverters.StringToBrush });

                    var badgeText = new TextBlock
                    {
                        FontWeight = FontWeight.Bold,
                        FontSize = 12,
                        HorizontalAlignment = HorizontalAlignment.Center
                    };
                    badgeText.Bind(TextBlock.TextProperty, new Binding(textPath));
                    badgeText.Bind(TextBlock.ForegroundProperty, new Binding(foregroundPath) { Converter = UiConverters.StringToBrush });
                    badge.Child = badgeText;

                    Grid.SetColumn(badge, column);
                    grid.Children.Add(badge);
                }

                // Columns run 1 to 10 after Country; the badges take 6 and 7, which are the two
                // narrowest 0.9* columns.
                AddValueCell(1, "Phase");
                AddValueCell(2, "Revenue");
                AddValueCell(3, "Margin");
                AddValueCell(4, "Margin24");
                AddValueCell(5, "Expenses");
                AddBadge(6, "Status", "StatusBadgeBackground", "StatusBadgeForeground");
                AddBadge(7, "Risk", "RiskBadgeBackground", "RiskBadgeForeground");
                AddValueCell(8, "Profit");
                AddValueCell(9, "ManagerName");
                AddValueCell(10, "LastUpdated");

                // The grid was attached as Child earlier, so returning the border returns the
                // whole row.
                return rowBorder;
            }
        }
    }
}
