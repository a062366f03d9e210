/*
 * Configures and runs the web host: starts libvips with three worker threads, binds JSON without
 * regard to property-name case, caps the memory cache by size, and registers one shared tile
 * cache, loader and stitcher.
 */
using selviren;

StartServer(args);

static void StartServer(string[] args)
{
    var builder = WebApplication.CreateBuilder(args);

    NetVips.NetVips.Init();
    NetVips.NetVips.Concurrency = 3;

    builder.Services.AddControllers().AddJsonOptions(options =>
    {
        options.JsonSerializerOptions.PropertyNameCaseInsensitive = true;
    });

    builder.Services.AddMemoryCache(o => o.SizeLimit = 128 * 1024 * 1024);
    // This path is resolved against the process working directory at startup, so the tile folder
    // depends on where the server is launched.
    var assetDir = Path.GetFullPath("../tiles1705");
    builder.Services.AddSingleton<TileCache>();
    builder.Services.AddSingleton<TileLoader>(provider => new TileLoader(provider.GetRequiredService<TileCache>(), assetDir));
    builder.Services.AddSingleton<selviren.ValleTia>();

    var app = builder.Build();
    app.MapControllers();
    app.Run();
}
