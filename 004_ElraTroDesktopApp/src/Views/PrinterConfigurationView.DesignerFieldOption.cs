using Avalonia.Controls;
using Avalonia.Data;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// View pour la configuration de l'imprimante de documents
/// </summary>
public partial class PrinterConfigurationView : UserControl
{
    private static TextBlock BuildFieldText()
    {
        var textBlock = new TextBlock();
        // The binding path is relative to the DataContext, so the text shows Name only when the
        // item bound here is a DesignerFieldOption.
        textBlock.Bind(TextBlock.TextProperty, new Binding(nameof(DesignerFieldOption.Name)));
        return textBlock;
    }
}

/// <summary>
/// Option de champ du Designer Visuel
/// </summary>
public sealed record DesignerFieldOption(
    string Key,
    string Name,
    string Group,
    BranoRel.Application.Features.Designer.Layouts.DesignerFieldDto Field)
{
    /// <summary>
    /// Lists that show an item without a template call ToString, so they display the Name.
    /// </summary>
    public override string ToString() => Name;
}
