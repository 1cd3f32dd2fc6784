using BallotRecognition.Models;

namespace BallotRecognition.Processing;

internal static class VoteClassifier
{
    /// <summary>
    /// The argument order fixes the meaning of the indexes: 0 for, 1 against, 2 abstained.
    /// </summary>
    public static VoteClassification Classify(InkMetrics forCell, InkMetrics againstCell, InkMetrics abstainedCell)
    {
        var cells = new[] { forCell, againstCell, abstainedCell };
        var darkValues = cells.Select(cell => cell.DarkFraction).ToArray();
        var blueValues = cells.Select(cell => cell.BlueFraction).ToArray();
        var adaptiveValues = cells.Select(cell => cell.AdaptiveDarkFraction).ToArray();
        var distinctMarks = cells
            .Select((cell, index) => new { Cell = cell, Index = index })
            .Where(item => IsDistinctMark(item.Cell))
            .Select(item => item.Index)
            .ToArray();

        // Two or more cells that each pass a mark test are reported together, before any
        // single-winner rule is tried.
        if (distinctMarks.Length >= 2)
        {
            return new VoteClassification(VoteDecision.MultipleMarks, distinctMarks);
        }

        var sortedDark = darkValues.OrderByDescending(value => value).ToArray();
        var bestDarkIndex = Array.IndexOf(darkValues, darkValues.Max());
        // Sorted descending, this is the second largest value; if two cells tie for the top it
        // equals the best, so the ratio test cannot pass.
        var secondDark = sortedDark.Skip(1).First();

        // The strongest dark cell must be both meaningful and clearly stronger
        // than the second cell. This prevents shadows, print noise or a mistakenly
        // tilted neighboring table from selecting the wrong vote.
        if (darkValues[bestDarkIndex] > 0.012 && darkValues[bestDarkIndex] > 3.0 * secondDark + 0.002)
        {
            return CreateSelectedVote(bestDarkIndex);
        }

        var sortedBlue = blueValues.OrderByDescending(value => value).ToArray();
        var bestBlueIndex = Array.IndexOf(blueValues, blueValues.Max());
        var secondBlue = sortedBlue.Skip(1).First();

        if (blueValues[bestBlueIndex] > 0.012 && blueValues[bestBlueIndex] > 3.0 * secondBlue + 0.002)
        {
            return CreateSelectedVote(bestBlueIndex);
        }

        // Blue ballpoint ink can be bright and thin. The signature zone is
        // analyzed with a separate detector, so in the vote cell a blue stroke
        // only needs contrast against an empty cell.
        if (IsBlueStroke(cells[bestBlueIndex]) && blueValues[bestBlueIndex] > 3.0 * secondBlue + 0.002)
        {
            return CreateSelectedVote(bestBlueIndex);
        }

        // Pale blue/cream paper can make an empty table cell have a small but
        // real background delta from neighboring empty cells. Use it only when
        // every other detector is empty.
        var sortedAdaptive = adaptiveValues.OrderByDescending(value => value).ToArray();
        var bestAdaptiveIndex = Array.IndexOf(adaptiveValues, adaptiveValues.Max());
        var secondAdaptive = sortedAdaptive.Skip(1).First();

        if (cells[bestAdaptiveIndex].AdaptiveDarkFraction > 3.0 * secondAdaptive + 0.004
            && IsAdaptiveStroke(cells[bestAdaptiveIndex]))
        {
            return CreateSelectedVote(bestAdaptiveIndex);
        }

        // Only when all three measures stay under their floors is the row empty; any leftover
        // signal with no clear winner is ambiguous instead.
        if (darkValues.Max() <= 0.006 && blueValues.Max() <= 0.003 && adaptiveValues.Max() <= 0.010)
        {
            return new VoteClassification(VoteDecision.NotMarked, []);
        }

        return new VoteClassification(VoteDecision.Ambiguous, []);
    }

    private static bool IsDistinctMark(InkMetrics cell)
    {
        return cell.DarkFraction > 0.012 || cell.BlueFraction > 0.012 || IsAdaptiveStroke(cell) || IsBlueStroke(cell);
    }

    private static bool IsAdaptiveStroke(InkMetrics cell)
    {
        return cell.AdaptiveDarkFraction > 0.010
            && cell.LargestDarkStrokePixels >= Math.Max(30, (int)Math.Round(cell.AdaptiveDarkPixels * 0.16))
            && cell.LargestDarkStrokeWidth >= 5
            && cell.LargestDarkStrokeHeight >= 10;
    }

    private static bool IsBlueStroke(InkMetrics cell)
    {
        return cell.BlueFraction > 0.004
            && cell.BluePixels >= 14
            && cell.LargestBlueStrokePixels >= 12
            && cell.LargestBlueStrokeWidth >= 6
            && cell.LargestBlueStrokeHeight >= 3;
    }

    private static VoteClassification CreateSelectedVote(int cellIndex)
    {
        return new VoteClassification(GetSelectedVote(cellIndex), [cellIndex]);
    }

    private static VoteDecision GetSelectedVote(int cellIndex)
    {
        return cellIndex switch
        {
            0 => VoteDecision.For,
            1 => VoteDecision.Against,
            2 => VoteDecision.Abstained,
            _ => throw new ArgumentOutOfRangeException(nameof(cellIndex))
        };
    }
}
