namespace BallotRecognition.Models;

/// <summary>
/// Result of binding question numbers to the vote rows of one page.
/// </summary>
internal sealed class PageNumberBindingResult
{
    public PageNumberBindingResult(
        int pageNumber,
        IReadOnlyList<NumberedVoteRow> rows,
        IReadOnlyList<QuestionNumberMarker> unboundMarkers)
    {
        PageNumber = pageNumber;
        Rows = rows;
        UnboundMarkers = unboundMarkers;
    }

    public int PageNumber { get; }

    public IReadOnlyList<NumberedVoteRow> Rows { get; }

    public IReadOnlyList<QuestionNumberMarker> UnboundMarkers { get; }

    /// <summary>
    /// Review is needed when a marker matched no row or any row lacks a clean assignment. A page
    /// with no rows and no markers needs none.
    /// </summary>
    public bool RequiresReview =>
        UnboundMarkers.Count > 0 ||
        Rows.Any(row => row.RequiresReview);
}
