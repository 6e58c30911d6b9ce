using System.Collections.Concurrent;
using BranoRel.Application.Common.Interfaces;
using Microsoft.Extensions.Caching.Memory;

namespace BranoRel.Infrastructure.Services;

/// <summary>
/// <see cref="ICacheService"/> over the process's <see cref="IMemoryCache"/>. The keys written are
/// remembered so that <see cref="RemoveByPrefixAsync"/> can find them; a null expiry keeps the entry
/// until it is removed or evicted.
/// </summary>
public class MemoryCacheService : ICacheService
{
    private readonly IMemoryCache _cache;
    private readonly ConcurrentDictionary<string, byte> _keys = new(StringComparer.Ordinal);

    public MemoryCacheService(IMemoryCache cache) => _cache = cache;

    public Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default) =>
        Task.FromResult(_cache.TryGetValue(key, out T? value) ? value : default);

    public Task SetAsync<T>(string key, T value, TimeSpan? expiry = null, CancellationToken cancellationToken = default)
    {
        var options = new MemoryCacheEntryOptions();
        if (expiry is { } lifetime) options.AbsoluteExpirationRelativeToNow = lifetime;
        // An entry that expires or is evicted forgets its key too (a replaced one keeps it).
        options.RegisterPostEvictionCallback((k, _, reason, _) =>
        {
            if (reason != EvictionReason.Replaced) _keys.TryRemove((string)k, out _);
        });
        _keys[key] = 0;
        _cache.Set(key, value, options);
        return Task.CompletedTask;
    }

    public Task RemoveAsync(string key, CancellationToken cancellationToken = default)
    {
        _cache.Remove(key);
        _keys.TryRemove(key, out _);
        return Task.CompletedTask;
    }

    public Task RemoveByPrefixAsync(string prefix, CancellationToken cancellationToken = default)
    {
        foreach (var key in _keys.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)))
        {
            _cache.Remove(key);
            _keys.TryRemove(key, out _);
        }
        return Task.CompletedTask;
    }
}
