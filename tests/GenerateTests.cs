/*
 * Exercises the image endpoint end to end and checks the returned PNGs pixel by pixel. The static
 * constructor writes every tile once, before any test runs. Post sends the request. Png also
 * requires a 200 response with an image/png body. The tests decode each mosaic with NetVips and
 * sample points through AssertTileAt. That works because Colour gives every row and column pair
 * its own colour. Invalid inputs are expected to return 500 with the offending field or message
 * text in the body.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using NetVips;
using Xunit;

namespace ValleTia.Tests;

/// <summary>
/// POST /api/image/generate through the program as Program.cs joins it, over 100×100 tiles of
/// distinct solid colours written at run time into ../tiles1705 of the test's working directory.
/// </summary>
public class GenerateTests : IClassFixture<WebApplicationFactory<Program>>
{
    private const int Tile = 100;
    private static readonly string[] Rows = ["B", "C", "D", "E", "F", "Z", "AA"];
    private static readonly double[] Whole = [1, 1], Origin = [0, 0];
    private readonly HttpClient _client;

    static GenerateTests()
    {
        // The path is relative to the working directory, and the folder is created if it is
        // absent. Tiles from an earlier run are overwritten.
        string dir = Directory.CreateDirectory(Path.GetFullPath("../tiles1705")).FullName;
        foreach (string row in Rows)
            for (int col = 1; col <= 4; col++)
                Image.Black(Tile, Tile).NewFromImage(Colour(row, col)).WriteToFile(Path.Combine(dir, $"{row}{col}.png"));
    }

    public GenerateTests(WebApplicationFactory<Program> factory) => _client = factory.CreateClient();

    /// <summary>
    /// The row index and the column drive separate bands, so all 28 tiles differ. For example, "AA"
    /// with column 4 gives index 6, which is [180, 200, 100].
    /// </summary>
    private static double[] Colour(string row, int col) => [Array.IndexOf(Rows, row) * 30, col * 50, 100];

    /// <summary>
    /// The anonymous object's field names are lower-case forms of GenerateRequest's property names.
    /// </summary>
    private Task<HttpResponseMessage> Post(string rect, double[] offset, double[] size, double scale)
        => _client.PostAsJsonAsync("/api/image/generate",
            new { canvas_rect = rect, crop_offset = offset, crop_size = size, output_scale = scale });

    private async Task<byte[]> Png(string rect, double[] offset, double[] size, double scale)
    {
        HttpResponseMessage response = await Post(rect, offset, size, scale);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("image/png", response.Content.Headers.ContentType?.MediaType);
        return await response.Content.ReadAsByteArrayAsync();
    }

    private static void AssertTileAt(Image image, int x, int y, string row, int col)
        => Assert.Equal(Colour(row, col), image.Getpoint(x, y));

    [Fact]
    public async Task Generate_JoinsTiles_RowsDownColumnsAcross_AndLeavesNoTempFile()
    {
        // Taking a snapshot first means only files created during this request count against the
        // no-leftover check.
        string[] before = Directory.GetFiles(Path.GetTempPath(), "mosaic-*.png");
        Image mosaic = Image.NewFromBuffer(await Png("B2:C4", Origin, Whole, 1));
        Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "mosaic-*.png").Except(before));

        // B2:C4 covers rows B and C and columns 2 to 4, so the mosaic is 3 tiles wide and 2 tiles
        // high.
        Assert.Equal((3 * Tile, 2 * Tile), (mosaic.Width, mosaic.Height));
        for (int row = 0; row < 2; row++)
            for (int col = 0; col < 3; col++)
                AssertTileAt(mosaic, col * Tile + Tile / 2, row * Tile + Tile / 2, Rows[row], col + 2);
    }

    /// <summary>
    /// The PNG bytes must match exactly, not just the decoded pixels.
    /// </summary>
    [Fact]
    public async Task Corners_InEitherOrderAndLowerCase_GiveTheSameMosaic()
        => Assert.Equal(await Png("B2:C4", Origin, Whole, 1), await Png("c4:b2", Origin, Whole, 1));

    [Fact]
    public async Task TwoLetterRow_LoadsItsTiles()
    {
        Image mosaic = Image.NewFromBuffer(await Png("Z1:AA2", Origin, Whole, 1));

        Assert.Equal((2 * Tile, 2 * Tile), (mosaic.Width, mosaic.Height));
        // Z is row 26 and AA is row 27, so AA's tile sits directly below Z's.
        AssertTileAt(mosaic, 0, 0, "Z", 1);
        AssertTileAt(mosaic, 0, Tile, "AA", 1);
    }

    [Fact]
    public async Task CropAndScale_GiveTheComputedSize_AlsoFromCachedTiles()
    {
        double[] fifth = [0.2, 0.2], half = [0.5, 0.5];
        // D1:E3 gives a 300×200 mosaic. A fifth of that is 60×40, and scale 0.5 halves it to
        // 30×20.
        byte[] first = await Png("D1:E3", Origin, fifth, 0.5);
        Image small = Image.NewFromBuffer(first);
        Assert.Equal((30, 20), (small.Width, small.Height));

        // Repeating the same request must return byte-identical output.
        Assert.Equal(first, await Png("D1:E3", Origin, fifth, 0.5));

        // 300×300 mosaic: offset 150, rest 150, crop 75 centred at 150 / 2 + 75 / 2 = 112, inside tile E2.
        Image overlap = Image.NewFromBuffer(await Png("D1:F3", half, half, 1));
        Assert.Equal((75, 75), (overlap.Width, overlap.Height));
        AssertTileAt(overlap, 0, 0, "E", 2);
    }

    [Theory]
    [InlineData("B2:C4", new[] { 0.0 }, new[] { 1.0, 1.0 }, 1.0, "Crop_Offset length")]
    [InlineData("B2:C4", new[] { 0.0, 0.0 }, new[] { 1.0, 1.5 }, 1.0, "Crop_Size")]
    [InlineData("B2:C4", new[] { 0.0, 0.0 }, new[] { 1.0, 1.0 }, 0.0, "Output_Scale")]
    [InlineData("B2:C4", new[] { 0.0, 0.0 }, new[] { 1.0, 1.0 }, 1.5, "Output_Scale")]
    [InlineData("2:C4", new[] { 0.0, 0.0 }, new[] { 1.0, 1.0 }, 1.0, "No row letters")]
    public async Task BadInput_EndsInAnErrorNamingIt(string rect, double[] offset, double[] size, double scale, string named)
    {
        HttpResponseMessage response = await Post(rect, offset, size, scale);

        // Scale 1 succeeds in the other tests, while both 0 and 1.5 are rejected here. "2:C4"
        // fails in PlateCoordinate.Parse.
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Contains(named, await response.Content.ReadAsStringAsync());
    }
}
