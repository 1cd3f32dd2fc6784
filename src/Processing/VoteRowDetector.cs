/*
 * Finds the voting rows on a scanned ballot page, each made of three side-by-side rectangular
 * cells, and returns them top to bottom. Detect binarizes the page once and looks for cell
 * outlines among its contours. It then runs a second pass over the same binary image that rebuilds
 * cells from pairs of short horizontal lines. Both passes group candidate cells into rows with the
 * same three-box checks. Rows from the second pass are added only where the contour pass found no
 * row at that height.
 */
using BallotRecognition.Models;
using OpenCvSharp;

namespace BallotRecognition.Processing;

internal static class VoteRowDetector
{
    /// <summary>
    /// Expects a three-channel BGR image, because it is converted with BGR2GRAY.
    /// </summary>
    public static IReadOnlyList<DetectedVoteRow> Detect(Mat image)
    {
        using var gray = new Mat();
        using var binary = new Mat();

        Cv2.CvtColor(image, gray, ColorConversionCodes.BGR2GRAY);
        // The inverted Otsu threshold makes ink and printed lines white (nonzero) on black.
        // FindContours and the morphology in the recovery pass rely on that.
        Cv2.Threshold(gray, binary, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);

        Cv2.FindContours(
            binary,
            out var contours,
            out _,
            RetrievalModes.List,
            ContourApproximationModes.ApproxSimple);

        var boxes = new List<Rect>();

        foreach (var contour in contours)
        {
            // A cell frame drawn as a thick line gives both an outer and an inner contour in List
            // mode. The filters and the duplicate merge below keep only one box per frame.
            var rectangle = Cv2.BoundingRect(contour);

            // All limits are fractions of the page size. On a 2480-pixel-wide page, a cell must be
            // between about 174 and 310 pixels wide.
            var isReasonableWidth =
                rectangle.Width > image.Width * 0.070 &&
                rectangle.Width < image.Width * 0.125;

            var isReasonableHeight =
                rectangle.Height > image.Height * 0.018 &&
                rectangle.Height < image.Height * 0.040;

            var widthHeightRatio = (double)rectangle.Width / rectangle.Height;

            var isReasonableRatio =
                widthHeightRatio > 1.75 &&
                widthHeightRatio < 3.55;

            var isNotNearTopOrBottom =
                rectangle.Y > image.Height * 0.020 &&
                rectangle.Y < image.Height * 0.96;

            if (!isReasonableWidth ||
                !isReasonableHeight ||
                !isReasonableRatio ||
                !isNotNearTopOrBottom)
            {
                continue;
            }

            // Both offsets are measured against the image width. Boxes within 0.9% of it in X and
            // Y are treated as the same cell, and the one with the larger area is kept.
            var duplicateIndex = boxes.FindIndex(existing =>
                Math.Abs(existing.X - rectangle.X) < image.Width * 0.009 &&
                Math.Abs(existing.Y - rectangle.Y) < image.Width * 0.009);

            if (duplicateIndex == -1)
            {
                boxes.Add(rectangle);
            }
            else
            {
                var existing = boxes[duplicateIndex];

                if (rectangle.Width * rectangle.Height >
                    existing.Width * existing.Height)
                {
                    boxes[duplicateIndex] = rectangle;
                }
            }
        }

        var rows = GroupIntoVoteRows(boxes)
            .Select(row => CreateRow(row, RowDetectionMethod.Contour))
            .ToList();

        // Picks up rows whose cell outlines broke into open contours and so failed the box filters
        // above. The tolerance of 1.5% of page height on the row centers stops a row from being
        // counted twice.
        foreach (var voteRow in RecoverVoteRowsFromHorizontalLines(binary))
        {
            var centerY = GetCenterY(voteRow);

            var alreadyCovered = rows.Any(row =>
                Math.Abs(row.CenterY - centerY) < image.Height * 0.015);

            if (!alreadyCovered)
            {
                rows.Add(CreateRow(
                    voteRow,
                    RowDetectionMethod.ReconstructedFromHorizontalLines));
            }
        }

        // Recovered rows are appended after the contour rows, so this sort restores the
        // top-to-bottom order.
        rows.Sort((left, right) => left.CenterY.CompareTo(right.CenterY));
        return rows;
    }

