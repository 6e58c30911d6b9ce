/*
 * Creates chip controls in code: a wrapping panel, and a button whose style class, label and
 * command come from bindings to each chip's data.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace ElraTro.Desktop.App.Views;

public partial class TargetDashboardView : UserControl
{
    private static Control BuildChipPanel()
    {
        return new WrapPanel();
    }

    private static Control BuildChipButton()
    {
        var button = new Button
        {
            MinWidth = 52d,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        button.Classes.Add("chip");
        button.BindClass("active", new Binding("IsActive"), null);
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        // The command is looked up on the nearest ancestor UserControl's DataContext, not on the
        // button's own DataContext like Label and IsActive.
        button.Bind(Button.CommandProperty, new Binding("DataContext.PickMonthCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // An empty binding passes the button's own DataContext as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }
}
