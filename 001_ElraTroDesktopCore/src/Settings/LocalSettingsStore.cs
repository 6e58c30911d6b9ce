/*
 * Keeps per-machine settings in an in-memory dictionary that is loaded once from a JSON file and
 * rewritten in full after each Set or Remove. Values read from disk stay as JsonElement clones
 * until Get turns them into the requested type through TryConvert, while values passed to Set are
 * stored as given. Keys listed in ProtectedKeys are sealed with DPAPI under a prefix when saved
 * and unsealed when loaded. A value that cannot be sealed is written as it is.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElraTro.Desktop.Core.Settings;

/// <summary>
/// Local settings store: one JSON file per machine (%LocalAppData%\BranoRel\settings.json)
/// holding per-machine UI state.
/// </summary>
public class LocalSettingsStore : ISettingsStore
{
    /// <summary>
    /// Load only unseals strings that start with this, so a protected key saved in the clear is
    /// read back as ordinary JSON.
    /// </summary>
    private const string ProtectedPrefix = "dpapi:";

    /// <summary>Settings that may hold a SQL-Server password - DPAPI-sealed at rest.</summary>
    public static readonly IReadOnlySet<string> ProtectedKeys = new HashSet<string>(StringComparer.Ordinal) { "ConnectionString" };

    /// <summary>
    /// Passed to both Protect and Unprotect; if it changes, previously sealed values no longer open
    /// and Load leaves them unset.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ElraTro.Settings.v1");

    private readonly string _filePath;
    /// <summary>
    /// Holds JsonElement clones from the file or the objects given to Set; null is never stored
    /// because Set removes the key instead.
    /// </summary>
    private readonly Dictionary<string, object?> _values = new();
    /// <summary>
    /// Save takes no lock of its own; it is only called from Set and Remove while this lock is
    /// held.
    /// </summary>
    private readonly object _lock = new();

    public LocalSettingsStore() : this(null) { }

    public LocalSettingsStore(string? filePath)
    {
        // With no path, the file sits in a folder under the user's local application data, and the
        // folder is created first.
        if (filePath is null)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BranoRel");
            Directory.CreateDirectory(folder);
            filePath = Path.Combine(folder, "settings.json");
        }
        _filePath = filePath;
        // Runs only here, so later edits to the file by another process are not seen.
        Load();
    }

    private void Load()
    {
        lock (_lock)
        {
            try
            {
                if (!File.Exists(_filePath)) return;
                // A failure here or later in the loop falls to the catch, which keeps any keys
                // added before it.
                var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(_filePath));
                if (dict is null) return;
                foreach (var kv in dict)
                {
                    if (ProtectedKeys.Contains(kv.Key) && kv.Value.ValueKind == JsonValueKind.String)
                    {
                        var raw = kv.Value.GetString() ?? string.Empty;
                        if (raw.StartsWith(ProtectedPrefix, StringComparison.Ordinal))
                        {
                            var unsealed = Unprotect(raw[ProtectedPrefix.Length..]);
                            if (unsealed is not null) _values[kv.Key] = unsealed;      // unreadable here: left unset
                            continue;
                        }
                    }
                    // Clone so the element stays usable after the parsed document is gone.
                    _values[kv.Key] = kv.Value.Clone();
                }
            }
            catch { /* corrupt settings file: start fresh */ }
        }
    }

    private void Save()
    {
        try
        {
            // Builds the on-disk form separately so that _values keeps protected values in clear
            // text.
            var shareable = new Dictionary<string, object?>(_values.Count, StringComparer.Ordinal);
            foreach (var kv in _values)
            {
                // Only strings can be sealed: a string set in code or a string element from the
                // file; anything else gives null and is written unchanged.
                var plain = ProtectedKeys.Contains(kv.Key)
                    ? kv.Value switch { string text => text, JsonElement el when el.ValueKind == JsonValueKind.String => el.GetString(), _ => null }
                    : null;
                var sealedValue = plain is null ? null : Protect(plain);
                shareable[kv.Key] = sealedValue is null ? kv.Value : ProtectedPrefix + sealedValue;
            }
            var json = JsonSerializer.Serialize(shareable, new JsonSerializerOptions { WriteIndented = true });
            // Writing to a side file and then moving it over the target means a failed write
            // leaves the previous file intact.
            var tmp = _filePath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, _filePath, true);
        }
        catch { /* non-fatal */ }
    }

    /// <summary>DPAPI (CurrentUser) seal of a protected value, so it does not sit in the file in
    ///  clear. Null when the protection is unavailable - the caller then keeps the value unsealed
    ///  rather than losing it.</summary>
    private static string? Protect(string plain)
    {
        // Off Windows, or for an empty string, the result is null, so the value is written without
        // sealing.
        if (!OperatingSystem.IsWindows() || plain.Length == 0) return null;
        try { return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser)); }
        catch { return null; }
    }

    private static string? Unprotect(string sealedValue)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(sealedValue), Entropy, DataProtectionScope.CurrentUser)); }
        catch { return null; }
    }

    public T? Get<T>(string key, T? defaultValue = default)
    {
        lock (_lock)
        {
            // A missing key and a failed conversion both return defaultValue.
            if (!_values.TryGetValue(key, out var raw) || raw is null) return defaultValue;
            return TryConvert<T>(raw, out var typed) ? typed : defaultValue;
        }
    }

    /// <summary>Convert a stored value (direct, JsonElement, or a raw string) to T, targeting the
    ///  underlying type when T is nullable.</summary>
    internal static bool TryConvert<T>(object raw, out T? typed)
    {
        typed = default;
        // For int? the target is int, so a stored 5 converts rather than failing.
        var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        try
        {
            switch (raw)
            {
                case T t: typed = t; return true;
                case JsonElement el:
                    if (el.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return false;
                    // A JSON string comes back unquoted; any other kind comes back as raw JSON
                    // text, so the number 42 becomes "42".
                    if (target == typeof(string)) { typed = (T?)(object?)(el.ValueKind == JsonValueKind.String ? el.GetString() : el.GetRawText()); return true; }
                    if (target == typeof(Guid) && el.ValueKind == JsonValueKind.String) { if (!Guid.TryParse(el.GetString(), out var g)) return false; typed = (T?)(object)g; return true; }
                    // A null result counts as failure, so Get falls back to defaultValue.
                    typed = JsonSerializer.Deserialize<T>(el); return typed is not null;
                default:
                    if (target == typeof(string)) { typed = (T?)(object?)(Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty); return true; }
                    if (target == typeof(Guid)) { if (!Guid.TryParse(raw.ToString(), out var g)) return false; typed = (T?)(object)g; return true; }
                    // Names are matched ignoring case; an unknown name throws and is caught as
                    // failure.
                    if (target.IsEnum) { typed = (T?)Enum.Parse(target, raw.ToString()!, ignoreCase: true); return true; }
                    // Uses invariant culture, so "1.5" converts to 1.5 on any machine culture.
                    typed = (T?)Convert.ChangeType(raw, target, CultureInfo.InvariantCulture); return true;
            }
        }
        catch { typed = default; return false; }
    }

    public void Set<T>(string key, T value)
    {
        lock (_lock)
        {
            // Setting null deletes the key, so Has reports false afterwards.
            if (value is null)
            {
                _values.Remove(key);
                Save();
                return;
            }
            _values[key] = value;
            Save();
        }
    }

    /// <summary>Export feed: the settings the filter selects, copied out under the store lock.</summary>
    public Dictionary<string, JsonElement> Snapshot(Func<string, bool> filter)
    {
        lock (_lock)
        {
            var snap = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var kv in _values)
                if (filter(kv.Key) && kv.Value is not null)
                    snap[kv.Key] = kv.Value is JsonElement el ? el.Clone() : JsonSerializer.SerializeToElement(kv.Value, kv.Value.GetType());
            return snap;
        }
    }

    public bool Has(string key) { lock (_lock) { return _values.ContainsKey(key); } }

    public void Remove(string key)
    {
        lock (_lock)
        {
            // Saves only when a key was actually removed, so removing an absent key does not
            // rewrite the file.
            if (_values.Remove(key)) Save();
        }
    }
}
