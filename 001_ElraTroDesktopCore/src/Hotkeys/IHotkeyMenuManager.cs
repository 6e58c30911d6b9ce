namespace ElraTro.Desktop.Core.Hotkeys;

/// <summary>Holds the registered hotkey menus and runs the item a pressed key picks.</summary>
public interface IHotkeyMenuManager
{
    /// <summary>Adds the menu, replacing one registered under the same Id.</summary>
    void Register(HotkeyMenu menu);

    /// <summary>Runs the item whose key was pressed and marks the key handled (DefaultPrevented).</summary>
    void HandleKeyDown(KeyLike key);
}
