using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElraTro.Desktop.SyncCenter.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// One margin shared by the list-line templates keeps their spacing equal.
    /// </summary>
    private static readonly Thickness LineMargin = new(0, 2, 0, 2);

    /// <summary>
    /// These templates are static properties so markup can reference them without an instance.
    /// </summary>
    public static FuncDataTemplate<object> SelectableLineTemplate { get; } = new((_, _) => new SelectableTextBlock
    {
        [!TextBlock.TextProperty] = new Binding(),
        TextWrapping = TextWrapping.Wrap,
        FontSize = 13,
        Margin = LineMargin
    });

    public static FuncDataTemplate<object> LineTemplate { get; } = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding(),
        TextWrapping = TextWrapping.Wrap,
        Margin = LineMargin
    });

    public static FuncDataTemplate<object> WarningBulletTemplate { get; } = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding { StringFormat = "• {0}" },
        TextWrapping = TextWrapping.Wrap,
        Margin = LineMargin,
        Foreground = new SolidColorBrush(Color.Parse("#92400E"))
    });

    /// <summary>
    /// Items must expose Message; BadgeTemplate likewise needs Label and a brush-typed Foreground.
    /// </summary>
    public static FuncDataTemplate<object> MessageTemplate { get; } = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Message"),
        TextWrapping = TextWrapping.Wrap
    });

    public static FuncDataTemplate<object> CodeLineTemplate { get; } = new((_, _) => new SelectableTextBlock
    {
        [!TextBlock.TextProperty] = new Binding(),
        TextWrapping = TextWrapping.Wrap,
        Margin = LineMargin,
        FontFamily = new FontFamily("Consolas,Menlo,monospace"),
        FontSize = 12
    });

    public static FuncDataTemplate<object> BadgeTemplate { get; } = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Label"),
        [!TextBlock.ForegroundProperty] = new Binding("Foreground"),
        FontWeight = FontWeight.SemiBold,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(6, 0, 6, 0)
    });

    public static FuncDataTemplate<object> ErrorBulletTemplate { get; } = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding { StringFormat = "• {0}" },
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Color.Parse("#991B1B"))
    });
}
