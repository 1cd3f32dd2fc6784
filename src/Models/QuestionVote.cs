/*
 * Vote answers and per-question results, with marked boxes given as page-size fractions.
 */
namespace BallotRecognition.Models;

public enum VoteAnswer
{
    For,
    Against,
    Abstained,
    /// <summary>
    /// Undetermined comes from an ambiguous classification; Invalid from any other unmatched
    /// decision.
    /// </summary>
    Invalid,
    Undetermined
}

public sealed record QuestionVote(
    int? QuestionNumber,
    VoteAnswer Answer,
    IReadOnlyList<MarkedAnswerBox> MarkedAnswerBoxes);

public sealed record MarkedAnswerBox(
    VoteAnswer Answer,
    int PageNumber,
    double X,
    double Y,
    double Width,
    double Height);
