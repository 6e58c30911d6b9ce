/*
 * Sets up the dashboard home view: after its markup loads, the constructor assigns panel and item
 * templates in code to the money tiles, the trend bars, five ranked top lists and the recent list.
 */
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Sync;
using Microsoft.Extensions.DependencyInjection;
using ElraTro.Desktop.Setup;

namespace ElraTro.Desktop.App.Views;

public partial class DashboardHomeView : UserControl
{
    public DashboardHomeView()
    {
        // Runs first because the named lists and templates assigned below come from the loaded
        // markup.
        InitializeComponent();
        MoneyTileList.ItemsPanel = TilePanelTemplate;
        MoneyTileList.ItemTemplate = TileTemplate;
        TrendBars.ItemsPanel = BarPanelTemplate;
        TrendBars.ItemTemplate = BarTemplate;
        // CreateRankRowTemplate is called once per list, so each of the five ranked lists receives
        // its own template result.
        foreach (var list in new[] { TopCustomerList, TopProductList, TopSupplierList, TopReceivableList, TopPayableList })
            list.ItemTemplate = CreateRankRowTemplate();
        RecentList.ItemsPanel = CreateRecentItemsPanel();
        RecentList.ItemTemplate = CreateRecentItemTemplate();
    }
}
