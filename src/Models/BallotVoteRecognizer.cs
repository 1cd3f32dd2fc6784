using System.Drawing;
using OpenCvSharp;
using Rectangle = System.Drawing.Rectangle;
using Point = OpenCvSharp.Point;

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
/// Outcome of tying a question row to its printed number; only Recognized gives a usable number.
/// </summary>
internal enum NumberBindingStatus
{
    Recognized,
    NumberNotFound,
    MultipleNumbersFound,
    OcrConflict,
    DuplicateNumber
}
