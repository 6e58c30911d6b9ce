/*
 * Builds the item views for the two report-configuration lists in code. A report's card comes from
 * BuildReportCard without reading its item. A GP / P&L head's view is a card of stacked controls
 * whose bindings carry only a path, so they resolve against the DataContext the list gives each
 * item rather than the item argument. The nested MappingRow builds the account-group and ledger
 * rows alike, differing only in the paths, chip panel and chip template passed in.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

/// <summary>The item views of the two report-configuration lists.</summary>
public partial class ReportConfigurationView
{
    /// <summary>One report's card (its header, actions, parameters and status).</summary>
    private static Control CreateReportItemView(ReportConfigItemViewModel? item) => BuildReportCard();

    /// <summary>
    /// One GP / P&amp;L head: its name and section, how it is calculated, and - when it can be
    /// configured - the account groups and ledgers mapped to it, a note, and save / reset.
    /// </summary>
    private static Control CreateGpPlHeadItemView(GpPlHeadItemViewModel? item)
    {
        var panel = new StackPanel { Spacing = 6 };

        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // nameof keeps each binding path in step with the view model's property names.
        title.Children.Add(new TextBlock { FontWeight = FontWeight.SemiBold, [!TextBlock.TextProperty] = new Binding(nameof(GpPlHeadItemViewModel.DisplayName)) });
        var badge = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center, [!TextBlock.TextProperty] = new Binding(nameof(GpPlHeadItemViewModel.SectionBadgeLabel)) };
        SetResource(badge, TextBlock.ForegroundProperty, "InkMuted");
        title.Children.Add(badge);
        panel.Children.Add(title);

        panel.Children.Add(new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding(nameof(GpPlHeadItemViewModel.CalculationLogicNote)) });
        // Hidden when HasDefaultMappingNote is false.
        panel.Children.Add(new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding(nameof(GpPlHeadItemViewModel.DefaultMappingNote)),
            [!Visual.IsVisibleProperty] = new Binding(nameof(GpPlHeadItemViewModel.HasDefaultMappingNote)),
        });

        // The whole editor, with its mapping rows, note and buttons, is hidden for heads that are
        // not configurable.
        var editor = new StackPanel { Spacing = 6, [!Visual.IsVisibleProperty] = new Binding(nameof(GpPlHeadItemViewModel.IsConfigurable)) };
        // Each mapping row pairs a picker of the available items with an Add button, and lists the
        // mapped items as chips.
        editor.Children.Add(MappingRow("Account groups", nameof(GpPlHeadItemViewModel.AvailableAccountGroups), nameof(GpPlHeadItemViewModel.SelectedAccountGroup),
            "AddAccountGroupCommand", nameof(GpPlHeadItemViewModel.MappedAccountGroups), PrimaryKeyChipPanel, PrimaryKeyChipTemplate));
        editor.Children.Add(MappingRow("Ledgers", nameof(GpPlHeadItemViewModel.AvailableLedgers), nameof(GpPlHeadItemViewModel.SelectedLedger),
            "AddLedgerCommand", nameof(GpPlHeadItemViewModel.MappedLedgers), SecondaryKeyChipPanel, SecondaryKeyChipTemplate));
        editor.Children.Add(new TextBox { Watermark = "Note", [!TextBox.TextProperty] = new Binding(nameof(GpPlHeadItemViewModel.Note)) });

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // These command paths are plain strings, resolved by name only at run time, so they must
        // match the view model's command property names.
        var save = new Button { Content = "Save", [!Button.CommandProperty] = new Binding("SaveCommand") };
        save.Classes.Add("primary");
        var reset = new Button { Content = "Reset", [!Button.CommandProperty] = new Binding("ResetCommand") };
        reset.Classes.Add("secondary");
        buttons.Children.Add(save);
        buttons.Children.Add(reset);
        // The "Saved" text shows only while IsSaved is true.
        buttons.Children.Add(new TextBlock { Text = "Saved", VerticalAlignment = VerticalAlignment.Center, [!Visual.IsVisibleProperty] = new Binding(nameof(GpPlHeadItemViewModel.IsSaved)) });
        editor.Children.Add(buttons);
        editor.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding(nameof(GpPlHeadItemViewModel.ErrorMessage)),
            [!Visual.IsVisibleProperty] = new Binding(nameof(GpPlHeadItemViewModel.ErrorMessage)) { Converter = ObjectConverters.IsNotNull },
        });
        panel.Children.Add(editor);

        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12),
            Margin = new Thickness(0, 0, 0, 10),
            Child = panel,
        };
        card.Classes.Add("panel");
        // Background, border and the badge's colour come from named resources through SetResource,
        // not fixed brushes.
        SetResource(card, Border.BackgroundProperty, "Surface");
        SetResource(card, Border.BorderBrushProperty, "Line");
        return card;

        // A static local function: it captures nothing from CreateGpPlHeadItemView and gets
        // everything through its parameters.
        static Control MappingRow(string label, string items, string selected, string addCommand, string mapped,
            ITemplate<Panel?> chipsPanel, Avalonia.Controls.Templates.IDataTemplate chip)
        {
            var row = new StackPanel { Spacing = 4 };
            var pick = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // The fixed label width lines up the pickers of the two rows.
            pick.Children.Add(new TextBlock { Text = label, Width = 120, VerticalAlignment = VerticalAlignment.Center });
            pick.Children.Add(new ComboBox
            {
                Width = 260,
                [!ItemsControl.ItemsSourceProperty] = new Binding(items),
                [!SelectingItemsControl.SelectedItemProperty] = new Binding(selected) { Mode = BindingMode.TwoWay },
            });
            var add = new Button { Content = "Add", [!Button.CommandProperty] = new Binding(addCommand) };
            add.Classes.Add("secondary");
            pick.Children.Add(add);
            row.Children.Add(pick);
            // The chips are bound to the mapped collection, laid out by the panel and template the
            // caller passed.
            row.Children.Add(new ItemsControl { ItemsPanel = chipsPanel, ItemTemplate = chip, [!ItemsControl.ItemsSourceProperty] = new Binding(mapped) });
            return row;
        }
    }
}
