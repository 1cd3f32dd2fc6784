using BallotRecognition.Models;
using BallotRecognition.Splitting;

namespace BallotRecognition;

/// <summary>
/// Splits a scanned batch off the caller's thread, one PDF file per ballot.
/// </summary>
public sealed class BallotFileSplitter : IBallotFileSplitter
{
    public Task<BallotSplitResult> SplitAsync(byte[] pdfBytes, CancellationToken cancellationToken = default) =>
        Task.Run(() => new BallotSplitProcessor().Split(pdfBytes, cancellationToken), cancellationToken);
}
