/*
 * Decides whether a page carries the ballot title. The upper band is enlarged, OCRed as Russian
 * text and reduced to uppercase Cyrillic words. It is accepted only when one word lies within edit
 * distance 2 of the decision word and another lies within 2 of either owner-word form.
 */
using System.Text.RegularExpressions;
using OpenCvSharp;

namespace BallotRecognition.Splitting;

/// <summary>
/// Recognizes the top title by searching for the two-word phrase that survives OCR errors.
/// </summary>
internal sealed class BallotTitleReader(TesseractTextReader textReader)
{
    private static readonly Regex NonLetters = new("[^А-ЯЁ]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private readonly TesseractTextReader _textReader = textReader;

    public bool HasBallotTitle(Mat page, CancellationToken cancellationToken)
    {
        if (page.Empty()) throw new ArgumentException("Empty page image.", nameof(page));

        var left = (int)Math.Round(page.Width * 0.08);
        var top = (int)Math.Round(page.Height * 0.015);
        var right = (int)Math.Round(page.Width * 0.92);
        var bottom = (int)Math.Round(page.Height * 0.15);
        using var title = new Mat(page, new Rect(left, top, right - left, bottom - top));
        using var enlarged = new Mat();
        Cv2.Resize(title, enlarged, new OpenCvSharp.Size(), 1.5, 1.5, InterpolationFlags.Cubic);
        // Mode 6 treats the band as one block of text; the empty whitelist means the reader adds
        // no character restriction.
        var text = _textReader.Read(enlarged, "rus", 6, string.Empty, cancellationToken);
        // Each run of characters outside the Cyrillic capitals, digits and Latin letters included,
        // becomes one space.
        var normalized = NonLetters.Replace(text.ToUpperInvariant().Replace('Ё', 'Е'), " ");
        var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var hasDecisionWord = words.Any(word => IsSimilar(word, "РЕШЕНИЕ", 2));
        var hasOwnerWord = words.Any(word =>
            IsSimilar(word, "СОБСТВЕННИКА", 2) || IsSimilar(word, "СОБСТВЕННИКОВ", 2));
        return hasDecisionWord && hasOwnerWord;
    }

    private static bool IsSimilar(string value, string expected, int maxDistance)
    {
        // Lengths that differ by more than the limit cannot be within that edit distance, so the
        // table is skipped.
        if (Math.Abs(value.Length - expected.Length) > maxDistance) return false;

        // Two-row Levenshtein table: the first row is the cost of building each expected prefix
        // from an empty string.
        var previous = Enumerable.Range(0, expected.Length + 1).ToArray();
        var current = new int[expected.Length + 1];
        for (var textIndex = 1; textIndex <= value.Length; textIndex++)
        {
            current[0] = textIndex;
            for (var expectedIndex = 1; expectedIndex <= expected.Length; expectedIndex++)
            {
                var cost = value[textIndex - 1] == expected[expectedIndex - 1] ? 0 : 1;
                current[expectedIndex] = Math.Min(
                    Math.Min(current[expectedIndex - 1] + 1, previous[expectedIndex] + 1),
                    previous[expectedIndex - 1] + cost);
            }

            (previous, current) = (current, previous);
        }

        // After the final swap the last computed row is in previous; "РЕШЕНИ" against "РЕШЕНИЕ"
        // ends at 1 and is accepted.
        return previous[expected.Length] <= maxDistance;
    }
}
