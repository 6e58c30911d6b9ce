using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class CompanySettingsView : UserControl
{
    /// <summary>
    /// Items panel for the SQL placeholder catalog: placeholders wrap across lines.
    /// </summary>
    public static readonly FuncTemplate<Panel?> PlaceholderItemsPanel = new(() => new WrapPanel());

    /// <summary>
    /// One placeholder as a ghost button; clicking it inserts the placeholder
    /// through the view's InsertPlaceholderCommand.
    /// </summary>
    public static readonly FuncDataTemplate<object> PlaceholderItemTemplate = new((item, _) =>
    {
        // The monospace font keeps placeholder text legible as code.
        var button = new Button
        {
            FontFamily = new FontFamily("Consolas,monospace"),
            Margin = new Thickness(0, 0, 6, 6),
            Padding = new Thickness(6, 2, 6, 2),
        };
        button.Classes.Add("ghost");
        button.Bind(ContentControl.ContentProperty, new Binding("."));
        // FindAncestor walks up from the button to the nearest UserControl, because the button's
        // own DataContext is the placeholder item, not the view model; the command therefore comes
        // from whichever UserControl encloses the list first.
        button.Bind(Button.CommandProperty, new Binding("DataContext.InsertPlaceholderCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        });
        // The parameter is the item itself, the same value shown as content, so the command
        // receives exactly the placeholder that was clicked.
        button.Bind(Button.CommandParameterProperty, new Binding("."));
        return button;
    });

}
