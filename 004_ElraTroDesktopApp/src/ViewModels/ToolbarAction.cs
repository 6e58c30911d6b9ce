using System.Windows.Input;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Bouton de la barre d'actions declarative : libelle, raccourci (affiche en
/// infobulle), icone et commande. <see cref="IsPrimary"/> signale l'action principale.
/// </summary>
public sealed record ToolbarAction(
    string Label,
    string Shortcut,
    string Icon,
    ICommand Command,
    bool IsPrimary = false)
{
    /// <summary>Infobulle : le libelle, suivi du raccourci s'il existe.</summary>
    public string Tip =>
        string.IsNullOrEmpty(Shortcut) ? Label : $"{Label}  ({Shortcut})";
}
