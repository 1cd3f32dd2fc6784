using OpenCvSharp;

namespace BallotRecognition.Models;

internal enum QuestionNumberMarkerStatus
{
    Recognized,
    Conflict
}

/// <summary>
/// Describes one question-number marker detected in the left area of the voting table.
/// </summary>
internal class QuestionNumberMarker
{
    /// <summary>Recognized number, or <c>null</c> when OCR did not produce a valid number.</summary>
    public int? Number { get; set; }

    /// <summary>Bounding rectangle of the marker in source-image coordinates.</summary>
    public Rect Box { get; set; }

    /// <summary>Confidence in the range 0–100.</summary>
    public double Confidence { get; set; }

    /// <summary>Marker recognition status.</summary>
    public QuestionNumberMarkerStatus Status { get; set; }

    /// <summary>Raw OCR output produced for the checked variants of the marker.</summary>
    public string? RawText { get; set; }
}
