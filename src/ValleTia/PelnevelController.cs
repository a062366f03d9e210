/*
 * Exposes one POST endpoint that turns a JSON request body into a stitched image and streams it
 * back as PNG.
 */
using selviren;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace ValleTia;

[ApiController]
[Route("api/image")]
public sealed class PelnevelController : ControllerBase
{
    private readonly selviren.ValleTia _stitcher;

    public PelnevelController(selviren.ValleTia stitcher) => _stitcher = stitcher;

    [HttpPost("generate")]
    [Produces("image/png")]
    public async Task<IActionResult> Generate([FromBody] GenerateRequest payload, CancellationToken ct)
    {
		string filePath = await _stitcher.CreateImageAsync(payload, ct);
		
		// DeleteOnClose removes the temporary file from CreateImageAsync once the response stream
		// is disposed, so each generated file lasts only for its response.
		return File(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose), "image/png");
    }
}
