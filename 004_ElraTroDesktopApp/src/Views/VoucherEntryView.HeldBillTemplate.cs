/*
 * Builds, in code, the rows of the held-bills list. Each row shows a bill's label and when it was
 * saved, plus buttons to bring it back or discard it. The buttons call view-model commands and
 * pass the row's own item as the parameter.
 */
using Avalonia.Controls;
using ElraTro.Desktop.App.ViewModels;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElraTro.Desktop.App.Views;

public partial class VoucherEntryView : UserControl
{
    /// <summary>
    /// Both template arguments are ignored. Each call builds a new row, and the item reaches the
    /// row later as its DataContext, through the bindings.
    /// </summary>
    private FuncDataTemplate<object> CreateHeldBillTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildHeldBillRow());

    private Control BuildHeldBillRow()
    {
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(4, 6, 4, 6)
        };
        // The border colour is set only when the resource exists. A resource that is not a brush
        // leaves it null.
        if (this.TryFindResource("Line", out var line))
            row.BorderBrush = line as IBrush;

        // Column 0 takes the leftover width, so a long label is cut with an ellipsis while the
        // buttons keep their natural size.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto")
        };
        row.Child = grid;

        var info = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(info);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Label"));
        info.Children.Add(title);

        var heldAt = new TextBlock { FontSize = 11 };
        // A bill saved at 14:30 on 5 March shows as "held 05-Mar 14:30".
        heldAt.Bind(TextBlock.TextProperty, new Binding("SavedAt") { StringFormat = "held {0:dd-MMM HH:mm}" });
        if (this.TryFindResource("InkMuted", out var muted))
            heldAt.Foreground = muted as IBrush;
        info.Children.Add(heldAt);

        var bringBack = new Button
        {
            Content = "↩ Bring back",
            Margin = new Thickness(8, 0, 6, 0)
        };
        Grid.SetColumn(bringBack, 1);
        bringBack.Classes.Add("primary");
        bringBack.Classes.Add("tool");
        bringBack.Bind(Button.CommandProperty, ViewModelCommand(nameof(VoucherEntryViewModel.ResumeHeldBillCommand)));
        // A pathless binding passes the row's DataContext, meaning the held bill itself, as the
        // command parameter.
        bringBack.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(bringBack);

        var discard = new Button
        {
            Content = "✕",
            Margin = new Thickness(0)
        };
        Grid.SetColumn(discard, 2);
        discard.Classes.Add("danger");
        discard.Classes.Add("tool");
        ToolTip.SetTip(discard, "Discard this held bill");
        discard.Bind(Button.CommandProperty, ViewModelCommand(nameof(VoucherEntryViewModel.DeleteHeldBillCommand)));
        discard.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(discard);

        return row;
    }

    /// <summary>
    /// The row's DataContext is the bill, so the command is read from the DataContext of the
    /// nearest UserControl ancestor.
    /// </summary>
    private static Binding ViewModelCommand(string command) =>
        new Binding("DataContext." + command)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };
}
