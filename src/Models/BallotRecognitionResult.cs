/*
 * Outcome of recognizing one ballot: status, votes, date image paths and signature check.
 */
namespace BallotRecognition.Models;

public enum RecognitionStatus
{
    Accepted,
    /// <summary>
    /// Chosen for unclear numbering or votes, or any unsigned page.
    /// </summary>
    ReviewRequired
}

public sealed record BallotRecognitionResult(
    string ApartmentNumber,
    RecognitionStatus Status,
    IReadOnlyList<QuestionVote> Votes,
    IReadOnlyList<DateImage> DateImages,
    bool HasSignatureOnAllPages);
