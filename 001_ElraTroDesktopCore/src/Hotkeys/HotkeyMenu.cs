namespace ElraTro.Desktop.Core.Hotkeys;

/// <summary>A set of single-key choices a screen offers, e.g. the gateway's menu letters.</summary>
public class HotkeyMenu
{
    public string Id { get; set; } = string.Empty;
    /// <summary>Identifies the menu's current items; a changed signature means the items changed.</summary>
    public Func<string>? GetSignature { get; set; }
    public Func<IReadOnlyList<HotkeyMenuItem>>? GetItems { get; set; }
}

/// <summary>One choice of a <see cref="HotkeyMenu"/>: the key that picks it and what it does.</summary>
public class HotkeyMenuItem
{
    public string Key { get; set; } = string.Empty;
    public Action? OnSelect { get; set; }
}
