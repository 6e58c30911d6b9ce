using System.Collections.Generic;
using System.Windows.Input;
using Avalonia.Input;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Noeud de menu declaratif : un header, optionnellement une commande, des enfants
/// (sous-menu) et un raccourci. Un header "-" produit un separateur.
/// </summary>
public sealed class MenuNode
{
    public MenuNode(string header)
    {
        Header = header;
    }

    /// <summary>Separateur horizontal.</summary>
    public static MenuNode Separator => new("-") { IsEnabled = false };

    public string Header { get; }

    public ICommand? Command { get; init; }

    public object? Parameter { get; init; }

    public KeyGesture? Gesture { get; init; }

    /// <summary>
    /// Null means a leaf entry with no submenu.
    /// </summary>
    public IReadOnlyList<MenuNode>? Items { get; init; }

    /// <summary>Infobulle.</summary>
    public string? Tip { get; init; }

    /// <summary>
    /// Enabled by default; only Separator turns it off.
    /// </summary>
    public bool IsEnabled { get; init; } = true;

    /// <summary>
    /// Null or empty text gives no shortcut; any other text goes to KeyGesture.Parse, which throws
    /// on a malformed gesture.
    /// </summary>
    public static KeyGesture? Keys(string gesture) =>
        string.IsNullOrEmpty(gesture) ? null : KeyGesture.Parse(gesture);
}
