using System;

namespace ElraTro.Desktop.Core.Hotkeys;

/// <summary>Wiring for the manager; everything optional so a tab/page can take only what it has.</summary>
public class HotkeyManagerOptions
{
    /// <summary>
    /// Each delegate may stay null, so the manager has to cope with any of them missing.
    /// </summary>
    public Func<long>? Now { get; set; }
    public Func<string>? GetLocationKey { get; set; }
    /// <summary>True while the manager should stand down for the given key.</summary>
    public Func<KeyLike, bool>? IsBlocked { get; set; }
}
