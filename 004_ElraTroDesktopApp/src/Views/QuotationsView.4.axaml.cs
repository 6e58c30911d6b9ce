/*
 * Builds one line-item row for the quotations view as a nine-column Grid and returns it as the
 * root object. Column 0 holds the item name and an HSN caption, columns 1 to 3 hold numeric
 * editors, column 4 holds a last-sold panel, columns 5 to 7 hold formatted amounts, and column 8
 * holds a remove button. Nearly every value comes from a one-step compiled binding made by
 * Compiled, so the row follows property-change notifications from its DataContext. MoneyDeep looks
 * up a shared brush through the context created at the start, so that context must exist before
 * any foreground is set.
 */
#pragma warning disable 108, 114
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;

namespace ElraTro.Desktop.App.Views {
    public partial class QuotationsView : UserControl {
        private partial class XamlClosure_56 {
            /// <summary>
            /// Each call builds a new, separate control tree, so the same code can serve every item
            /// in a list.
            /// </summary>
            public static object Build_1(IServiceProvider prov) {
                var context = CreateContext(prov);
                // The eight fixed widths add up to 810 pixels, and the 3* column takes all
                // remaining width. Children with no Grid.SetColumn call, such as itemPanel, land
                // in column 0.
                var row = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("3*,90,110,100,140,110,110,110,40"),
                    Margin = new Thickness(0, 2, 0, 2)
                };
                // The partly built row is recorded on the context before any children are added,
                // so resource lookups made while building can treat it as the root.
                context.IntermediateRoot = row;

                var itemPanel = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center
                };
                row.Children.Add(itemPanel);

                var itemName = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                itemName.Bind(TextBlock.TextProperty, Compiled(XamlIlHelpers.aiof()));
                itemPanel.Children.Add(itemName);

                var hsnCode = new TextBlock();
                // The same property is bound twice: once as text prefixed with "HSN ", and once
                // through IsNotNullOrEmpty for visibility. With a null or empty value the caption
                // is hidden, so a bare "HSN " never shows.
                var hsnText = Compiled(XamlIlHelpers.aioh());
                hsnText.StringFormat = "HSN {0}";
                hsnCode.Bind(TextBlock.TextProperty, hsnText);
                hsnCode.Classes.Add("caption");
                var hsnVisible = Compiled(XamlIlHelpers.aioh());
                hsnVisible.Converter = StringConverters.IsNotNullOrEmpty;
                hsnCode.Bind(Visual.IsVisibleProperty, hsnVisible);
                itemPanel.Children.Add(hsnCode);

                // Quantity cannot go below zero, and "0.###" shows at most three decimals with no
                // trailing zeros, so 2.5 displays as "2.5" and 3 as "3". With the spinner hidden,
                // the value can only be changed by typing.
                var quantity = new NumericUpDown
                {
                    Minimum = 0m,
                    FormatString = "0.###",
                    ShowButtonSpinner = false,
                    Margin = new Thickness(4, 0, 4, 0)
                };
                Grid.SetColumn(quantity, 1);
                quantity.Bind(NumericUpDown.ValueProperty, Compiled(XamlIlHelpers.aiok()));
                row.Children.Add(quantity);

                // N2 always shows two decimals with culture group separators, so 1234.5 displays
                // as "1,234.50" under an en-US culture.
                var rate = new NumericUpDown
                {
                    Minimum = 0m,
                    FormatString = "N2",
                    ShowButtonSpinner = false,
                    Margin = new Thickness(4, 0, 4, 0)
                };
                Grid.SetColumn(rate, 2);
                rate.Bind(NumericUpDown.ValueProperty, Compiled(XamlIlHelpers.aion()));
                row.Children.Add(rate);

                // Unlike quantity and rate, this editor accepts negative values, from -100 up to
                // 10000.
                var discount = new NumericUpDown
                {
                    Minimum = -100m,
                    Maximum = 10000m,
                    FormatString = "N2",
                    ShowButtonSpinner = false,
                    Margin = new Thickness(4, 0, 4, 0)
                };
                Grid.SetColumn(discount, 3);
                discount.Bind(NumericUpDown.ValueProperty, Compiled(XamlIlHelpers.aioq()));
                // The watermark shows only while the editor has no value. It is bound to a
                // separate property, so 5 displays as "5.00 (all)".
                var discountWatermark = Compiled(XamlIlHelpers.aiot());
                discountWatermark.StringFormat = "{0:N2} (all)";
                discount.Bind(NumericUpDown.WatermarkProperty, discountWatermark);
                row.Children.Add(discount);

