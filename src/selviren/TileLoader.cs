using System.Threading.Tasks;
using NetVips;
using static NetVips.Enums;

namespace selviren;

/// <summary>
/// Loads PNG tiles from the asset directory, caches the NetVips.Image object,
/// and returns it on demand.
/// </summary>
public class TileLoader
{
    private readonly TileCache _cache;
    private readonly string _assetDir;

    public TileLoader(TileCache cache, string assetDir)
    {
        _cache = cache;
        _assetDir = assetDir;
    }

    public async Task<Image> LoadAsync(string name, CancellationToken ct)
    {
        // Check and load are not atomic. Concurrent misses for one name each decode the file, and
        // the last Set wins.
        Image? hit = _cache.Get(name);
        if (hit is not null) return hit;

        // CopyMemory fully decodes the file, so the cached image can be read many times. A
        // sequential-access image allows only one read. The token only cancels before the task
        // starts.
        Image image = await Task.Run(() =>
        {
            // access: Access.Sequential avoids reading all rows into RAM eagerly.
            return Image.NewFromFile(Path.Combine(_assetDir, name + ".png"),
                                     access: Access.Sequential).CopyMemory();
        }, ct);

        _cache.Set(name, image);
        return image;
    }
}
