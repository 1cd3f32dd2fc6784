using System.Collections.Generic;

namespace BallotRecognition.Models;

/// <summary>
/// Per-question reading of the marks, more detailed than the public VoteAnswer.
/// </summary>
internal enum VoteDecision
{
    For,
    Against,
    Abstained,
    MultipleMarks,
    NotMarked,
    Ambiguous
}

/// <summary>
/// Result of vote classification with information on which cells were considered marked.
/// </summary>
/// <param name="Decision">Determined vote decision.</param>
/// <param name="MarkedCellIndexes">Indices of cells determined as marked.</param>
internal sealed record VoteClassification(
    VoteDecision Decision,
    IReadOnlyList<int> MarkedCellIndexes);
