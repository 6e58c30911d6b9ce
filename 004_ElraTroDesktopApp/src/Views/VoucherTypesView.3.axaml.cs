/*
 * Code-behind for the voucher type list. It loads the view model when the control loads and
 * whenever an app-context message arrives, and gives the view model a callback that opens an edit
 * dialog. The edit path first fetches saleable accounts, godowns and all voucher types, then shows
 * a modal whose page gets a new view model built from that data. The cell builders resolve brushes
 * by resource key and bind text and badge visibility to properties of each row.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.Messaging;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.Client;

namespace ElraTro.Desktop.App.Views;

public partial class VoucherTypesView : UserControl
{
    /// <summary>
    /// Nullable because the parameterless constructor passes null here, so loading and editing
    /// check it before use.
    /// </summary>
    private readonly IApiClient? _api;

    /// <summary>
    /// With no client, the Loaded load and the edit dialog both return early; only the
    /// message-driven load still works.
    /// </summary>
    public VoucherTypesView() : this(null!) { }

    public VoucherTypesView(IApiClient api)
    {
        InitializeComponent();
        _api = api;

        // The handler loads from the context carried in the message, not from _api, and does
        // nothing if that context is null or DataContext is not a VoucherTypesViewModel.
        WeakReferenceMessenger.Default.Register<AppContextChangedMessage>(this, async (r, m) =>
        {
            if (DataContext is VoucherTypesViewModel vm && m.Context != null)
                await vm.LoadAsync(m.Context);
        });

        Loaded += async (_, _) =>
        {
            // DataContext is checked when Loaded fires, so the edit callback and initial load
            // happen only if the view model is already assigned by then.
            if (DataContext is VoucherTypesViewModel vm)
            {
                vm.EditRequestedAsync = row => OpenEditDialogAsync(row);
                if (_api != null)
                    await vm.LoadAsync(_api);
            }
        };
    }

    private async System.Threading.Tasks.Task OpenEditDialogAsync(VoucherTypeDto row)
    {
        if (DataContext is not VoucherTypesViewModel vm) return;
        if (_api == null) return;

        // The three requests run one after another; a null response becomes an empty list, so the
        // edit view model never receives null collections.
        var accounts = await _api.GetAsync<List<AccountDto>>("/api/master/account/saleables") ?? new List<AccountDto>();
        var godowns = await _api.GetAsync<List<GodownDto>>("/api/inventory/godowns") ?? new List<GodownDto>();
        var types = await _api.GetAsync<List<VoucherTypeDto>>("/api/master/voucher-type") ?? new List<VoucherTypeDto>();
        
        var dlg = new EditModal
        {
            Title = $"Edit Voucher Type: {row.Name}",
            TargetWidth = 560,
            TargetHeight = 480,
            Content = new EditVoucherTypePage
            {
                DataContext = new EditVoucherTypeViewModel(vm, _api, row, accounts, godowns, types)
            }
        };

        // Awaits until the modal closes, which also completes the task returned to the view
        // model's edit callback.
        await dlg.ShowDialogAsync();
    }

    /// <summary>
    /// Returns null when the key is missing or the resource is not a brush, leaving that Foreground
    /// or Background unset.
    /// </summary>
    private IBrush? FindBrush(string key) =>
        this.TryFindResource(key, out var value) ? value as IBrush : null;

    private Control BuildNumberingCell()
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2
        };

        panel.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("NumberingMethod"),
            FontWeight = FontWeight.SemiBold,
            Foreground = FindBrush("Ink")
        });

        // For example, Prefix "INV" and a null Suffix render as "Prefix: INV | Suffix: -".
        var affixes = new MultiBinding { StringFormat = "Prefix: {0} | Suffix: {1}" };
        affixes.Bindings.Add(new Binding("Prefix") { TargetNullValue = "-" });
        affixes.Bindings.Add(new Binding("Suffix") { TargetNullValue = "-" });

        panel.Children.Add(new TextBlock
        {
            FontSize = 10,
            Foreground = FindBrush("InkMuted"),
            [!TextBlock.TextProperty] = affixes
        });

        return panel;
    }

    private Control BuildNextNumberCell()
    {
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("PreviewNextNumber") { TargetNullValue = "-" },
            FontWeight = FontWeight.Bold,
            Foreground = FindBrush("BrandBlue"),
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    private Control BuildBadgesCell()
    {
        var panel = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        // The category badges rely on converters to turn the Category value into visibility; the
        // other badges bind boolean row flags directly.
        panel.Children.Add(Badge(FindBrush("WarningSoft"),
            new Binding("Category") { Converter = CategoryBadgeConverter.IsPos },
            "POS Counter", FontWeight.Bold, FindBrush("WarningDeep")));
        panel.Children.Add(Badge(FindBrush("MoneySoft"),
            new Binding("Category") { Converter = CategoryBadgeConverter.IsMfg },
            "BOM Production", FontWeight.Bold, FindBrush("MoneyDeep")));
        panel.Children.Add(Badge(FindBrush("SurfaceSunken"),
            new Binding("IsSystemDefined"),
            "System Master", FontWeight.SemiBold, FindBrush("InkSoft")));
        panel.Children.Add(Badge(FindBrush("BrandBlueSoft"),
            new Binding("IsNarrationMandatory"),
            "Mandatory Narration", FontWeight.SemiBold, FindBrush("BrandBlueDeep")));
        // Unlike the other badges, this one uses fixed colours rather than theme resources.
        panel.Children.Add(Badge(new ImmutableSolidColorBrush(0xFFFDF2F8),
            new Binding("IsApprovalRequired"),
            "Approval Req", FontWeight.SemiBold, new ImmutableSolidColorBrush(0xFFBE185D)));

        return panel;
    }

    /// <summary>
    /// The right and bottom margin spaces badges apart when the wrap panel breaks them onto several
    /// lines.
    /// </summary>
    private static Border Badge(IBrush? background, Binding isVisible, string text, FontWeight weight, IBrush? foreground)
    {
        return new Border
        {
            Background = background,
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 1, 4, 1),
            Margin = new Thickness(0, 0, 4, 2),
            [!Visual.IsVisibleProperty] = isVisible,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 10,
                FontWeight = weight,
                Foreground = foreground
            }
        };
    }
}
