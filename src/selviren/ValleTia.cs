/*
 * Builds one PNG from a rectangular block of plate tiles. It parses the two corner labels and
 * loads each tile through the loader, downscaling it when needed. It then joins the tiles row by
 * row into a mosaic, crops it by fractional offset and size, and writes the result to a uniquely
 * named temporary file. The caller receives that path and must remove the file.
 */
using System.Text;
using System.Threading.Tasks;
using NetVips;
using static NetVips.Enums;

namespace selviren;

/// <summary>
/// Input: plate rectangle (e.g. “C8:F17”) plus crop and scale settings.
/// Output: path of a temporary PNG file.
/// </summary>
public class ValleTia
{
    private readonly TileLoader _loader;

    public ValleTia(TileLoader loader) => _loader = loader;

    public async Task<string> CreateImageAsync(GenerateRequest req, CancellationToken ct)
    {
        var (rowMin, colMin, rows, cols) = ParseCanvas(req.Canvas_Rect);
        Validate(req.Crop_Offset, nameof(req.Crop_Offset));
        Validate(req.Crop_Size, nameof(req.Crop_Size));
        double scale = req.Output_Scale;
        // The scale must lie in (0, 1], so tiles are never enlarged, and a scale of exactly 1
        // skips resizing.
        if (scale is <= 0 or > 1) throw new ArgumentOutOfRangeException(nameof(req.Output_Scale));

        var tiles = new List<Image>(rows * cols);
        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < cols; col++)
            {
                // Tiles are added row-major, which matches Arrayjoin's across-count layout; for
                // example, rowMin 3 and colMin 8 give id "C8".
                string id = $"{RowName(rowMin + row)}{(colMin + col)}";

                Image tile = await _loader.LoadAsync(id, ct);
                if (scale < 1.0) tile = tile.Resize(scale);
                tiles.Add(tile);
            }
        }

        Image mosaic = Image.Arrayjoin(tiles.ToArray(), across: cols);

        int offsetX = (int)Math.Truncate(req.Crop_Offset[0] * mosaic.Width);
        int offsetY = (int)Math.Truncate(req.Crop_Offset[1] * mosaic.Height);
        int restWidth = mosaic.Width - offsetX;
        int restHeight = mosaic.Height - offsetY;
        // Math.Max keeps at least one pixel when a size fraction is zero.
        int cropWidth = Math.Max(1, (int)Math.Truncate(req.Crop_Size[0] * restWidth));
        int cropHeight = Math.Max(1, (int)Math.Truncate(req.Crop_Size[1] * restHeight));

        // Worked example: width 1000, offset 0.2 and size 0.5 give offsetX 200, restWidth 800,
        // cropWidth 400 and cropX 100 + 200 = 300.
        int cropX = (int)Math.Truncate(offsetX / 2.0 + (restWidth - cropWidth) / 2.0);
        int cropY = (int)Math.Truncate(offsetY / 2.0 + (restHeight - cropHeight) / 2.0);

        Image cropped = mosaic.Crop(cropX, cropY, cropWidth, cropHeight);
        
		string filePath = Path.Combine(Path.GetTempPath(), $"mosaic-{Guid.NewGuid():N}.png");
		
		// Write to file
		cropped.WriteToFile(filePath);

		return filePath;
    }

    // ----------------------------------------------------------------------------------------
    //  Helpers
    // ----------------------------------------------------------------------------------------

    /// <summary>Converts "C8:F17" → min‑max coordinates</summary>
    private static (int rowMin, int colMin, int rows, int cols) ParseCanvas(string rect)
    {
        // Corners may come in either order because the min and max are taken below.
        var tokens = rect.ToUpperInvariant().Split(':', StringSplitOptions.RemoveEmptyEntries);
        var first = PlateCoordinate.Parse(tokens[0]);   // e.g. “B8”
        var second = PlateCoordinate.Parse(tokens[1]);
        int rowMin = Math.Min(first.Row, second.Row);
        int rowMax = Math.Max(first.Row, second.Row);
        int colMin = Math.Min(first.Col, second.Col);
        int colMax = Math.Max(first.Col, second.Col);
        return (rowMin, colMin, rowMax - rowMin + 1, colMax - colMin + 1);
    }

    private static void Validate(double[] arr, string name)
    {
        if (arr is null || arr.Length < 2) throw new ArgumentException($"{name} length");
        // Every element is range-checked, including any beyond the two that are used.
        if (arr.Any(x => x < 0 || x > 1)) throw new ArgumentOutOfRangeException(name);
    }

    /// <summary>1‑based index → letters (A..Z, AA..)</summary>
    private static string RowName(int row)
    {
        var sb = new StringBuilder();
        while (row > 0)
        {
            // Decrementing first gives base-26 letters with no zero digit: 26 gives Z, and 27
            // becomes 26, which is A, then 26/26 = 1, which is another A, giving "AA".
            row--;
            sb.Insert(0, (char)('A' + row % 26));
            row /= 26;
        }
        return sb.ToString();
    }
}
