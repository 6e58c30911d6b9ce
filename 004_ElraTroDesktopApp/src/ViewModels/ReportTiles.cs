using CommunityToolkit.Mvvm.ComponentModel;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
///     One tile's bindable state — label + action.
/// </summary>
public record ReportTileItem(string Key, string Title, string Category, string Description, string Shortcut, System.Action LaunchAction);

/// <summary>
///     One step of a navigation breadcrumb — label + navigate action.
/// </summary>
public record BreadcrumbItem(string Label, System.Action NavigateAction)
{
    public CommunityToolkit.Mvvm.Input.IRelayCommand NavigateCommand { get; } = new CommunityToolkit.Mvvm.Input.RelayCommand(NavigateAction);
}

/// <summary>Report picker row — Definition + selection flag for the favourites checklist.</summary>
public partial class FavouriteChoice(ReportDefinition def, bool selected) : ObservableObject
{
    /// <summary>
    /// Generates the bindable IsSelected property, starting from the selected value passed in.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected = selected;

    public ReportDefinition Definition { get; } = def;

    /// <summary>
    /// Title and Category are read from Definition on every access and raise no change
    /// notifications.
    /// </summary>
    public string Title => Definition.Title;

    public string Category => Definition.Category;
}
