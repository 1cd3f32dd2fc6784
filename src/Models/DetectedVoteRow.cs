using OpenCvSharp;

namespace BallotRecognition.Models;

/// <summary>
/// Detected coordinates of frame for, against and abstained for one form.
/// </summary>
internal sealed record DetectedVoteRow(
    Rect ForBox,
    Rect AgainstBox,
    Rect AbstainedBox,
    RowDetectionMethod DetectionMethod)
{
    /// <summary>
    /// Mean of the three boxes' vertical centers, e.g. centers 100, 102 and 104 give 102.
    /// </summary>
    public double CenterY => (ForBox.Y + ForBox.Height / 2.0 + AgainstBox.Y + AgainstBox.Height / 2.0 + AbstainedBox.Y + AbstainedBox.Height / 2.0) / 3.0;
}
