/*
 * Locates the hyphenated identifier in the top-right page corner. Otsu binarization and external
 * contours yield line-shaped boxes, which are sorted by closeness to a fixed horizontal position.
 * Each box is trimmed, enlarged and passed to Tesseract with a digits-and-hyphen whitelist. The
 * first OCR result that matches IdentifierPattern with two positive numbers becomes the returned
 * identifier, and null means no candidate produced one.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using OpenCvSharp;

namespace BallotRecognition.Splitting;

/// <summary>
/// Finds the two numbers linked by the hyphen in the upper-right area of the page.
/// </summary>
internal sealed class BallotIdentifierReader(TesseractTextReader textReader)
{
    /// <summary>
    /// Lookarounds keep either number from being part of a longer digit run.
    /// </summary>
    private static readonly Regex IdentifierPattern = new(
        @"(?<!\d)(?<ballot>\d{1,6})\s*-\s*(?<page>\d{1,4})(?!\d)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly TesseractTextReader _textReader = textReader;

    public string? Read(Mat page, CancellationToken cancellationToken)
    {
        if (page.Empty()) throw new ArgumentException("Empty page image.", nameof(page));

        var top = 0;
        var height = Math.Max(1, (int)Math.Round(page.Height * 0.1));

        // The search box covers the right 40 percent of the width and the top tenth of the height.
        var searchLeft = Math.Clamp((int)Math.Round(page.Width * 0.6), 0, page.Width - 1);
        var searchBox = new Rect(searchLeft, top, page.Width - searchLeft, height);
        using var search = new Mat(page, searchBox);
        using var grayscale = new Mat();
        Cv2.CvtColor(search, grayscale, ColorConversionCodes.BGR2GRAY);
        using var binary = new Mat();
        // Inverted Otsu makes dark ink white, which FindContours treats as foreground.
        Cv2.Threshold(grayscale, binary, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);
        Cv2.FindContours(
            binary,
            out var contours,
            out _,
            RetrievalModes.External,
            ContourApproximationModes.ApproxSimple);

        var candidates = contours.Select(Cv2.BoundingRect)
            .Where(box => box.Width >= page.Width * 0.08
                && box.Width <= page.Width * 0.25
                && box.Height >= page.Height * 0.008
                && box.Height <= page.Height * 0.04)
            .Where(box =>
            {
                var ratio = box.Width / (double)box.Height;
                return ratio >= 3 && ratio <= 15;
            })
            .OrderBy(box => Math.Abs((searchLeft + box.X + (box.Width / 2.0)) / page.Width - 0.885))
            .ThenBy(box => box.Y)
            .ToList();

        foreach (var box in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var inset = Math.Max(3, (int)Math.Round(box.Width * 0.015));
            var verticalInset = Math.Max(3, (int)Math.Round(box.Height * 0.1));
            // Boxes too small to keep any interior after their edges are trimmed are skipped.
            if (box.Width <= inset * 2 || box.Height <= verticalInset * 2) continue;
            var inner = new Rect(
                box.X + inset,
                box.Y + verticalInset,
                box.Width - inset * 2,
                box.Height - verticalInset * 2);
            using var identifier = new Mat(search, inner);
            using var scaled = new Mat();
            Cv2.Resize(identifier, scaled, new OpenCvSharp.Size(), 2, 2, InterpolationFlags.Cubic);
            // Page segmentation mode 7 reads the crop as a single text line.
            var text = _textReader.Read(scaled, "eng", 7, "0123456789-", cancellationToken);
            var match = IdentifierPattern.Match(text);
            if (!match.Success
                || !int.TryParse(
                    match.Groups["ballot"].Value,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var ballotNumber)
                || !int.TryParse(
                    match.Groups["page"].Value,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var pageNumber)
                || ballotNumber <= 0
                || pageNumber <= 0)
            {
                continue;
            }

            // Parsing through int drops leading zeros, so OCR text "007-01" yields КВ7-1.
            return $"КВ{ballotNumber}-{pageNumber}";
        }

        return null;
    }
}
