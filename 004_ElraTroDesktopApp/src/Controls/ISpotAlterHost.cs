using System.Windows.Input;

namespace ElraTro.Desktop.App.Controls;

/// <summary>
/// A screen that can alter the master (ledger or stock item) a picker is showing: Ctrl+Enter on
/// the picker runs SpotAlterCommand with the focused item.
/// </summary>
public interface ISpotAlterHost
{
    ICommand SpotAlterCommand { get; }

    /// <summary>Whether the item is a master this screen can alter.</summary>
    bool CanAlter(object? item);
}
