using System.Text.Json;

namespace ElraTro.Desktop.Core.Settings;

/// <summary>
/// The clerk-chosen values that may be exported to other computers: column picks and
/// widths, POS choices, saved printer picks. Everything else in the settings file is
/// computer behaviour and never leaves the PC it was set up on.
/// </summary>
public static class SharedClientSettings
{
    /// <summary>Key prefixes clerk customisations live under.</summary>
    private static readonly string[] SharedPrefixes =
        ["ItemColumns.", "elratro.columns.", "pos."];

    /// <summary>Exact-match extras: the toolbar mode and the Home Quick tab - both ordinary
    ///  clerk choices.</summary>
    private static readonly string[] SharedKeys = ["ToolbarExpanded", "HomeQuickExpanded"];

    /// <summary>Per-computer derivatives of a shared value (a printer's running copy counter),
    ///  excluded after the prefix match.</summary>
    private static readonly string[] PerPcSuffixes = [".counter"];

    /// <summary>True for a clerk customisation that belongs in Export Settings.</summary>
    public static bool IsShareable(string key)
        => (SharedKeys.Contains(key, StringComparer.Ordinal) || SharedPrefixes.Any(p => key.StartsWith(p, StringComparison.Ordinal)))
           && !PerPcSuffixes.Any(s => key.EndsWith(s, StringComparison.Ordinal));

    /// <summary>Saved printer picks are stored under keys ending ".printer", valued with the
    ///  printer name.</summary>
    public static bool IsPrinterSetting(string key) => key.EndsWith(".printer", StringComparison.Ordinal);

    /// <summary>
    /// Protected keys never match the shareable prefixes, so the sealed connection string is never
    /// exported.
    /// </summary>
    public static string Export(LocalSettingsStore settings)
        => JsonSerializer.Serialize(settings.Snapshot(IsShareable));

    public static int Apply(ISettingsStore settings, string? json, Func<string, bool> printerExists)
        => Apply(settings, json, name => printerExists(name) ? name : null);

    /// <summary>Adopt shared values for keys this PC has not set itself - an existing local
    ///  choice always wins. resolvePrinter maps a saved printer's name to the name of the
    ///  matching printer here, null when the printer is not attached here at all.</summary>
    public static int Apply(ISettingsStore settings, string? json, Func<string, string?> resolvePrinter)
    {
        if (string.IsNullOrWhiteSpace(json)) return 0;
        Dictionary<string, JsonElement>? feed;
        try { feed = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json); }
        catch (JsonException) { return 0; }
        if (feed is null) return 0;
        var applied = 0;
        foreach (var kv in feed)
        {
            // Keys that are already set locally are skipped, so importing never overwrites this
            // PC's choices.
            if (!IsShareable(kv.Key) || settings.Has(kv.Key)) continue;
            if (kv.Value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) continue;
            if (IsPrinterSetting(kv.Key))
            {
                if (kv.Value.ValueKind != JsonValueKind.String) continue;
                // A printer that is missing here is skipped, so this PC keeps its own default.
                var name = resolvePrinter(kv.Value.GetString() ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(name)) { settings.Set(kv.Key, name); applied++; }
            }
            else { settings.Set(kv.Key, kv.Value.Clone()); applied++; }
        }
        return applied;
    }
}
