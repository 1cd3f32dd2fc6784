namespace BallotRecognition.Models;

/// <summary>
/// Parameters that define where question numbers are recognized on a vote-table page.
/// </summary>
internal class QuestionNumberOcrOptions
{
    /// <summary>Lower horizontal limit as a fraction of image width.</summary>
    public double NumberCenterMinX { get; set; } = 0.035;

    /// <summary>Upper horizontal limit as a fraction of image width.</summary>
    public double NumberCenterMaxX { get; set; } = 0.160;

    /// <summary>Lower vertical limit as a fraction of image height.</summary>
    public double MinY { get; set; } = 0.100;

    /// <summary>Upper vertical limit as a fraction of image height.</summary>
    public double MaxY { get; set; } = 0.910;

    /// <summary>Minimum accepted single-character OCR confidence in the range 0–100.</summary>
    public double MinConfidence { get; set; } = 55.0;
}
