using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

/// <summary>Item views of the route editor's visit days and of the customer picker.</summary>
public partial class RoutesView
{
    private static Panel? CreateVisitDaysPanel() => CreateFilterPanelTemplate().Build();

    /// <summary>A tick box per weekday.</summary>
    private static Control CreateVisitDayItem() => new CheckBox
    {
        [!ContentControl.ContentProperty] = new Binding(nameof(VisitDayChoice.Day)),
        [!ToggleButton.IsCheckedProperty] = new Binding(nameof(VisitDayChoice.IsChecked)),
    };

    /// <summary>A customer in the picker: tick, name, address and phone, and the route it is on now.</summary>
    private static Control CreatePickCustomerItem()
    {
        var text = new StackPanel { Spacing = 1 };
        text.Children.Add(new TextBlock { FontWeight = Avalonia.Media.FontWeight.SemiBold, [!TextBlock.TextProperty] = new Binding(nameof(PickCustomerRow.Name)) });
        var detail = new TextBlock
        {
            FontSize = 12,
            [!TextBlock.TextProperty] = new MultiBinding
            {
                StringFormat = "{0}  {1}  · route: {2}",
                Bindings = { new Binding(nameof(PickCustomerRow.Address)), new Binding(nameof(PickCustomerRow.PhoneNumber)), new Binding(nameof(PickCustomerRow.RouteText)) },
            },
        };
        text.Children.Add(detail);
        return new CheckBox
        {
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = text,
            [!ToggleButton.IsCheckedProperty] = new Binding(nameof(PickCustomerRow.IsPicked)),
        };
    }
}