    /// <summary>
    /// Boxes are taken in order of vertical center. Each joins the first cluster whose fixed center
    /// lies within 55% of the box's own height.
    /// </summary>
    private static List<Rect[]> GroupIntoVoteRows(List<Rect> boxes)
    {
        var clusters = new List<RowCluster>();

        foreach (var box in boxes.OrderBy(rectangle => rectangle.Y + rectangle.Height / 2.0)
                                 .ThenBy(rectangle => rectangle.X))
        {
            var center = box.Y + box.Height / 2.0;

            var cluster = clusters.FirstOrDefault(existing =>
                Math.Abs(existing.CenterY - center) < box.Height * 0.55);

            if (cluster == null)
            {
                cluster = new RowCluster { CenterY = center };
                clusters.Add(cluster);
            }

            cluster.Boxes.Add(box);
        }

        var rows = new List<Rect[]>();

        foreach (var cluster in clusters)
        {
            var orderedBoxes = cluster.Boxes.OrderBy(box => box.X).ToArray();

            // A valid row has exactly three boxes. Clusters with more or fewer boxes are dropped,
            // not split.
            if (orderedBoxes.Length != 3)
            {
                continue;
            }

            var minimumWidth = orderedBoxes.Min(box => box.Width);
            var maximumWidth = orderedBoxes.Max(box => box.Width);

            if (maximumWidth / (double)minimumWidth > 1.25)
            {
                continue;
            }

            // Negative or near-zero gaps mean overlapping or touching boxes. Such rows fail the
            // first test, which covers 7% of the narrowest width. For the second test, gaps of 30
            // and 45 give a ratio of 1.5 and pass, while 30 and 50 give 1.67 and fail.
            double firstGap = orderedBoxes[1].X - orderedBoxes[0].Right;
            double secondGap = orderedBoxes[2].X - orderedBoxes[1].Right;

            if (Math.Min(firstGap, secondGap) < minimumWidth * 0.07 ||
                Math.Max(firstGap, secondGap) / Math.Min(firstGap, secondGap) > 1.6)
            {
                continue;
            }

            rows.Add(orderedBoxes);
        }

        return rows.OrderBy(GetCenterY).ToList();
    }