                var lastSoldPanel = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 4, 0)
                };
                Grid.SetColumn(lastSoldPanel, 4);
                row.Children.Add(lastSoldPanel);

                var lastSoldRate = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                // As with the HSN caption, the text and the visibility come from one property.
                // IsNotNull hides the rate entirely when there is no value, rather than showing an
                // empty line.
                var lastSoldRateText = Compiled(XamlIlHelpers.aiow());
                lastSoldRateText.StringFormat = "{0:N2}";
                lastSoldRate.Bind(TextBlock.TextProperty, lastSoldRateText);
                var lastSoldRateVisible = Compiled(XamlIlHelpers.aiow());
                lastSoldRateVisible.Converter = ObjectConverters.IsNotNull;
                lastSoldRate.Bind(Visual.IsVisibleProperty, lastSoldRateVisible);
                lastSoldPanel.Children.Add(lastSoldRate);

                var lastSoldActions = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                // The label and "Use" button are shown or hidden as one group by a single bound
                // property. This is separate from the rate's own null check.
                lastSoldActions.Bind(Visual.IsVisibleProperty, Compiled(XamlIlHelpers.aioy()));
                lastSoldPanel.Children.Add(lastSoldActions);

                var lastSoldLabel = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                lastSoldLabel.Bind(TextBlock.TextProperty, Compiled(XamlIlHelpers.aipa()));
                lastSoldLabel.Classes.Add("caption");
                // The foreground is set once from a static resource, so it is not bound and will
                // not follow later changes to the data.
                lastSoldLabel.SetValue(TextBlock.ForegroundProperty, MoneyDeep(context));
                lastSoldActions.Children.Add(lastSoldLabel);

                var useLastRate = new Button
                {
                    Content = "Use",
                    Padding = new Thickness(4, 0, 4, 0),
                    FontSize = 11
                };
                useLastRate.Classes.Add("ghost");
                // The command comes from the row's own DataContext, so running it acts on this
                // line only.
                useLastRate.Bind(Button.CommandProperty, Compiled(XamlIlHelpers.aipc()));
                ToolTip.SetTip(useLastRate, "Quote this row at the last sold rate");
                lastSoldActions.Children.Add(useLastRate);

                var lastSoldDetails = new TextBlock
                {
                    FontSize = 10,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 135
                };
                // This text is clipped with an ellipsis at 135 pixels, so long details stay inside
                // the last-sold column.
                lastSoldDetails.Bind(TextBlock.TextProperty, Compiled(XamlIlHelpers.aipf()));
                lastSoldDetails.Classes.Add("caption");
                lastSoldPanel.Children.Add(lastSoldDetails);

                var firstAmount = new TextBlock
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(firstAmount, 5);
                // Columns 5, 6 and 7 use the same N2 format. Only the middle one is semibold, and
                // only the third uses the MoneyDeep brush.
                var firstAmountText = Compiled(XamlIlHelpers.aiph());
                firstAmountText.StringFormat = "{0:N2}";
                firstAmount.Bind(TextBlock.TextProperty, firstAmountText);
                row.Children.Add(firstAmount);

                var secondAmount = new TextBlock
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = FontWeight.SemiBold
                };
                Grid.SetColumn(secondAmount, 6);
                var secondAmountText = Compiled(XamlIlHelpers.aipj());
                secondAmountText.StringFormat = "{0:N2}";
                secondAmount.Bind(TextBlock.TextProperty, secondAmountText);
                row.Children.Add(secondAmount);

                var thirdAmount = new TextBlock
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(thirdAmount, 7);
                var thirdAmountText = Compiled(XamlIlHelpers.aipl());
                thirdAmountText.StringFormat = "{0:N2}";
                thirdAmount.Bind(TextBlock.TextProperty, thirdAmountText);
                thirdAmount.SetValue(TextBlock.ForegroundProperty, MoneyDeep(context));
                row.Children.Add(thirdAmount);

                var removeLine = new Button
                {
                    Content = "✕",
                    Padding = new Thickness(6, 2, 6, 2),
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                Grid.SetColumn(removeLine, 8);
                removeLine.Classes.Add("ghost");
                // The row's DataContext is the line item, so the remove command is taken from the
                // DataContext of the nearest ancestor UserControl instead. The binding resolves
                // only once the row is placed inside that control.
                removeLine.Bind(Button.CommandProperty, new Binding("DataContext.RemoveLineCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
                });
                // Binding "." passes the row's own DataContext, which is the line item, as the
                // parameter, so the command knows which line to remove.
                removeLine.Bind(Button.CommandParameterProperty, new Binding("."));
                row.Children.Add(removeLine);

                return row;
            }

            /// <summary>
            /// Builds a binding path with one property step, read through an INotifyPropertyChanged
            /// accessor. The target therefore updates when the source raises a change for that
            /// property.
            /// </summary>
            private static CompiledBindingExtension Compiled(IPropertyInfo property) {
                return new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            }

            private static object MoneyDeep(XamlIlContext.Context<QuotationsView> context) {
                // The target property is set so the static resource extension knows which property
                // it is resolving for.
                context.ProvideTargetProperty = TextBlock.ForegroundProperty;
                var value = new StaticResourceExtension("MoneyDeep").ProvideValue(context);
                // The target property is cleared after the lookup so that a later use of the
                // shared context does not pick up a stale ForegroundProperty.
                context.ProvideTargetProperty = null;
                return value;
            }
        }
    }
}
