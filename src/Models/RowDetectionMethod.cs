/*
 * How a vote row was found: by contour, or rebuilt from horizontal lines.
 */
namespace BallotRecognition.Models;

internal enum RowDetectionMethod
{
    Contour,
    ReconstructedFromHorizontalLines
}
