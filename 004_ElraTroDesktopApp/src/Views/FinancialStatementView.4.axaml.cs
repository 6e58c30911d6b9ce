/*
 * Picks theme brushes for financial statement items and builds the account line rows in code. The
 * static helpers map an item's state to a Theme brush: projection status, the sign of its change,
 * or a health or pill string of "ok", "warn" or "bad". The row template builds a fresh control
 * tree for each item, and every visual detail comes from bindings to that item's properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class FinancialStatementView : UserControl
{
    /// <summary>
    /// Projection wins over the sign of the change, so a projected line with Change -5 gets Info,
    /// not Danger. A change of zero gets TextMuted.
    /// </summary>
    public static IBrush? AccountLineForeground(TAccountLineItem? a) =>
        a is null ? null : a.IsProjected ? Theme.Info
        : a.Change > 0 ? Theme.Success
        : a.Change < 0 ? Theme.Danger : Theme.TextMuted;

    /// <summary>
    /// Health is compared as an exact, case-sensitive string, so "OK" or any other value falls
    /// through to TextMuted.
    /// </summary>
    public static IBrush? LoadingForeground(TLoadingInspectItem? i) =>
        i is null ? null : i.Health == "ok" ? Theme.Success
        : i.Health == "warn" ? Theme.Warning
        : i.Health == "bad" ? Theme.Danger : Theme.TextMuted;

    /// <summary>
    /// An unrecognised Pill value yields a null border brush rather than a fallback colour.
    /// </summary>
    public static IBrush? KpiPillBorder(KpiCell? k) =>
        k is null ? null : k.Pill == "ok"   ? Theme.Success
                         : k.Pill == "warn" ? Theme.Warning
                         : k.Pill == "bad"  ? Theme.Danger : null;

    /// <summary>
    /// Uses the same three keys as KpiPillBorder, written as a switch expression.
    /// </summary>
    public static IBrush? KpiPillBg(KpiCell? k) =>
        k is null ? null : k.Pill switch { "ok" => Theme.SuccessBg, "warn" => Theme.WarningBg, "bad" => Theme.DangerBg, _ => null };

    public static IBrush? KpiPillFg(KpiCell? k) =>
        k is null ? null : k.Pill == "ok" ? Theme.Success : Theme.Warning;

    /// <summary>
    /// These three take the health string directly, and each has its own fallback: TextSecondary
    /// for the foreground, null for the background and BorderSubtle for the border.
    /// </summary>
    public static IBrush? HealthFg(string h) =>
        h == "ok" ? Theme.Success : h == "warn" ? Theme.Warning : h == "bad" ? Theme.Danger : Theme.TextSecondary;

    public static IBrush? HealthBg(string h) =>
        h == "ok" ? Theme.SuccessBg : h == "warn" ? Theme.WarningBg : h == "bad" ? Theme.DangerBg : null;

    public static IBrush? HealthBorder(string h) =>
        h == "ok" ? Theme.Success : h == "warn" ? Theme.Warning : h == "bad" ? Theme.Danger : Theme.BorderSubtle;

    /// <summary>
    /// The builder ignores both the item and the name scope arguments, because the row reads
    /// everything through bindings to its data context.
    /// </summary>
    private static IDataTemplate CreateAccountLineTemplate() =>
        new FuncDataTemplate<TAccountLineItem>((_, _) => BuildAccountLineRow());

    private static IDataTemplate CreateAccountLineDetailTemplate() =>
        new FuncDataTemplate<TAccountLineItem>((_, _) => BuildAccountLineDetail());

    private static Control BuildAccountLineRow()
    {
        // The star column gives the label the remaining width and the Auto column fits the amount.
        // The transparent background makes the whole row hit-testable, not only its text.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 3, 0, 3),
            Background = Brushes.Transparent
        };

        var labelStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        row.Children.Add(labelStack);

        // This empty panel indents the label through its bound Margin, so Indent must convert to a
        // Thickness.
        var indent = new Panel();
        indent.Bind(Layoutable.MarginProperty, new Binding("Indent"));
        labelStack.Children.Add(indent);

        var chevronHost = new Panel
        {
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center
        };
        chevronHost.Bind(Visual.IsVisibleProperty, new Binding("HasChildren"));
        labelStack.Children.Add(chevronHost);

        // Points right, for a collapsed node.
        var collapsedChevron = new Path { Data = Geometry.Parse("M 1,1 L 4.5,4.5 L 1,8") };
        collapsedChevron.Classes.Add("rChev");
        collapsedChevron.Bind(Visual.IsVisibleProperty, new Binding("IsCollapsed"));
        chevronHost.Children.Add(collapsedChevron);

        // Points down, for an expanded node. Only the item's IsCollapsed and IsExpanded values
        // keep the two chevrons from showing together.
        var expandedChevron = new Path { Data = Geometry.Parse("M 1,1 L 4.5,4.5 L 8,1") };
        expandedChevron.Classes.Add("rChev");
        expandedChevron.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        chevronHost.Children.Add(expandedChevron);

        // Ellipsis trimming only takes effect because the star column caps the label's width.
        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(TextBlock.FontWeightProperty, new Binding("FontWeight"));
        label.Bind(TextBlock.FontStyleProperty, new Binding("FontStyle"));
        label.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
        label.Bind(TextBlock.ForegroundProperty, new Binding("LabelBrush"));
        labelStack.Children.Add(label);

        var amount = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0)
        };
        Grid.SetColumn(amount, 1);
        amount.Bind(TextBlock.TextProperty, new Binding("AmountText"));
        // The amount shares the label's font bindings, so only the two foreground brushes differ
        // within a row.
        amount.Bind(TextBlock.FontWeightProperty, new Binding("FontWeight"));
        amount.Bind(TextBlock.FontStyleProperty, new Binding("FontStyle"));
        amount.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
        amount.Bind(TextBlock.ForegroundProperty, new Binding("AmountBrush"));
        row.Children.Add(amount);

        return row;
    }
}
