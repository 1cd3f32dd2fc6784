using OpenCvSharp;
using PDFtoImage;
using SkiaSharp;

namespace BallotRecognition.Splitting;

/// <summary>
/// Counts and renders PDF pages with PDFium; a page comes back as a three-channel BGR image at
/// 300 dpi, so an A4 page is about 2480 by 3508 pixels (PDFium rounds the width to 2479).
/// </summary>
internal static class PdfDocumentInfo
{
    private static readonly RenderOptions PageOptions = new(Dpi: 300, BackgroundColor: SKColors.White);

    public static int CountPages(byte[] pdfBytes) => Conversion.GetPageCount(pdfBytes);

    /// <summary>
    /// The caller disposes the returned image.
    /// </summary>
    public static Mat ReadPage(byte[] pdfBytes, int index)
    {
        using var png = new MemoryStream();
        Conversion.SavePng(png, pdfBytes, index, options: PageOptions);
        return Cv2.ImDecode(png.ToArray(), ImreadModes.Color);
    }
}
