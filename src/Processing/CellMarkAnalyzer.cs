using BallotRecognition.Models;
using OpenCvSharp;

namespace BallotRecognition.Processing;

/// <summary>
/// Analyzes only a central cell area, ignoring the drawn grid and header text.
/// </summary>
internal static class CellMarkAnalyzer
{
    public static InkMetrics Analyze(Mat image, Rect box)
    {
        // The inset is 15% of the cell height, but at least 4 pixels. A 40-pixel-high cell loses 6
        // pixels on each side.
        var inset = Math.Max(4, (int)Math.Round(box.Height * 0.15));
        var innerWidth = box.Width - inset * 2;
        var innerHeight = box.Height - inset * 2;
        // Cells too small to keep an interior report empty metrics rather than throwing.
        if (innerWidth <= 0 || innerHeight <= 0) return new InkMetrics();

        using var innerImage = new Mat(image, new Rect(box.X + inset, box.Y + inset, innerWidth, innerHeight));
        return InkAnalyzer.Analyze(innerImage);
    }
}
