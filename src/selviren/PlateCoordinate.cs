namespace selviren;

/// <summary>
/// One plate cell such as "B8": the leading letters name the row, 1‑based
/// (A = 1 … Z = 26, AA = 27), the digits that follow name the column.
/// </summary>
public readonly record struct PlateCoordinate(int Row, int Col)
{
    /// <summary>Parses an upper‑case token: "AA12" → Row 27, Col 12.</summary>
    public static PlateCoordinate Parse(string token)
    {
        int i = 0, row = 0;
        // Only upper-case letters count, so a lower-case token throws below.
        while (i < token.Length && char.IsAsciiLetterUpper(token[i]))
            row = row * 26 + (token[i++] - 'A' + 1);
        if (i == 0) throw new FormatException($"No row letters in \"{token}\"");
        return new PlateCoordinate(row, int.Parse(token.AsSpan(i)));
    }
}
