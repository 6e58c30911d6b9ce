/*
 * InitializeComponent passes the view to cqw when it is set, otherwise to cqz with a new root
 * service provider, and a nested builder makes the data template for FinancialLineDisplayItem
 * entries.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class FinancialStatementView : UserControl
{
    /// <summary>
    /// The early return means cqz runs only when cqw is null, so one call never takes both paths.
    /// </summary>
    private static void InitializeComponent(FinancialStatementView view)
    {
        if (cqw != null)
        {
            cqw(view);
            return;
        }

        cqz(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), view);
    }

    private partial class XamlClosure_33
    {
        public static object Build_1(IServiceProvider serviceProvider)
        {
            // Content wraps Build_2 and the same service provider in a deferred factory, so the
            // item's control is built when the template is used, not here.
            return new DataTemplate
            {
                DataType = typeof(FinancialLineDisplayItem),
                Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(Build_2, serviceProvider)
            };
        }
    }
}
