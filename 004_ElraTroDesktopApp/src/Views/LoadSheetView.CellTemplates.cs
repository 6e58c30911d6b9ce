/*
 * Builds three cell templates for the load sheet view in code. Each template ignores its
 * parameters, builds new controls for every item, and wires them by bindings resolved against that
 * item's data context. The picked cell binds a centred check box to IsPicked, and the note
 * template shows the item itself as wrapped text in a bordered box. The line template spreads a
 * position badge, name and description, and quantity and unit across three grid columns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ElraTro.Desktop.App.Views;

public partial class LoadSheetView : UserControl
{
    /// <summary>
    /// The getter is expression-bodied, so each read returns a new template instance rather than a
    /// cached one.
    /// </summary>
    internal IDataTemplate PickedCellTemplate => new FuncDataTemplate<object>((_, _) =>
    {
        var checkBox = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsPicked"));
        return checkBox;
    });

    internal IDataTemplate NoteTemplate => new FuncDataTemplate<object>((_, _) =>
    {
        // The brush colours are ARGB literals with a fully opaque alpha byte.
        var text = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF92400E),
            TextWrapping = TextWrapping.Wrap
        };
        // A Binding with no path binds to the data context itself, so the note item is shown
        // directly.
        text.Bind(TextBlock.TextProperty, new Binding());

        return new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFFFFBEB),
            BorderBrush = new ImmutableSolidColorBrush(0xFFF59E0B),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 3, 6, 3),
            Margin = new Thickness(0, 2, 0, 0),
            Child = text
        };
    });

    internal IDataTemplate LineTemplate => new FuncDataTemplate<object>((_, _) =>
    {
        // The columns are a fixed 36-pixel badge slot, a star column taking the remaining width,
        // and an Auto column sized to the amounts.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("36,*,Auto")
        };

        var positionText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold
        };
        positionText.Bind(TextBlock.TextProperty, new Binding("Position"));

        // The as cast leaves Background null when the resource key is missing or is not a brush.
        // The 28-pixel badge fits inside the 36-pixel column.
        var badge = new Border
        {
            Background = this.FindResource("SurfaceSunken") as IBrush,
            CornerRadius = new CornerRadius(10),
            Width = 28,
            Height = 22,
            VerticalAlignment = VerticalAlignment.Center,
            Child = positionText
        };
        grid.Children.Add(badge);

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));

        var descriptionText = new TextBlock
        {
            Foreground = this.FindResource("InkMuted") as IBrush,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));

        var details = new StackPanel { Spacing = 1 };
        // Without SetColumn the panel would default to column 0 and overlap the badge.
        Grid.SetColumn(details, 1);
        details.Children.Add(nameText);
        details.Children.Add(descriptionText);
        grid.Children.Add(details);

        var quantityText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right
        };
        quantityText.Bind(TextBlock.TextProperty, new Binding("Quantity"));

        var unitText = new TextBlock
        {
            Foreground = this.FindResource("InkMuted") as IBrush,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        unitText.Bind(TextBlock.TextProperty, new Binding("Unit"));

        var amounts = new StackPanel
        {
            Spacing = 1,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Column 2 is Auto, so its width follows the wider of the quantity and unit texts.
        Grid.SetColumn(amounts, 2);
        amounts.Children.Add(quantityText);
        amounts.Children.Add(unitText);
        grid.Children.Add(amounts);

        return grid;
    });
}
