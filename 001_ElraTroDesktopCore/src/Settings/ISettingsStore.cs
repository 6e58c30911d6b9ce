namespace ElraTro.Desktop.Core.Settings;

/// <summary>
/// Per-machine key/value settings (see <see cref="LocalSettingsStore"/>).
/// </summary>
public interface ISettingsStore
{
    /// <summary>The stored value, or <paramref name="defaultValue"/> when the key is missing or does not convert.</summary>
    T? Get<T>(string key, T? defaultValue = default);

    /// <summary>Stores the value; null removes the key.</summary>
    void Set<T>(string key, T value);

    bool Has(string key);

    void Remove(string key);
}
