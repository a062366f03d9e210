/*
 * Keeps decoded tile images in the shared memory cache, charging each entry one fixed size and
 * evicting entries that go unused for twenty minutes.
 */
using Microsoft.Extensions.Caching.Memory;
using NetVips;

namespace selviren;

/// <summary>
/// Thin wrapper over IMemoryCache that caches NetVips.Image objects.
/// </summary>
public class TileCache
{
    /// <summary>
    /// With the 128 MiB limit set at startup, this fixed charge lets about 86 tiles stay cached at
    /// once.
    /// </summary>
    private const long TileBytes = 1555200;
    private readonly IMemoryCache _cache;

    public TileCache(IMemoryCache cache) => _cache = cache;

    public Image? Get(string key)
        => _cache.TryGetValue(key, out Image? img) ? img : null;

    public void Set(string key, Image img)
        => _cache.Set(key, img,
            new MemoryCacheEntryOptions
            {
                Size = TileBytes,
                SlidingExpiration = TimeSpan.FromMinutes(20)
            });
}