    /// <summary>
    /// Morphological opening keeps only runs at least horizontalLineWidth long and 2 pixels tall.
    /// On a 2480-pixel-wide page that is round(81.84) = 82, and on small pages the floor of 22
    /// applies.
    /// </summary>
    private static List<Rect[]> RecoverVoteRowsFromHorizontalLines(Mat binary)
    {
        var horizontalLineWidth = Math.Max(
            22,
            (int)Math.Round(binary.Width * 0.033));

        using var structuringElement = Cv2.GetStructuringElement(
            MorphShapes.Rect,
            new Size(horizontalLineWidth, 2));

        using var horizontalLines = new Mat();

        Cv2.MorphologyEx(
            binary,
            horizontalLines,
            MorphTypes.Open,
            structuringElement);

        Cv2.FindContours(
            horizontalLines,
            out var contours,
            out _,
            RetrievalModes.List,
            ContourApproximationModes.ApproxSimple);

        // Keeps thin segments about as wide as one cell, within the same vertical band as the
        // contour pass. They are sorted by Y so the inner loop can stop early.
        var lineBoxes = contours
            .Select(Cv2.BoundingRect)
            .Where(rectangle =>
                rectangle.Width > binary.Width * 0.064 &&
                rectangle.Width < binary.Width * 0.130 &&
                rectangle.Height < binary.Height * 0.006 &&
                rectangle.Y > binary.Height * 0.020 &&
                rectangle.Y < binary.Height * 0.960)
            .OrderBy(rectangle => rectangle.Y)
            .ToList();

        var candidatePanels = new List<Rect>();

        for (var index = 0; index < lineBoxes.Count; index++)
        {
            var upper = lineBoxes[index];

            var belowCandidates = new List<Rect>();

            for (var lowerIndex = index + 1; lowerIndex < lineBoxes.Count; lowerIndex++)
            {
                var lower = lineBoxes[lowerIndex];
                var verticalDistance = lower.Y - upper.Y;

                // Because the lines are sorted by Y, every later line is also too far below, so
                // breaking ends the scan.
                if (verticalDistance > binary.Height * 0.042)
                {
                    break;
                }

                // A matching bottom edge lies between 1.4% and 4.2% of the page height below the
                // upper line. It must start within 0.9% of the width in X and differ in width by
                // no more than the stated ratios.
                var alignedHorizontalLine =
                    verticalDistance > binary.Height * 0.014 &&
                    Math.Abs(lower.X - upper.X) < binary.Width * 0.009 &&
                    (double)lower.Width / upper.Width > 0.80 &&
                    (double)lower.Width / upper.Width < 1.24;

                if (alignedHorizontalLine)
                {
                    belowCandidates.Add(lower);
                }
            }

            if (belowCandidates.Count == 0)
            {
                continue;
            }

            var bottom = belowCandidates.OrderBy(box => box.Y).First();

            // The nearest aligned line below becomes the bottom edge. The panel takes the smaller
            // X and the narrower width of the two lines.
            candidatePanels.Add(new Rect(
                Math.Min(upper.X, bottom.X),
                upper.Y,
                Math.Min(upper.Width, bottom.Width),
                bottom.Bottom - upper.Y));
        }

        var clusters = new List<RowCluster>();

        foreach (var box in candidatePanels.OrderBy(rectangle => rectangle.Y + rectangle.Height / 2.0))
        {
            var centerY = box.Y + box.Height / 2.0;

            // The tolerance here is 35% of the panel height, tighter than the 55% used for contour
            // boxes. Panels starting within 1% of the width in X of a box already in the cluster
            // are ignored. This leaves the first one, in center order, to stand for that cell.
            var cluster = clusters.FirstOrDefault(existing =>
                Math.Abs(existing.CenterY - centerY) < box.Height * 0.35);

            if (cluster == null)
            {
                cluster = new RowCluster { CenterY = centerY };
                clusters.Add(cluster);
            }

            var sameXAsExistingBox = cluster.Boxes.Any(existing =>
                Math.Abs(existing.X - box.X) <= binary.Width * 0.010);

            if (!sameXAsExistingBox)
            {
                cluster.Boxes.Add(box);
            }
        }

        var rows = new List<Rect[]>();

        foreach (var cluster in clusters)
        {
            var orderedBoxes = cluster.Boxes.OrderBy(box => box.X).ToArray();

            if (orderedBoxes.Length != 3)
            {
                continue;
            }

            var minimumWidth = orderedBoxes.Min(box => box.Width);
            var maximumWidth = orderedBoxes.Max(box => box.Width);

            if (maximumWidth / (double)minimumWidth > 1.25)
            {
                continue;
            }

            double firstGap = orderedBoxes[1].X - orderedBoxes[0].Right;
            double secondGap = orderedBoxes[2].X - orderedBoxes[1].Right;

            var gapsAreIncomplete =
                Math.Min(firstGap, secondGap) < minimumWidth * 0.07 ||
                Math.Max(firstGap, secondGap) / Math.Min(firstGap, secondGap) > 1.6;

            if (gapsAreIncomplete)
            {
                continue;
            }

            // These rows come out in cluster order, not sorted. Detect sorts the combined list
            // afterwards.
            rows.Add(orderedBoxes);
        }

        return rows;
    }

    /// <summary>
    /// The boxes must already be ordered by X, so the leftmost, middle and rightmost cells become
    /// For, Against and Abstained.
    /// </summary>
    private static DetectedVoteRow CreateRow(
        IReadOnlyList<Rect> boxes,
        RowDetectionMethod detectionMethod)
    {
        return new DetectedVoteRow(
            boxes[0],
            boxes[1],
            boxes[2],
            detectionMethod);
    }

    /// <summary>
    /// Averages the three vertical centers, the same formula as DetectedVoteRow.CenterY, so rows
    /// and raw box triples compare consistently in Detect.
    /// </summary>
    private static double GetCenterY(IReadOnlyList<Rect> boxes)
    {
        return boxes.Average(box => box.Y + box.Height / 2.0);
    }

    private sealed class RowCluster
    {
        /// <summary>
        /// Set once from the first box that opens the cluster and never updated. Later boxes are
        /// compared with that first center, not with a running mean.
        /// </summary>
        public double CenterY { get; init; }

        public List<Rect> Boxes { get; } = [];
    }
}
