/*
 * Models for grouping source PDF pages into ballots by identifier.
 */
namespace BallotRecognition.Models;

internal sealed record BallotPageEvidence(
    int SourcePageIndex,
    string? Identifier,
    bool HasTitle);

/// <summary>
/// Identifier may be null, and RequiresReview stays settable after construction.
/// </summary>
internal sealed class BallotPageGroup(string? identifier, bool requiresReview)
{
    public string? Identifier { get; } = identifier;

    public bool RequiresReview { get; set; } = requiresReview;

    public List<int> SourcePageIndexes { get; } = [];
}
