/*
 * Builds, in code rather than markup, the card that shows and edits one report's settings.
 * BuildReportCard places the pieces in a three-row, two-column grid: the header and the action
 * buttons share row 0, the parameter fields fill row 1, and the save status fills row 2. Each
 * builder sets its own grid row and column, so the order in which children are added does not
 * decide where they appear. Every binding is a bare property path resolved against the inherited
 * DataContext, so the card only shows data once a context with properties such as DisplayName and
 * SaveCommand is set. Colours are looked up by resource key rather than fixed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ElraTro.Desktop.App.Controls;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// Per-report configuration card.
/// </summary>
public partial class ReportConfigurationView : UserControl
{
    /// <summary>
    /// Static and stateless, so each call returns a new, independent card; what it shows depends
    /// only on the DataContext it inherits.
    /// </summary>
    private static Control BuildReportCard()
    {
        // The "*" first column takes the spare width for the header and parameters, while the
        // "Auto" second column shrinks to fit the buttons.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        grid.Children.Add(BuildHeader());
        grid.Children.Add(BuildActions());
        grid.Children.Add(BuildParameters());
        grid.Children.Add(BuildStatus());

        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(0, 0, 0, 12),
            Child = grid,
        };
        card.Classes.Add("panel");
        // Brushes come from resource lookups, so the card follows whatever "Surface" and "Line"
        // resolve to at its place in the tree.
        SetResource(card, Border.BackgroundProperty, "Surface");
        SetResource(card, Border.BorderBrushProperty, "Line");
        return card;
    }

    /// <summary>
    /// Stacks three lines: the title with its category badge, the default description, and the
    /// currently effective summary.
    /// </summary>
    private static Control BuildHeader()
    {
        var title = new TextBlock { FontWeight = FontWeight.Bold, FontSize = 14 };
        BindTo(title, TextBlock.TextProperty, "DisplayName");
        SetResource(title, TextBlock.ForegroundProperty, "Ink");

        var categoryText = new TextBlock { FontSize = 10.5 };
        BindTo(categoryText, TextBlock.TextProperty, "Category");
        SetResource(categoryText, TextBlock.ForegroundProperty, "InkMuted");

        var categoryBadge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 1),
            Child = categoryText,
        };
        SetResource(categoryBadge, Border.BackgroundProperty, "SurfaceSunken");

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        titleRow.Children.Add(title);
        titleRow.Children.Add(categoryBadge);

        var defaultText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        defaultText.Classes.Add("caption");
        // StringFormat wraps the bound value, so a DefaultDescription of "Last 90 days" shows as
        // "Default: Last 90 days".
        defaultText.Bind(TextBlock.TextProperty, new Binding("DefaultDescription") { StringFormat = "Default: {0}" });

        var effectiveLabel = new TextBlock
        {
            Text = "Currently effective:",
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        SetResource(effectiveLabel, TextBlock.ForegroundProperty, "InkSoft");

        var effectiveText = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold };
        BindTo(effectiveText, TextBlock.TextProperty, "CurrentConfiguredSummary");
        SetResource(effectiveText, TextBlock.ForegroundProperty, "BrandBlueDeep");

        var effectiveBadge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Child = effectiveText,
        };
        SetResource(effectiveBadge, Border.BackgroundProperty, "BrandBlueSoft");

        var effectiveRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 4, 0, 0),
        };
        effectiveRow.Children.Add(effectiveLabel);
        effectiveRow.Children.Add(effectiveBadge);

        var header = new StackPanel { Spacing = 3 };
        header.Children.Add(titleRow);
        header.Children.Add(defaultText);
        header.Children.Add(effectiveRow);
        // Row 0, column 0 puts the header beside the buttons, which take column 1 of the same row.
        Grid.SetRow(header, 0);
        Grid.SetColumn(header, 0);
        return header;
    }

    /// <summary>
    /// Both buttons reach their commands through the DataContext; VerticalAlignment Top keeps them
    /// level with the title when the header grows taller.
    /// </summary>
    private static Control BuildActions()
    {
        var save = new Button { Content = "Save", MinWidth = 75 };
        save.Classes.Add("primary");
        BindTo(save, Button.CommandProperty, "SaveCommand");
        // Save and Reset are disabled while IsSaving is true, so a second click cannot start another
        // save or reset while one is still running.
        save.Bind(InputElement.IsEnabledProperty, new Binding("IsSaving") { Converter = BoolConverters.Not });

        var reset = new Button { Content = "Reset" };
        reset.Classes.Add("ghost");
        BindTo(reset, Button.CommandProperty, "ResetToDefaultCommand");
        // Reset uses the same inverted IsSaving binding as Save, so both buttons turn on and off
        // together.
        reset.Bind(InputElement.IsEnabledProperty, new Binding("IsSaving") { Converter = BoolConverters.Not });

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Top,
        };
        actions.Children.Add(save);
        actions.Children.Add(reset);
        Grid.SetRow(actions, 0);
        Grid.SetColumn(actions, 1);
        return actions;
    }

    private static Control BuildParameters()
    {
        // A WrapPanel moves fields onto a new line when the card is too narrow, instead of cutting
        // them off.
        var parameters = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 12, 0, 0),
        };
        Grid.SetRow(parameters, 1);
        // Spanning both columns lets the fields use the width under the buttons as well.
        Grid.SetColumnSpan(parameters, 2);

        // Each field is shown only while its Has... flag is true, so a report lists only the
        // parameters it uses.
        parameters.Children.Add(ParameterField("Account Group:", "HasAccountGroup",
            GroupPicker("AvailableAccountGroups", "SelectedAccountGroup", 240)));
        parameters.Children.Add(ParameterField("Item Group:", "HasItemGroup",
            GroupPicker("AvailableItemGroups", "SelectedItemGroup", 220)));
        // The presets pass their value as a string, such as "90", the same form as the text bound
        // to DaysThresholdText, so the command receives the text to store rather than a number.
        parameters.Children.Add(ParameterField("Inactivity Days:", "HasDaysThreshold",
            NumberBox("DaysThresholdText", 80),
            Presets("SetDaysPresetCommand",
                ("30d", "30"), ("60d", "60"), ("90d", "90"), ("180d", "180"), ("365d", "365"))));
        parameters.Children.Add(ParameterField("Growth %:", "HasGrowthPercent",
            NumberBox("GrowthPercentText", 70),
            Presets("SetGrowthPresetCommand",
                ("+10%", "10"), ("+15%", "15"), ("+20%", "20"))));

        return parameters;
    }

    private static Control BuildStatus()
    {
        // The saved mark and the error text sit side by side; each has its own visibility binding,
        // so both can appear at once if the context sets both.
        var saved = new TextBlock
        {
            Text = "✓ Saved to database",
            FontWeight = FontWeight.SemiBold,
            FontSize = 11,
        };
        SetResource(saved, TextBlock.ForegroundProperty, "Money");
        BindTo(saved, Visual.IsVisibleProperty, "IsSaved");

        var error = new TextBlock { FontSize = 11 };
        BindTo(error, TextBlock.TextProperty, "ErrorMessage");
        SetResource(error, TextBlock.ForegroundProperty, "Danger");
        // Hidden when ErrorMessage is null or empty, so an empty message leaves no gap in the row.
        error.Bind(Visual.IsVisibleProperty, new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty });

        var status = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 6, 0, 0),
        };
        status.Children.Add(saved);
        status.Children.Add(error);
        Grid.SetRow(status, 2);
        Grid.SetColumnSpan(status, 2);
        return status;
    }

    /// <summary>
    /// Places a caption followed by any number of editors in one row. The visibleWhen path hides
    /// the whole row, caption and editors together.
    /// </summary>
    private static Control ParameterField(string label, string visibleWhen, params Control[] editors)
    {
        var field = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 16, 8),
        };
        // The path must point to a bool, because it is bound straight to IsVisible with no
        // converter.
        BindTo(field, Visual.IsVisibleProperty, visibleWhen);

        var caption = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        caption.Classes.Add("label");
        field.Children.Add(caption);

        // Editors keep the order they are passed in, so a number box given before its presets
        // appears to their left.
        foreach (var editor in editors)
            field.Children.Add(editor);

        return field;
    }

    /// <summary>
    /// Both the item list and the selection come from the DataContext; the width is fixed so the
    /// layout does not shift as the selected name changes.
    /// </summary>
    private static Control GroupPicker(string itemsPath, string selectedPath, double width)
    {
        var picker = new SearchComboBox { Width = width };
        BindTo(picker, SearchComboBox.ItemsSourceProperty, itemsPath);
        BindTo(picker, SearchComboBox.SelectedItemProperty, selectedPath);
        return picker;
    }

    private static Control NumberBox(string textPath, double width)
    {
        var box = new TextBox { Width = width };
        // The text binds to a string property, so the view does no number parsing; any text,
        // including a non-number, reaches the view model as typed.
        BindTo(box, TextBox.TextProperty, textPath);
        return box;
    }

    /// <summary>
    /// Every button shares the one command and differs only by CommandParameter. For example,
    /// "+15%" sends "15" to SetGrowthPresetCommand.
    /// </summary>
    private static Control Presets(string commandPath, params (string Content, string Parameter)[] presets)
    {
        // Each preset button is padded more tightly than a normal button so the row stays compact
        // beside the number box.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        foreach (var preset in presets)
        {
            var button = new Button
            {
                Padding = new Thickness(5, 2, 5, 2),
                Content = preset.Content,
                CommandParameter = preset.Parameter,
            };
            button.Classes.Add("ghost");
            // The command is bound, not set, so every button picks up the same command object from
            // the DataContext.
            BindTo(button, Button.CommandProperty, commandPath);
            row.Children.Add(button);
        }
        return row;
    }

    /// <summary>
    /// A Binding with only a path and no source resolves against the target's DataContext.
    /// </summary>
    private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path) =>
        target.Bind(property, new Binding(path));

    /// <summary>
    /// GetResourceObservable pushes a new value whenever the resource for this key changes, so the
    /// property follows, for example, a theme switch.
    /// </summary>
    private static void SetResource(StyledElement target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));
}
