/*
 * Builds the chip templates for the report configuration view. Each of two key lists gets a
 * horizontal wrap panel and a data template that draws an item as a rounded, coloured border
 * holding its name and a remove button. The button calls a command found on the nearest
 * ItemsControl ancestor's DataContext, passing the item itself. Brushes are looked up by key in
 * application resources. A designer grid row type is also defined, whose font weight follows its
 * Strong flag.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class ReportConfigurationView : UserControl
{
    /// <summary>
    /// The primary and secondary sets differ only in brush keys and the remove command's name.
    /// </summary>
    internal static readonly ITemplate<Panel?> PrimaryKeyChipPanel = CreateChipPanel();

    internal static readonly IDataTemplate PrimaryKeyChipTemplate =
        CreateKeyChipTemplate("BrandBlueSoft", "BrandBlueDeep", "RemoveAccountGroupCommand");

    internal static readonly ITemplate<Panel?> SecondaryKeyChipPanel = CreateChipPanel();

    internal static readonly IDataTemplate SecondaryKeyChipTemplate =
        CreateKeyChipTemplate("BrandTealSoft", "Ink", "RemoveLedgerCommand");

    private static ITemplate<Panel?> CreateChipPanel() =>
        new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });

    private static IDataTemplate CreateKeyChipTemplate(string backgroundKey, string foregroundKey, string removeCommand) =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var label = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = FindBrush(foregroundKey)
            };
            // The template accepts any object, but text appears only when the item exposes a Name
            // property.
            label.Bind(TextBlock.TextProperty, new Binding("Name"));

            var remove = new Button
            {
                Padding = new Thickness(2, 0, 2, 0),
                Content = "✕",
                Foreground = FindBrush("Danger")
            };
            remove.Classes.Add("ghost");
            // The chip's own DataContext is the item, so the binding climbs to the ItemsControl to
            // reach the view-model command named by removeCommand.
            remove.Bind(Button.CommandProperty, new Binding($"DataContext.{removeCommand}")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // An empty Binding passes the chip's item, telling the command which entry to remove.
            remove.Bind(Button.CommandParameterProperty, new Binding());

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };
            content.Children.Add(label);
            content.Children.Add(remove);

            return new Border
            {
                Background = FindBrush(backgroundKey),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 0, 6, 6),
                Child = content
            };
        });

    /// <summary>
    /// Yields null when no application is running or the resource is missing or not a brush.
    /// </summary>
    private static IBrush? FindBrush(string key) =>
        Application.Current?.FindResource(key) as IBrush;
}

public sealed class DesignerReportGridRow
{
    public string Label { get; init; } = string.Empty;
    public string[] Cells { get; init; } = Array.Empty<string>();
    public bool Strong { get; init; }

    /// <summary>
    /// Strong rows render bold; all others normal.
    /// </summary>
    public FontWeight Weight => Strong ? FontWeight.Bold : FontWeight.Normal;
}
