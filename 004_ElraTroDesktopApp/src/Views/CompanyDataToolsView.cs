/*
 * Loads the view's markup, then gives three lists item templates built in code rather than in
 * markup.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.Host;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.Views;

public partial class CompanyDataToolsView : UserControl
{
    public CompanyDataToolsView()
    {
        // Must run first, because it loads the markup that defines the named lists set below.
        InitializeComponent();
        // The template lambdas ignore their item argument, so each row's bindings resolve against
        // the data context the list assigns to it.
        DailySlotList.ItemTemplate = new FuncDataTemplate<DailySlotRow>((_, _) => BuildBackupRow());
        HealthLineList.ItemTemplate = new FuncDataTemplate<HealthLine>((_, _) => BuildInkLineText(new Binding(nameof(HealthLine.Text))));
        // Each cloud company shows as three stacked text lines: name, summary and newest check
        // result.
        CloudCompanyList.ItemTemplate = new FuncDataTemplate<CloudCompanyRow>((_, _) => new StackPanel
        {
            Children =
            {
                BuildInkLineText(new Binding(nameof(CloudCompanyRow.Company))),
                BuildInkLineText(new Binding(nameof(CloudCompanyRow.Summary))),
                BuildNewestCheckResultText(),
            },
        });
    }
}
