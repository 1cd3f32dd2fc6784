/*
 * Contract for splitting one PDF into separate ballot files.
 */
using BallotRecognition.Models;

namespace BallotRecognition;

public interface IBallotFileSplitter
{
    Task<BallotSplitResult> SplitAsync(byte[] pdfBytes, CancellationToken cancellationToken = default);
}
