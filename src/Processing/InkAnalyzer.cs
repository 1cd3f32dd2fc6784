/*
 * Turns one BGR region into ink statistics. A single pass computes each pixel's luma, a brightness
 * histogram, a fixed-threshold dark count and a blue-ink mask. The histogram median then sets an
 * adaptive dark threshold for a second pass over the stored luma values.
 * FindLargestConnectedStroke measures the biggest 8-connected blob in both the blue mask and the
 * adaptive-dark mask, and everything is returned as one InkMetrics whose fractions are taken over
 * the full pixel count.
 */
using BallotRecognition.Models;
using OpenCvSharp;

namespace BallotRecognition.Processing;

/// <summary>
/// Calculates heuristic color and density metrics for one region.
/// </summary>
internal static class InkAnalyzer
{
    public static InkMetrics Analyze(Mat image)
    {
        // An empty region returns default metrics, which also keeps the fraction divisions below
        // from dividing by zero.
        if (image.Empty()) return new InkMetrics();

        var width = image.Width;
        var height = image.Height;
        var darkPixels = 0;
        var bluePixels = 0;
        var adaptiveDarkPixels = 0;
        var histogram = new int[256];
        var luma = new byte[height, width];
        var bluePixelMap = new bool[height, width];

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Vec3b is read in OpenCV's blue, green, red channel order, so Item0 is blue.
                var pixel = image.At<Vec3b>(y, x);
                int blue = pixel.Item0, green = pixel.Item1, red = pixel.Item2;
                // Standard luma weights; each value is kept in the luma array so the adaptive pass
                // does not recompute it.
                var value = Math.Clamp((int)Math.Round(0.114 * blue + 0.587 * green + 0.299 * red), 0, 255);
                luma[y, x] = (byte)value;
                histogram[value]++;
                if (value < 165) darkPixels++;
                // Blue ink must exceed red by more than 12 and green by more than 3, with red
                // below 220 and blue above 45; for example (B150, G120, R100) counts, while a
                // near-gray (B200, G198, R180) fails the green margin.
                if (blue - red > 12 && blue - green > 3 && red < 220 && blue > 45)
                {
                    bluePixels++;
                    bluePixelMap[y, x] = true;
                }
            }
        }

        var total = width * height;
        // This finds the median brightness. With 9 pixels, halfway is 5.
        var halfway = (total + 1) / 2;
        var cumulative = 0;
        var medianBrightness = 255;
        for (var value = 0; value < histogram.Length; value++)
        {
            cumulative += histogram[value];
            if (cumulative >= halfway)
            {
                medianBrightness = value;
                break;
            }
        }

        // The adaptive cutoff sits 40 below the median but stays within 170..210: a median of 240
        // gives 200, 255 gives 210 and 180 gives 170.
        var threshold = Math.Clamp(medianBrightness - 40, 170, 210);
        var adaptiveDarkPixelMap = new bool[height, width];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (luma[y, x] < threshold)
                {
                    adaptiveDarkPixels++;
                    adaptiveDarkPixelMap[y, x] = true;
                }
            }
        }

        var largestBlueStroke = FindLargestConnectedStroke(bluePixelMap);
        var largestDarkStroke = FindLargestConnectedStroke(adaptiveDarkPixelMap);
        return new InkMetrics
        {
            DarkFraction = Math.Round(darkPixels / (double)total, 5),
            BluePixels = bluePixels,
            BlueFraction = Math.Round(bluePixels / (double)total, 5),
            LargestBlueStrokePixels = largestBlueStroke.Pixels,
            LargestBlueStrokeWidth = largestBlueStroke.Width,
            LargestBlueStrokeHeight = largestBlueStroke.Height,
            AdaptiveDarkPixels = adaptiveDarkPixels,
            AdaptiveDarkFraction = Math.Round(adaptiveDarkPixels / (double)total, 5),
            LargestDarkStrokePixels = largestDarkStroke.Pixels,
            LargestDarkStrokeWidth = largestDarkStroke.Width,
            LargestDarkStrokeHeight = largestDarkStroke.Height
        };
    }

    /// <summary>
    /// Breadth-first search over 8-connected true cells; returns the pixel count and bounding-box
    /// size of the component with the most pixels, or zeros when the mask has no true cell.
    /// </summary>
    private static (int Pixels, int Width, int Height) FindLargestConnectedStroke(bool[,] mask)
    {
        var height = mask.GetLength(0);
        var width = mask.GetLength(1);
        var visited = new bool[height, width];
        var queue = new Queue<(int X, int Y)>();
        var bestPixels = 0;
        var bestWidth = 0;
        var bestHeight = 0;

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (!mask[y, x] || visited[y, x]) continue;

                // Cells are marked visited when queued, so each one is enqueued and counted
                // exactly once; the queue ends empty and is reused for the next component.
                visited[y, x] = true;
                queue.Enqueue((x, y));
                var pixels = 0;
                int minX = x, maxX = x, minY = y, maxY = y;
                while (queue.Count > 0)
                {
                    var point = queue.Dequeue();
                    pixels++;
                    minX = Math.Min(minX, point.X);
                    maxX = Math.Max(maxX, point.X);
                    minY = Math.Min(minY, point.Y);
                    maxY = Math.Max(maxY, point.Y);
                    for (var dy = -1; dy <= 1; dy++)
                    {
                        for (var dx = -1; dx <= 1; dx++)
                        {
                            var nx = point.X + dx;
                            var ny = point.Y + dy;
                            if ((dx == 0 && dy == 0) || nx < 0 || ny < 0 || nx >= width || ny >= height
                                || !mask[ny, nx] || visited[ny, nx])
                            {
                                continue;
                            }

                            visited[ny, nx] = true;
                            queue.Enqueue((nx, ny));
                        }
                    }
                }

                // The strict comparison keeps the first-found component on ties.
                if (pixels <= bestPixels) continue;
                bestPixels = pixels;
                bestWidth = maxX - minX + 1;
                bestHeight = maxY - minY + 1;
            }
        }

        return (bestPixels, bestWidth, bestHeight);
    }
}
