/*
 * Builds the right-aligned strip of small buttons shown on each voucher type row. Every button
 * takes its command from the enclosing UserControl's DataContext and passes the row item as the
 * command parameter, so one view-model command serves all rows. The set-default and delete buttons
 * enable or disable themselves from the row's IsDefault and IsSystemDefined flags.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElraTro.Desktop.App.Views;

public partial class VoucherTypesView : UserControl
{
    /// <summary>Row actions for a voucher type: create, set default, alter, delete.</summary>
    private Control BuildVoucherTypeActions()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(4, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };

        var create = ActionButton("secondary", "+ Voucher", "CreateVoucherCommand", "Create new voucher of this type");
        // FindResource looks the key up through this control's resources; if the result is not an
        // IBrush, the `as` cast yields null.
        create.Background = this.FindResource("MoneySoft") as IBrush;
        create.Foreground = this.FindResource("MoneyDeep") as IBrush;
        panel.Children.Add(create);

        var setDefault = ActionButton("secondary", "★ Default", "SetDefaultCommand", "Set as default for this category");
        setDefault.Background = this.FindResource("WarningSoft") as IBrush;
        setDefault.Foreground = this.FindResource("Warning") as IBrush;
        // The leading "!" negates the row's IsDefault, so the type that is already the default
        // gets a disabled button.
        setDefault.Bind(InputElement.IsEnabledProperty, new Binding("!IsDefault"));
        panel.Children.Add(setDefault);

        var alter = ActionButton("secondary", "✏ Alter", "OpenEditCommand", "Alter / configure voucher type");
        alter.Background = this.FindResource("SurfaceSunken") as IBrush;
        alter.Foreground = this.FindResource("Ink") as IBrush;
        panel.Children.Add(alter);

        var delete = ActionButton("danger", "✕", "DeleteVoucherTypeCommand", "Delete voucher type (system masters cannot be deleted)");
        // Same negation on IsSystemDefined: rows for system-defined types show the delete button
        // disabled.
        delete.Bind(InputElement.IsEnabledProperty, new Binding("!IsSystemDefined"));
        panel.Children.Add(delete);

        return panel;
    }

    /// <summary>
    /// cssClass becomes a style class on the button, and command must name a command property on
    /// the ancestor UserControl's DataContext.
    /// </summary>
    private static Button ActionButton(string cssClass, string content, string command, string tip)
    {
        var button = new Button
        {
            Content = content,
            Padding = new Thickness(6, 2),
            FontSize = 11,
            BorderThickness = new Thickness(0)
        };
        button.Classes.Add(cssClass);
        // FindAncestor climbs to the nearest UserControl, so the path resolves on the view's
        // DataContext rather than on the row item that is the button's own DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + command)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // "." binds to the button's own DataContext, which is the row item the command should act
        // on.
        button.Bind(Button.CommandParameterProperty, new Binding("."));
        ToolTip.SetTip(button, tip);
        return button;
    }
}
