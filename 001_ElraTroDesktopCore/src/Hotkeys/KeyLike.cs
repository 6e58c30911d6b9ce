namespace ElraTro.Desktop.Core.Hotkeys;

/// <summary>A key press as the hotkey manager sees it, whatever UI raised it.</summary>
public class KeyLike
{
    public string Key { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public bool ShiftKey { get; set; }
    /// <summary>Set by the manager when it handled the key.</summary>
    public bool DefaultPrevented { get; set; }
}
