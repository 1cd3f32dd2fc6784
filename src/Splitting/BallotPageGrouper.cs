/*
 * Walks pages in source order. It opens a new group at the first page, at each identifier that
 * differs from the current group's (compared case-insensitively) and at each title page, and every
 * other page joins the current group. A group that has an identifier but absorbs identifier-less
 * pages is flagged for review.
 */
using BallotRecognition.Models;

namespace BallotRecognition.Splitting;

/// <summary>
/// Groups consecutive pages into source ballot files.
/// </summary>
internal static class BallotPageGrouper
{
    public static IReadOnlyList<BallotPageGroup> Group(IReadOnlyList<BallotPageEvidence> pages)
    {
        var groups = new List<BallotPageGroup>();
        BallotPageGroup? current = null;

        foreach (var page in pages.OrderBy(page => page.SourcePageIndex))
        {
            var hasIdentifier = !string.IsNullOrWhiteSpace(page.Identifier);
            var startsGroup = current is null;
            if (!startsGroup && hasIdentifier)
            {
                startsGroup = !string.Equals(current!.Identifier, page.Identifier, StringComparison.OrdinalIgnoreCase);
            }
            else if (!startsGroup && page.HasTitle)
            {
                startsGroup = true;
            }

            if (startsGroup)
            {
                // A group opened by a page with neither identifier nor title is marked as extra.
                var extra = !hasIdentifier && !page.HasTitle;
                current = new BallotPageGroup(page.Identifier, extra);
                groups.Add(current);
            }

            if (!string.IsNullOrWhiteSpace(current!.Identifier) && !hasIdentifier)
            {
                current.RequiresReview = true;
            }

            current.SourcePageIndexes.Add(page.SourcePageIndex);
        }

        return groups;
    }
}
