/*
 * Keeps the hotkey menus in the order they were registered. On a key press it searches them from
 * the newest back, runs the first item whose key matches, and marks the key handled.
 */
namespace ElraTro.Desktop.Core.Hotkeys;

/// <inheritdoc cref="IHotkeyMenuManager"/>
public class HotkeyMenuManager : IHotkeyMenuManager
{
    private readonly HotkeyManagerOptions _options;
    private readonly List<HotkeyMenu> _menus = new();

    public HotkeyMenuManager(HotkeyManagerOptions? options = null)
    {
        _options = options ?? new HotkeyManagerOptions();
    }

    public void Register(HotkeyMenu menu)
    {
        // Dropping the old entry before adding puts a re-registered menu at the end, so it counts
        // as the newest and wins key clashes.
        _menus.RemoveAll(m => m.Id == menu.Id);
        _menus.Add(menu);
    }

    public void HandleKeyDown(KeyLike key)
    {
        // A key already handled elsewhere, or one the options block, picks nothing.
        if (key.DefaultPrevented || _options.IsBlocked?.Invoke(key) == true) return;

        // The most recently registered menu wins when two offer the same key.
        for (var i = _menus.Count - 1; i >= 0; i--)
        {
            var item = _menus[i].GetItems?.Invoke()
                .FirstOrDefault(it => string.Equals(it.Key, key.Key, StringComparison.OrdinalIgnoreCase));
            if (item is null) continue;
            key.DefaultPrevented = true;
            item.OnSelect?.Invoke();
            return;
        }
    }
}
