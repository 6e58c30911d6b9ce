/*
 * Builds in code the visual tree for one P&L line item: a DataTemplate for TradingPlLineItem whose
 * content Build_2 creates later, as a horizontal row holding a frozen caption block and an
 * ItemsControl of TradingPlCell items. Each control goes through Open and Close, which wrap
 * BeginInit/EndInit and push and pop the context's parent stack, so every Open needs a matching
 * Close in reverse order. BindToItem binds a control property to a property of the data context
 * through one shared context. CreateContext gives each builder a fresh context tied to the root
 * view when the provider supplies one.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;
using ElraTro.Desktop.App.ViewModels;
using LineItemContext = CompiledAvaloniaXaml.XamlIlContext.Context<ElraTro.Desktop.App.Views.TradingPlView>;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace ElraTro.Desktop.App.Views
{
    public partial class TradingPlView : UserControl
    {
        /// <summary>
        /// When fsr is set, the work goes to it and the method returns; otherwise fsu runs with a
        /// new root service provider created with a null parent.
        /// </summary>
        private static void fsv(TradingPlView view)
        {
            if (fsr != null)
            {
                fsr.Invoke(view);
                return;
            }
            fsu(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), view);
        }

        private partial class XamlClosure_70
        {
            /// <summary>
            /// The content is a deferred factory that calls Build_2 each time the template is used,
            /// with this context as its parent provider; pushing the template keeps it the current
            /// parent while DataType and Content are set.
            /// </summary>
            public static unsafe object Build_1(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                var template = new DataTemplate();
                context.PushParent(template);
                template.DataType = typeof(TradingPlLineItem);
                template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&Build_2, (IServiceProvider)context);
                context.PopParent();
                return template;
            }

            /// <summary>
            /// RootObject is set only when the provider is non-null and returns an
            /// IRootObjectProvider; with a null provider the context has no root.
            /// </summary>
            public static LineItemContext CreateContext(IServiceProvider serviceProvider)
            {
                var context = new LineItemContext(serviceProvider, new object[] { cag.cdp.Singleton }, "avares://ElraTro.Desktop.App/Views/TradingPlView.axaml");
                if (serviceProvider != null)
                {
                    var rootProvider = serviceProvider.GetService(typeof(IRootObjectProvider));
                    if (rootProvider != null)
                    {
                        context.RootObject = (TradingPlView)((IRootObjectProvider)rootProvider).RootObject;
                    }
                }
                return context;
            }

            public static unsafe object Build_2(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                context.IntermediateRoot = new Border();
                var row = (Border)context.IntermediateRoot;
                ((ISupportInitialize)row).BeginInit();
                context.PushParent(row);
                // Background and border thickness follow the item, while the border brush and the
                // 30 minimum height stay fixed.
                BindToItem(context, row, Border.BackgroundProperty, XamlIlHelpers.almx());
                row.BorderBrush = new ImmutableSolidColorBrush(4292927712U);
                BindToItem(context, row, Border.BorderThicknessProperty, XamlIlHelpers.almz());
                row.MinHeight = 30D;

                var rowPanel = Open(context, new StackPanel(), child => row.Child = child);
                rowPanel.Orientation = Orientation.Horizontal;

                // ZIndex 1 draws this block above its sibling cell list wherever the two overlap.
                var frozen = Open(context, new Border(), rowPanel.Children.Add);
                frozen.Classes.Add("frz");
                frozen.ZIndex = 1;

                var frozenBackground = Open(context, new Border(), child => frozen.Child = child);
                // Binds to the same source as the row background, so this inner block shows the
                // item's colour.
                BindToItem(context, frozenBackground, Border.BackgroundProperty, XamlIlHelpers.almx());

                var header = Open(context, new StackPanel(), child => frozenBackground.Child = child);
                header.Orientation = Orientation.Horizontal;
                // The fixed 340 width, after a 10 left margin, makes the cell list start at the
                // same offset in every row.
                header.Width = 340D;
                header.VerticalAlignment = VerticalAlignment.Center;
                header.Margin = new Thickness(10, 0, 0, 0);

                // The indent panel has no content, so only its bound margin shifts the chevron and
                // caption.
                var indent = Open(context, new Panel(), header.Children.Add);
                BindToItem(context, indent, Layoutable.MarginProperty, XamlIlHelpers.alnb());
                Close(context, indent);

                var chevron = Open(context, new Panel(), header.Children.Add);
                chevron.Width = 20D;
                chevron.Height = 20D;
                // While hidden, the 20 by 20 chevron takes no layout space and the caption moves
                // left.
                BindToItem(context, chevron, Visual.IsVisibleProperty, XamlIlHelpers.alnd());
                chevron.VerticalAlignment = VerticalAlignment.Center;

                // Both chevron paths share one panel and differ only in the last point: ending at
                // 1,9 it points right, ending at 9,1 it points down; each has its own visibility
                // binding.
                var collapsedChevron = Open(context, new ShapePath(), chevron.Children.Add);
                collapsedChevron.Classes.Add("rChev");
                collapsedChevron.Data = Geometry.Parse("M 1,1 L 5,5 L 1,9");
                BindToItem(context, collapsedChevron, Visual.IsVisibleProperty, XamlIlHelpers.alnf());
                Close(context, collapsedChevron);

                var expandedChevron = Open(context, new ShapePath(), chevron.Children.Add);
                expandedChevron.Classes.Add("rChev");
                expandedChevron.Data = Geometry.Parse("M 1,1 L 5,5 L 9,1");
                BindToItem(context, expandedChevron, Visual.IsVisibleProperty, XamlIlHelpers.alnh());
                Close(context, expandedChevron);
                Close(context, chevron);

                var caption = Open(context, new TextBlock(), header.Children.Add);
                // Text, weight, style, size and colour all come from the item.
                BindToItem(context, caption, TextBlock.TextProperty, XamlIlHelpers.alnj());
                BindToItem(context, caption, TextBlock.FontWeightProperty, XamlIlHelpers.alnl());
                BindToItem(context, caption, TextBlock.FontStyleProperty, XamlIlHelpers.alnn());
                BindToItem(context, caption, TextBlock.FontSizeProperty, XamlIlHelpers.alnp());
                BindToItem(context, caption, TextBlock.ForegroundProperty, XamlIlHelpers.alnr());
                caption.VerticalAlignment = VerticalAlignment.Center;
                caption.TextTrimming = TextTrimming.CharacterEllipsis;
                // A caption over 300 wide is cut with an ellipsis, which keeps it inside the 340
                // header.
                caption.MaxWidth = 300D;
                Close(context, caption);

                // Closed in reverse order of opening, so each PopParent removes the control its
                // Open pushed.
                Close(context, header);
                Close(context, frozenBackground);
                Close(context, frozen);

                var cells = Open(context, new ItemsControl(), rowPanel.Children.Add);
                BindToItem(context, cells, ItemsControl.ItemsSourceProperty, XamlIlHelpers.alnt());
                // Build_3 creates the items panel lazily, laying the cells out side by side.
                cells.ItemsPanel = new ItemsPanelTemplate()
                {
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&Build_3, (IServiceProvider)context)
                };
                var cellTemplate = new DataTemplate();
                context.PushParent(cellTemplate);
                cellTemplate.DataType = typeof(TradingPlCell);
                // Each TradingPlCell's visual comes from Build_4, again deferred until the cell is
                // shown.
                cellTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&Build_4, (IServiceProvider)context);
                context.PopParent();
                cells.ItemTemplate = cellTemplate;
                Close(context, cells);

                Close(context, rowPanel);
                // Matches the PushParent of the row; EndInit comes only after all children are in
                // place.
                context.PopParent();
                ((ISupportInitialize)row).EndInit();
                return row;
            }

            /// <summary>
            /// Returns a bare horizontal StackPanel with no children; the ItemsControl fills it.
            /// </summary>
            public static object Build_3(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                context.IntermediateRoot = new StackPanel();
                var panel = (StackPanel)context.IntermediateRoot;
                ((ISupportInitialize)panel).BeginInit();
                panel.Orientation = Orientation.Horizontal;
                ((ISupportInitialize)panel).EndInit();
                return panel;
            }

            /// <summary>
            /// The control is attached to its parent before being pushed, so it is already in the
            /// tree while its own children and bindings are built; EndInit waits until Close.
            /// </summary>
            private static T Open<T>(LineItemContext context, T control, Action<Control> attach) where T : Control
            {
                ((ISupportInitialize)control).BeginInit();
                attach(control);
                context.PushParent(control);
                return control;
            }

            /// <summary>
            /// Pops first, then ends initialization, the reverse of Open.
            /// </summary>
            private static void Close(LineItemContext context, Control control)
            {
                context.PopParent();
                ((ISupportInitialize)control).EndInit();
            }

            private static void BindToItem(LineItemContext context, AvaloniaObject target, AvaloniaProperty property, IPropertyInfo source)
            {
                // The path has one step that reads source through an INotifyPropertyChanged
                // accessor, so the target updates when the item raises a change.
                var binding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(source, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                context.ProvideTargetProperty = property;
                var provided = binding.ProvideValue((IServiceProvider)context);
                // ProvideTargetProperty is set only while ProvideValue runs and then cleared, so
                // the next binding on the shared context cannot see a stale target.
                context.ProvideTargetProperty = null;
                AvaloniaObjectExtensions.Bind(target, property, provided, null);
            }
        }
    }
}
