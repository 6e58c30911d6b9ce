/*
 * Builds the visual tree for one barcode label: a fixed-size, clipped Border holding a vertical
 * StackPanel with a title, a subtitle, a BarcodeBars control, the code text and a footer. Build_3
 * creates each element, places it in its parent, pushes it on the context's parent stack and wraps
 * its setup in BeginInit/EndInit. Bindings go through BindTo, and most paths come from PathTo, so
 * each one reads a single property of the element's data context. The Border's margin is the
 * exception: its binding reads from the view model of the enclosing ItemsControl.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class BarcodeProfilesView : UserControl
{
    private partial class XamlClosure_8
    {
        public static object Build_3(IServiceProvider services)
        {
            // The context is shared by every BindTo call below, so BindTo can give each binding's
            // ProvideValue the current target property and parent stack.
            XamlIlContext.Context<BarcodeProfilesView> context = CreateContext(services);
            context.IntermediateRoot = new Border();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            Border border = (Border)root;
            context.PushParent(border);

            // The width and height are bound values, and ClipToBounds below cuts off any content
            // that does not fit inside them.
            BindTo(context, border, Layoutable.WidthProperty, PathTo(XamlIlHelpers.aaar()));
            BindTo(context, border, Layoutable.HeightProperty, PathTo(XamlIlHelpers.aaau()));
            border.BorderBrush = new ImmutableSolidColorBrush(0xFFBBBBBB);
            border.BorderThickness = new Thickness(1, 1, 1, 1);
            border.Padding = new Thickness(3, 2, 3, 2);
            border.ClipToBounds = true;
            // The path climbs to the nearest ItemsControl ancestor (level 0), reads its
            // DataContext and casts it to BarcodeProfilesViewModel. It then reads that object's
            // aaao property, so the spacing between labels comes from the list's view model and
            // not from the label's own data.
            CompiledBindingPath gapPath = new CompiledBindingPathBuilder(1)
                .Ancestor(typeof(ItemsControl), 0)
                .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<BarcodeProfilesViewModel>()
                .Property(XamlIlHelpers.aaao(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
            // GapMargin is passed as the converter, turning the value read by gapPath into the
            // value assigned to Margin.
            BindTo(context, border, Layoutable.MarginProperty, gapPath, BarcodePrintingViewModel.GapMargin);

            StackPanel stackPanel = new StackPanel();
            ((ISupportInitialize)stackPanel).BeginInit();
            // The panel is attached to the border before it is pushed, so the parent stack and the
            // visual tree agree while its children are built.
            border.Child = stackPanel;
            context.PushParent(stackPanel);
            stackPanel.VerticalAlignment = VerticalAlignment.Center;
            stackPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
            // A StackPanel skips hidden children, so the Spacing of 1 applies only between visible
            // lines.
            stackPanel.Spacing = 1;

            TextBlock titleText = new TextBlock();
            ((ISupportInitialize)titleText).BeginInit();
            stackPanel.Children.Add(titleText);
            context.PushParent(titleText);
            BindTo(context, titleText, TextBlock.TextProperty, PathTo(XamlIlHelpers.aaax()));
            // The title, subtitle, code and footer all bind FontSize to the same aaba property, so
            // one value scales all the text lines together.
            BindTo(context, titleText, TextBlock.FontSizeProperty, PathTo(XamlIlHelpers.aaba()));
            titleText.FontWeight = FontWeight.Bold;
            titleText.HorizontalAlignment = HorizontalAlignment.Center;
            // Long titles end in an ellipsis instead of running past the clipped border.
            titleText.TextTrimming = TextTrimming.CharacterEllipsis;
            // The Text path is reused with IsNotNullOrEmpty. For example, a null or "" title gives
            // false, so the line is hidden and takes no space.
            BindTo(context, titleText, Visual.IsVisibleProperty, PathTo(XamlIlHelpers.aaax()), StringConverters.IsNotNullOrEmpty);
            titleText.Foreground = new ImmutableSolidColorBrush(0xFF000000);
            context.PopParent();
            ((ISupportInitialize)titleText).EndInit();

            TextBlock subtitleText = new TextBlock();
            ((ISupportInitialize)subtitleText).BeginInit();
            stackPanel.Children.Add(subtitleText);
            context.PushParent(subtitleText);
            BindTo(context, subtitleText, TextBlock.TextProperty, PathTo(XamlIlHelpers.aabd()));
            BindTo(context, subtitleText, TextBlock.FontSizeProperty, PathTo(XamlIlHelpers.aaba()));
            subtitleText.HorizontalAlignment = HorizontalAlignment.Center;
            subtitleText.TextTrimming = TextTrimming.CharacterEllipsis;
            BindTo(context, subtitleText, Visual.IsVisibleProperty, PathTo(XamlIlHelpers.aabd()), StringConverters.IsNotNullOrEmpty);
            subtitleText.Foreground = new ImmutableSolidColorBrush(0xFF000000);
            context.PopParent();
            ((ISupportInitialize)subtitleText).EndInit();

            BarcodeBars barcodeBars = new BarcodeBars();
            ((ISupportInitialize)barcodeBars).BeginInit();
            stackPanel.Children.Add(barcodeBars);
            context.PushParent(barcodeBars);
            BindTo(context, barcodeBars, BarcodeBars.ModulesProperty, PathTo(XamlIlHelpers.aabg()));
            BindTo(context, barcodeBars, Layoutable.HeightProperty, PathTo(XamlIlHelpers.aabj()));
            barcodeBars.HorizontalAlignment = HorizontalAlignment.Stretch;
            // No converter is used here, so the aabl value itself decides whether the bars are
            // shown.
            BindTo(context, barcodeBars, Visual.IsVisibleProperty, PathTo(XamlIlHelpers.aabl()));
            context.PopParent();
            ((ISupportInitialize)barcodeBars).EndInit();

            TextBlock codeText = new TextBlock();
            ((ISupportInitialize)codeText).BeginInit();
            stackPanel.Children.Add(codeText);
            context.PushParent(codeText);
            BindTo(context, codeText, TextBlock.TextProperty, PathTo(XamlIlHelpers.aabo()));
            // The family string is a fallback list resolved against the context's BaseUri.
            // Consolas is used where it is available, and any monospace font otherwise.
            codeText.FontFamily = new FontFamily(((IUriContext)(object)context).BaseUri, "Consolas, monospace");
            BindTo(context, codeText, TextBlock.FontSizeProperty, PathTo(XamlIlHelpers.aaba()));
            codeText.HorizontalAlignment = HorizontalAlignment.Center;
            codeText.Foreground = new ImmutableSolidColorBrush(0xFF000000);
            context.PopParent();
            ((ISupportInitialize)codeText).EndInit();

            TextBlock footerText = new TextBlock();
            ((ISupportInitialize)footerText).BeginInit();
            stackPanel.Children.Add(footerText);
            context.PushParent(footerText);
            BindTo(context, footerText, TextBlock.TextProperty, PathTo(XamlIlHelpers.aabr()));
            BindTo(context, footerText, TextBlock.FontSizeProperty, PathTo(XamlIlHelpers.aaba()));
            footerText.FontWeight = FontWeight.SemiBold;
            footerText.HorizontalAlignment = HorizontalAlignment.Center;
            footerText.Foreground = new ImmutableSolidColorBrush(0xFF000000);
            // The footer is hidden when its text is null or empty, the same rule used for the
            // title and subtitle.
            BindTo(context, footerText, Visual.IsVisibleProperty, PathTo(XamlIlHelpers.aabr()), StringConverters.IsNotNullOrEmpty);
            context.PopParent();
            ((ISupportInitialize)footerText).EndInit();

            // Every PushParent has a matching PopParent, with the panel popped before the border.
            // If they were unbalanced, later bindings would see the wrong parent stack.
            context.PopParent();
            ((ISupportInitialize)stackPanel).EndInit();
            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            return root;
        }

        /// <summary>
        /// The builder creates a one-step path with no explicit source, so it starts from the
        /// target's data context. The INPC accessor re-reads the value whenever the source raises
        /// PropertyChanged for that property.
        /// </summary>
        private static CompiledBindingPath PathTo(IPropertyInfo property)
        {
            return new CompiledBindingPathBuilder(1)
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
        }

        /// <summary>
        /// A null converter leaves the binding's value unconverted.
        /// </summary>
        private static void BindTo(XamlIlContext.Context<BarcodeProfilesView> context, AvaloniaObject target, AvaloniaProperty property, CompiledBindingPath path, IValueConverter converter = null)
        {
            CompiledBindingExtension binding = new CompiledBindingExtension(path);
            if (converter != null)
            {
                binding.Converter = converter;
            }
            // ProvideValue reads the target property from the context. It is cleared right
            // afterwards so a later ProvideValue does not see a stale target.
            context.ProvideTargetProperty = property;
            CompiledBindingExtension provided = binding.ProvideValue((IServiceProvider)context);
            context.ProvideTargetProperty = null;
            // The binding is applied to the target element itself, whatever element is currently
            // on top of the parent stack.
            target.Bind(property, provided, null);
        }
    }
}
