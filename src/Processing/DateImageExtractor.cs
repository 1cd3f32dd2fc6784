using OpenCvSharp;

namespace BallotRecognition.Processing;

/// <summary>
/// Extracts the date from the fixed lower-right position of a ballot page.
/// The post-check detects that date's blue ink, trims this same view to it, and keeps
/// the fixed crop when no suitable evidence is present.
/// </summary>
internal static class DateImageExtractor
{
    private const double DateLeft = 0.550;
    private const double DateTop = 0.918;
    private const double DateRight = 0.890;
    private const double DateBottom = 0.967;

    /// <summary>
    /// Creates a standalone image of the layout-defined date area.
    /// Any drawn region already present in <paramref name="image"/> is preserved as-is.
    /// </summary>
    public static Mat Extract(Mat image)
    {
        if (image.Empty())
            throw new ArgumentException("Empty page image.", nameof(image));

        // The fixed crop spans 55–89% of the width and 91.8–96.7% of the height, clamped inside
        // the image.
        var fixedRectangle = Clamp(new Rect(
            (int)Math.Round(image.Width * DateLeft),
            (int)Math.Round(image.Height * DateTop),
            (int)Math.Round(image.Width * (DateRight - DateLeft)),
            (int)Math.Round(image.Height * (DateBottom - DateTop))), image.Width, image.Height);

        int minX = fixedRectangle.Right, minY = fixedRectangle.Bottom,
            maxX = fixedRectangle.Left, maxY = fixedRectangle.Top;
        var pixels = 0;
        for (var y = fixedRectangle.Top; y < fixedRectangle.Bottom; y++)
            for (var x = fixedRectangle.Left; x < fixedRectangle.Right; x++)
            {
                var pixel = image.At<Vec3b>(y, x);
                int blue = pixel.Item0, green = pixel.Item1, red = pixel.Item2;
                // The same blue-ink test as in InkAnalyzer; it must stay in step with that one.
                if (blue - red <= 12 || blue - green <= 3 || red >= 220 || blue <= 45) continue;
                pixels++;
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
            }

        // Blue ink counts only with at least 25 pixels spanning 12×4 or more. The detected box is
        // padded by 9 px left and 10 px right, 7 px top and 8 px bottom, and may extend beyond the
        // fixed crop.
        var detected = pixels >= 25 && maxX - minX >= 12 && maxY - minY >= 4
            ? Clamp(new Rect(minX - 9, minY - 7, maxX - minX + 19, maxY - minY + 15), image.Width, image.Height)
            : fixedRectangle;
        using var crop = new Mat(image, detected);
        // Clone copies the pixels so the result does not depend on the page Mat.
        return crop.Clone();
    }

    /// <summary>
    /// At least one pixel is always kept in each dimension, even for a rectangle lying fully
    /// outside the image.
    /// </summary>
    private static Rect Clamp(Rect rectangle, int imageWidth, int imageHeight)
    {
        var left = Math.Clamp(rectangle.X, 0, imageWidth - 1);
        var top = Math.Clamp(rectangle.Y, 0, imageHeight - 1);
        var right = Math.Clamp(rectangle.Right, left + 1, imageWidth);
        var bottom = Math.Clamp(rectangle.Bottom, top + 1, imageHeight);
        return new Rect(left, top, right - left, bottom - top);
    }
}
