/*
 * Assigns question numbers to detected vote rows by pairing each row with the OCR number markers
 * lying vertically between it and the row above it. Bind sorts rows and markers by vertical
 * center, gives each row the markers in that gap, turns each group into a numbered row with a
 * status, and returns markers no row claimed as orphans. MarkDuplicateNumbers then runs over the
 * results of all pages together and changes the status of recognized rows that share a number.
 */
using BallotRecognition.Models;

namespace BallotRecognition.Processing;

internal static class QuestionNumberBinder
{
    public static PageNumberBindingResult Bind(
        int pageNumber,
        IReadOnlyList<DetectedVoteRow> rows,
        IReadOnlyList<QuestionNumberMarker> markers)
    {
        var orderedRows = rows.OrderBy(row => row.CenterY).ToList();
        var orderedMarkers = markers.OrderBy(GetMarkerCenterY).ToList();
        var usedMarkers = new HashSet<QuestionNumberMarker>();
        var numberedRows = new List<NumberedVoteRow>(orderedRows.Count);
        // Negative infinity lets the first row claim every marker above it; a marker exactly on a
        // row center or below the last row is claimed by no row and ends up as an orphan.
        var previousRowCenter = double.NegativeInfinity;

        foreach (var row in orderedRows)
        {
            // Exclusive lower and upper bounds prevent boundary OCR from repeating a number.
            var rowMarkers = orderedMarkers
                .Where(marker => GetMarkerCenterY(marker) > previousRowCenter)
                .Where(marker => GetMarkerCenterY(marker) < row.CenterY)
                .ToList();

            foreach (var marker in rowMarkers)
            {
                usedMarkers.Add(marker);
            }

            numberedRows.Add(CreateNumberedRow(row, rowMarkers));
            previousRowCenter = row.CenterY;
        }

        var orphanMarkers = orderedMarkers.Where(marker => !usedMarkers.Contains(marker)).ToList();
        return new PageNumberBindingResult(pageNumber, numberedRows, orphanMarkers);
    }

    public static void MarkDuplicateNumbers(IReadOnlyList<PageNumberBindingResult> pages)
    {
        // Only rows still Recognized are grouped, across all pages at once, so two rows numbered
        // 5, even on different pages, both become DuplicateNumber; Status is changed in place.
        var duplicateRows = pages
            .SelectMany(page => page.Rows)
            .Where(row => row.Status == NumberBindingStatus.Recognized && row.QuestionNumber.HasValue)
            .GroupBy(row => row.QuestionNumber!.Value)
            .Where(group => group.Count() > 1);

        foreach (var group in duplicateRows)
        {
            foreach (var row in group)
            {
                row.Status = NumberBindingStatus.DuplicateNumber;
            }
        }
    }

    private static NumberedVoteRow CreateNumberedRow(
        DetectedVoteRow row,
        IReadOnlyList<QuestionNumberMarker> candidates)
    {
        // Checks run in order: no marker, then any conflicting marker, which wins even beside good
        // ones, then the rule that exactly one candidate exists and it is recognized with a
        // number.
        if (candidates.Count == 0)
        {
            return new NumberedVoteRow(row, null, NumberBindingStatus.NumberNotFound);
        }

        if (candidates.Any(marker => marker.Status == QuestionNumberMarkerStatus.Conflict))
        {
            return new NumberedVoteRow(row, null, NumberBindingStatus.OcrConflict);
        }

        var recognizedNumbers = candidates
            .Where(marker => marker.Status == QuestionNumberMarkerStatus.Recognized)
            .Where(marker => marker.Number.HasValue)
            .ToList();

        // Two recognized markers, or a single marker that lacks a number or has another status,
        // both land here.
        if (recognizedNumbers.Count != 1 || candidates.Count != 1)
        {
            return new NumberedVoteRow(row, null, NumberBindingStatus.MultipleNumbersFound);
        }

        return new NumberedVoteRow(row, recognizedNumbers[0].Number, NumberBindingStatus.Recognized);
    }

    private static double GetMarkerCenterY(QuestionNumberMarker marker)
    {
        // For Y=100 and Height=30 the center is 115; the 2d divisor keeps half pixels.
        return marker.Box.Y + marker.Box.Height / 2d;
    }
}
