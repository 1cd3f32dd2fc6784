/*
 * Decides whether a page is signed by looking at a fixed region near the lower left, given as
 * fractions of the page size. HasSignature crops and copies that region, whitens long printed
 * horizontal lines in the copy, and measures ink only from just below the region's top down to a
 * little past the detected line. A page counts as signed when either the blue-ink or the dark-ink
 * measurements show enough ink whose largest connected stroke is big enough in pixels, width and
 * height; the dark thresholds are the stricter ones.
 */
using OpenCvSharp;

namespace BallotRecognition.Processing;

internal static class SignatureDetector
{
    /// <summary>
    /// On a 2000x3000 page these give x=150, y=2769, width 320 and height 156.
    /// </summary>
    private const double SignatureLeft = 0.075;
    private const double SignatureTop = 0.923;
    private const double SignatureWidth = 0.16;
    private const double SignatureHeight = 0.052;

    public static bool HasSignature(Mat image)
    {
        if (image.Empty())
        {
            throw new ArgumentException("Empty page image.", nameof(image));
        }

        // Clamping keeps the crop inside the page and at least one pixel wide and tall, even on
        // tiny images.
        var normalized = Clamp(new Rect(
                (int)(image.Width * SignatureLeft),
                (int)(image.Height * SignatureTop),
                (int)(image.Width * SignatureWidth),
                (int)(image.Height * SignatureHeight)),
            image.Width,
            image.Height);

        using var rawZone = new Mat(image, normalized);
        // The sub-Mat shares pixels with the page, so the copy keeps the line whitening from
        // altering the caller's image.
        using var zone = rawZone.Clone();
        var printedLineY = RemovePrintedHorizontalLines(zone);
        // With a zone height of 156 the margin is round(7.8)=8 rows, capped so that at least one
        // row remains.
        var metricTopMargin = Math.Min(
            zone.Height - 1,
            Math.Max(0, (int)Math.Round(zone.Height * 0.05)));
        // Ink is counted to slightly past the line: a line at y=100 in a 156-row zone gives
        // 100+max(4,12)=112; without a line the whole zone height is used.
        var metricBottom = printedLineY is int lineY
            ? Math.Min(zone.Height, lineY + Math.Max(4, (int)Math.Round(zone.Height * 0.08)))
            : zone.Height;
        // Keeps the measured strip at least one row tall if the line lies above the top margin.
        metricBottom = Math.Max(metricTopMargin + 1, metricBottom);
        using var metricZone = new Mat(zone, new Rect(0, metricTopMargin, zone.Width, metricBottom - metricTopMargin));
        var metrics = InkAnalyzer.Analyze(metricZone);

        // The signature is a relatively large connected stroke. One or two small
        // specks must not count as a voter signature.
        var hasBlueSignature = metrics.BluePixels > 35
            && metrics.LargestBlueStrokePixels >= 20
            && metrics.LargestBlueStrokeWidth >= 10
            && metrics.LargestBlueStrokeHeight >= 4;

        var hasDarkSignature = metrics.AdaptiveDarkFraction > 0.004
            && metrics.LargestDarkStrokePixels >= 40
            && metrics.LargestDarkStrokeWidth >= 15
            && metrics.LargestDarkStrokeHeight >= 5;

        return hasBlueSignature || hasDarkSignature;
    }

    /// <summary>
    /// Returns the center Y of the widest qualifying line, or null, and whitens every detected
    /// line, including ones outside the search band.
    /// </summary>
    private static int? RemovePrintedHorizontalLines(Mat image)
    {
        using var grayscale = new Mat();
        using var ink = new Mat();
        Cv2.CvtColor(image, grayscale, ColorConversionCodes.BGR2GRAY);
        // Otsu picks the threshold, and the inverted result makes ink white so morphology and
        // contours act on the ink.
        Cv2.Threshold(grayscale, ink, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);

        // Opening with a one-row kernel at least 15 pixels or a quarter of the zone wide keeps
        // only horizontal runs at least that long.
        var kernelWidth = Math.Max(15, (int)Math.Round(image.Width * 0.25));
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(kernelWidth, 1));
        using var lines = new Mat();
        Cv2.MorphologyEx(ink, lines, MorphTypes.Open, kernel);

        // Only lines whose center lies between 20% and 75% of the zone height are chosen.
        var searchTop = (int)Math.Round(image.Height * 0.20);
        var searchBottom = (int)Math.Round(image.Height * 0.75);
        var minimumWidth = Math.Max(1, (int)Math.Round(image.Width * 0.25));
        int? selectedLineY = null;
        var selectedWidth = 0;
        using var contourInput = lines.Clone();
        Cv2.FindContours(contourInput, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

        foreach (var contour in contours)
        {
            var bounds = Cv2.BoundingRect(contour);
            var lineY = bounds.Y + bounds.Height / 2;
            // The strict width comparison keeps the first found of equally wide lines.
            if (lineY < searchTop
                || lineY >= searchBottom
                || bounds.Width < minimumWidth
                || bounds.Width <= selectedWidth)
            {
                continue;
            }

            selectedWidth = bounds.Width;
            selectedLineY = lineY;
        }

        // Remove the full detected line stroke, not only its cores. This prevents
        // a surviving anti-aliased outline from becoming a false signature.
        image.SetTo(new Scalar(255, 255, 255), lines);
        return selectedLineY;
    }

    private static Rect Clamp(Rect rectangle, int imageWidth, int imageHeight)
    {
        // X and Y stay inside the image, and right and bottom are at least one pixel past them.
        var x = Math.Clamp(rectangle.X, 0, imageWidth - 1);
        var y = Math.Clamp(rectangle.Y, 0, imageHeight - 1);
        var right = Math.Clamp(rectangle.Right, x + 1, imageWidth);
        var bottom = Math.Clamp(rectangle.Bottom, y + 1, imageHeight);

        return new Rect(x, y, right - x, bottom - y);
    }
}
