namespace selviren;

/// <summary>
/// Body of POST /api/image/generate: plate rectangle (e.g. "C8:F17"),
/// crop offset and size as fractions (x, y) and the output scale.
/// </summary>
public class GenerateRequest
{
    public string Canvas_Rect { get; set; } = "";
    /// <summary>
    /// Defaults keep the arrays non-null when the JSON omits them.
    /// </summary>
    public double[] Crop_Offset { get; set; } = [];
    public double[] Crop_Size { get; set; } = [];
    public double Output_Scale { get; set; }
}
