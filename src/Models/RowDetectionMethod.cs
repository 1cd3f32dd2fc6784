using Point = OpenCvSharp.Point;
using Rect = OpenCvSharp.Rect;
using RectangleF = System.Drawing.RectangleF;

namespace BallotRecognition.Models;

/// <summary>
/// Rows come from contours, or are rebuilt from horizontal lines when contours fail.
/// </summary>
internal enum RowDetectionMethod
{
    Contour,
    ReconstructedFromHorizontalLines
}
