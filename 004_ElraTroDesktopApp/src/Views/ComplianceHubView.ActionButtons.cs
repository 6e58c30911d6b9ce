/*
 * Builds small command buttons for items in the compliance hub: a Fix/Open pair for GSTR-1
 * exceptions and a JSON viewer button for e-invoices. Each button takes its command from the
 * enclosing UserControl's DataContext through ViewModelCommand. Its parameter comes from the
 * button's own DataContext, meaning the item it sits beside.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace ElraTro.Desktop.App.Views;

public partial class ComplianceHubView : UserControl
{
    private Control BuildGstr1ExceptionActions()
    {
        var fix = new Button { Content = "Fix", Padding = new Thickness(8, 2, 8, 2) };
        // Fix is hidden unless the item reports CanFixHere as true; Open has no such condition.
        fix.Bind(IsVisibleProperty, new Binding("CanFixHere"));
        fix.Bind(Button.CommandProperty, ViewModelCommand("FixGstr1ExceptionCommand"));
        // A path-less Binding passes the whole item as the command parameter, not one property.
        fix.Bind(Button.CommandParameterProperty, new Binding());

        var open = new Button { Content = "Open", Padding = new Thickness(8, 2, 8, 2) };
        open.Bind(Button.CommandProperty, ViewModelCommand("OpenVoucherCommand"));
        open.Bind(Button.CommandParameterProperty, new Binding("VoucherId"));

        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { fix, open } };
    }

    private Control BuildEInvoiceJsonButton()
    {
        var json = new Button { Content = "🔍 JSON", Padding = new Thickness(6, 2, 6, 2), FontSize = 11 };
        json.Bind(Button.CommandProperty, ViewModelCommand("ViewEInvoiceJsonCommand"));
        json.Bind(Button.CommandParameterProperty, new Binding());
        // Theme brushes apply only when the resource lookup succeeds; otherwise the default button
        // look stays.
        if (this.TryFindResource("SurfaceSunken", out var background)) json.Background = background as IBrush;
        if (this.TryFindResource("Ink", out var ink)) json.Foreground = ink as IBrush;
        return json;
    }

    /// <summary>
    /// FindAncestor climbs to the nearest UserControl, so the command resolves on the view's
    /// DataContext rather than the item's.
    /// </summary>
    private static Binding ViewModelCommand(string command) =>
        new($"DataContext.{command}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        };
}
