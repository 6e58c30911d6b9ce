/*
 * Builds TextBlocks, one per call, each binding its Text to a different path resolved against the
 * inherited DataContext; every call returns a fresh control, so nothing is shared.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace ElraTro.Desktop.App.Views;

public partial class VoucherEntryView : UserControl
{
    private partial class XamlClosure_71
    {
        /// <summary>
        /// The serviceProvider argument is not used by any of the three builders.
        /// </summary>
        public static object Build_6(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("SelectedVatPercentText"));
            return textBlock;
        }

        public static object Build_7(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("LineTotalDisplay"));
            return textBlock;
        }

        public static object Build_8(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // Binds IsLocalRate directly to Text with no converter specified.
            textBlock.Bind(TextBlock.TextProperty, new Binding("IsLocalRate"));
            return textBlock;
        }
    }
}
