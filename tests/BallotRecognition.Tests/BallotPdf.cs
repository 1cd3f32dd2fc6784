using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace BallotRecognition.Tests;

/// <summary>
/// Draws ballot pages on A4 (595 by 842 pt) with DejaVu Sans from Debian's fonts-dejavu-core.
/// </summary>
internal static class BallotPdf
{
    private const double Width = 595;
    private const double Height = 842;
    private static readonly XFont Font;
    private static readonly XPen BluePen = new(XColors.Blue, 2);

    static BallotPdf()
    {
        GlobalFontSettings.FontResolver = new DejaVuFontResolver();
        Font = new XFont("DejaVu Sans", 12);
    }

    public static byte[] Create(params Action<XGraphics>[] pages)
    {
        using var document = new PdfDocument();
        foreach (var draw in pages)
        {
            var page = document.AddPage();
            page.Size = PageSize.A4;
            using var graphics = XGraphics.FromPdfPage(page);
            draw(graphics);
        }

        using var output = new MemoryStream();
        document.Save(output);
        return output.ToArray();
    }

    public static void Title(XGraphics graphics) =>
        graphics.DrawString("РЕШЕНИЕ СОБСТВЕННИКА ПОМЕЩЕНИЯ", Font, XBrushes.Black, 110, 70);

    /// <summary>
    /// The identifier in a frame centred at 88% of the width, in the top tenth of the page.
    /// </summary>
    public static void Identifier(XGraphics graphics, string text)
    {
        graphics.DrawRectangle(XPens.Black, Width * 0.88 - 50, 25, 100, 24);
        graphics.DrawString(text, Font, XBrushes.Black, new XRect(Width * 0.88 - 50, 25, 100, 24), XStringFormats.Center);
    }

    /// <summary>
    /// The number in the left column, its text further right and, lower, the boxes for, against
    /// and abstained; each index in <paramref name="marks"/> gets a blue cross.
    /// </summary>
    public static void Question(XGraphics graphics, int number, double top, params int[] marks)
    {
        graphics.DrawString(number.ToString(), Font, XBrushes.Black, Width * 0.08 - 4, top + 12);
        graphics.DrawString($"Вопрос {number} повестки дня", Font, XBrushes.Black, Width * 0.2, top + 12);
        for (var index = 0; index < 3; index++)
        {
            var box = new XRect(Width * (0.3 + index * 0.15), top + 24, Width * 0.1, Height * 0.025);
            graphics.DrawRectangle(XPens.Black, box);
            if (!marks.Contains(index)) continue;
            graphics.DrawLine(BluePen, box.Left + 8, box.Top + 5, box.Right - 8, box.Bottom - 5);
            graphics.DrawLine(BluePen, box.Left + 8, box.Bottom - 5, box.Right - 8, box.Top + 5);
        }
    }

    /// <summary>
    /// The printed signature line with its label, the blue signature above it when signed, and the
    /// handwritten date in blue.
    /// </summary>
    public static void Footer(XGraphics graphics, bool signed)
    {
        graphics.DrawLine(XPens.Black, Width * 0.075, Height * 0.95, Width * 0.23, Height * 0.95);
        graphics.DrawString("(подпись)", new XFont("DejaVu Sans", 7), XBrushes.Black, Width * 0.1, Height * 0.95 + 12);
        if (signed)
            graphics.DrawBezier(BluePen, Width * 0.09, Height * 0.948, Width * 0.13, Height * 0.925, Width * 0.17, Height * 0.96, Width * 0.21, Height * 0.935);
        graphics.DrawString("14.12.2026", Font, XBrushes.Blue, Width * 0.6, Height * 0.945);
    }

    private sealed class DejaVuFontResolver : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new("DejaVuSans");

        public byte[] GetFont(string faceName) => File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
    }
}
