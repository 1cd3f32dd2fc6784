/*
 * Contract for reading one ballot PDF into votes for an apartment number.
 */
using BallotRecognition.Models;

namespace BallotRecognition;

public interface IBallotRecognizer
{
    Task<BallotRecognitionResult> RecognizeAsync(
        byte[] pdfBytes,
        string apartmentNumber,
        CancellationToken cancellationToken = default);
}
