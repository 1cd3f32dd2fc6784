using OpenCvSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using BallotRecognition.Models;
using Point = OpenCvSharp.Point;
using Rect = OpenCvSharp.Rect;

namespace BallotRecognition;

/// <summary>
/// Splits a scanned batch of ballots into one PDF file per flat.
/// </summary>
public interface IBallotFileSplitter
{
    Task<BallotSplitResult> SplitAsync(byte[] pdfBytes, CancellationToken cancellationToken = default);
}
