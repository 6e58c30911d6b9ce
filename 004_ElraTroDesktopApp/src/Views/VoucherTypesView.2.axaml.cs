/*
 * Builds the cell contents for voucher type rows in code rather than markup, returning a fresh
 * control tree for each call so every row gets its own instances. Type and Description cells bind
 * through typed getters that cast the row to SettingsViewModel.VoucherTypeRow, while Name and
 * Category cells use ordinary path bindings resolved against the row at runtime. Colours come from
 * SetResource, which looks up a theme resource on this view and copies the found value onto the
 * target.
 */
namespace ElraTro.Desktop.App.Views
{
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using Avalonia.Data.Core;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
    using Avalonia.Media;
    using ElraTro.Desktop.App.ViewModels;
    using System;

    public partial class VoucherTypesView : UserControl
    {
        /// <summary>
        /// Produces the type text in semi-bold followed by a smaller, muted company name; children
        /// are added in display order, so the type always sits left of the company.
        /// </summary>
        private Control BuildTypeTemplate()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8d
            };

            var typeText = new TextBlock();
            panel.Children.Add(typeText);
            typeText.Bind(TextBlock.TextProperty, CompiledRowBinding("Type", target => ((SettingsViewModel.VoucherTypeRow)target).Type));
            typeText.FontWeight = FontWeight.SemiBold;

            var companyText = new TextBlock();
            panel.Children.Add(companyText);
            var companyBinding = CompiledRowBinding("CompanyName", target => ((SettingsViewModel.VoucherTypeRow)target).CompanyName);
            // Wraps the company in parentheses, so a CompanyName of "North" shows as "(North)".
            companyBinding.StringFormat = "({0})";
            companyText.Bind(TextBlock.TextProperty, companyBinding);
            SetResource(companyText, TextBlock.ForegroundProperty, "InkMuted");
            companyText.FontSize = 11d;

            return panel;
        }

        private Control BuildDescriptionTemplate()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8d
            };

            var descriptionText = new TextBlock();
            panel.Children.Add(descriptionText);
            // Reuses the same helper with a different getter; the cast inside it throws if the
            // data context is anything other than a VoucherTypeRow.
            descriptionText.Bind(TextBlock.TextProperty, CompiledRowBinding("Description", target => ((SettingsViewModel.VoucherTypeRow)target).Description));
            descriptionText.FontWeight = FontWeight.SemiBold;

            var companyText = new TextBlock();
            panel.Children.Add(companyText);
            var companyBinding = CompiledRowBinding("CompanyName", target => ((SettingsViewModel.VoucherTypeRow)target).CompanyName);
            companyBinding.StringFormat = "({0})";
            companyText.Bind(TextBlock.TextProperty, companyBinding);
            SetResource(companyText, TextBlock.ForegroundProperty, "InkMuted");
            companyText.FontSize = 11d;

            return panel;
        }

        /// <summary>
        /// Horizontal margins and vertical centring keep the name cell aligned with the category
        /// badge built below, which uses the same 8 pixel side margin.
        /// </summary>
        private Control BuildNameTemplate()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8d,
                Margin = new Thickness(8d, 0d, 8d, 0d),
                VerticalAlignment = VerticalAlignment.Center
            };

            var defaultMarker = new TextBlock();
            panel.Children.Add(defaultMarker);
            defaultMarker.Text = "★";
            SetResource(defaultMarker, TextBlock.ForegroundProperty, "Warning");
            defaultMarker.FontWeight = FontWeight.Bold;
            defaultMarker.FontSize = 14d;
            // The star is only shown for rows whose IsDefault is true, so non-default rows start
            // directly with the name.
            defaultMarker.Bind(Visual.IsVisibleProperty, new Binding("IsDefault"));
            ToolTip.SetTip(defaultMarker, "Default voucher type for this category");

            var nameText = new TextBlock();
            panel.Children.Add(nameText);
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.FontWeight = FontWeight.Bold;
            SetResource(nameText, TextBlock.ForegroundProperty, "Ink");

            var abbreviationText = new TextBlock();
            panel.Children.Add(abbreviationText);
            abbreviationText.Bind(TextBlock.TextProperty, new Binding("Abbreviation") { StringFormat = "({0})" });
            SetResource(abbreviationText, TextBlock.ForegroundProperty, "InkMuted");
            abbreviationText.FontSize = 11d;
            abbreviationText.VerticalAlignment = VerticalAlignment.Center;
            // Hides the abbreviation when it is null or empty, otherwise StringFormat would still
            // render an empty "()" beside the name.
            abbreviationText.Bind(Visual.IsVisibleProperty, new Binding("Abbreviation") { Converter = StringConverters.IsNotNullOrEmpty });

            return panel;
        }

        /// <summary>
        /// Wraps the category in a rounded, sunken-coloured badge that is left aligned, so it sizes
        /// to its text instead of stretching across the cell.
        /// </summary>
        private Control BuildCategoryTemplate()
        {
            var badge = new Border();
            SetResource(badge, Border.BackgroundProperty, "SurfaceSunken");
            badge.CornerRadius = new CornerRadius(4d, 4d, 4d, 4d);
            badge.Padding = new Thickness(6d, 2d, 6d, 2d);
            badge.HorizontalAlignment = HorizontalAlignment.Left;
            badge.Margin = new Thickness(8d, 0d, 8d, 0d);
            badge.VerticalAlignment = VerticalAlignment.Center;

            var categoryText = new TextBlock();
            badge.Child = categoryText;
            categoryText.Bind(TextBlock.TextProperty, new Binding("Category"));
            categoryText.FontSize = 11d;
            categoryText.FontWeight = FontWeight.SemiBold;
            SetResource(categoryText, TextBlock.ForegroundProperty, "InkSoft");

            return badge;
        }

        /// <summary>
        /// Builds a compiled binding path from a hand-written getter: the null setter makes the
        /// property read-only, and the INPC accessor lets the text refresh when the row raises
        /// PropertyChanged for that property name, so the name passed in must match the one the row
        /// reports.
        /// </summary>
        private static CompiledBindingExtension CompiledRowBinding(string propertyName, Func<object, object?> getter)
        {
            var property = new ClrPropertyInfo(propertyName, getter, null, typeof(string));
            return new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
        }

        /// <summary>
        /// Sets the resource value found at call time as a plain local value, not a dynamic
        /// resource reference, so the lookup depends on the resources reachable from this view when
        /// the template is built.
        /// </summary>
        private void SetResource(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            target.SetValue(property, this.FindResource(key));
        }
    }
}
