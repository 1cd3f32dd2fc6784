/*
 * Outcome of splitting a PDF: status, the ballot files made, and the source page count.
 */
namespace BallotRecognition.Models;

public enum SplitStatus
{
    Completed,
    ReviewRequired
}

public sealed record BallotSplitResult(
    SplitStatus Status,
    IReadOnlyList<SplitBallotFile> Ballots,
    int SourcePageCount);

public sealed record SplitBallotFile(
    string FilePath,
    string Identifier,
    int PageCount);
