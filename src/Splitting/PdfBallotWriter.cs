/*
 * Copies each group's page indexes from the source PDF into a new document and saves it as one
 * file per group. Files are named by identifier or by a numbered fallback, and names are kept
 * unique.
 */
using BallotRecognition.Models;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace BallotRecognition.Splitting;

/// <summary>
/// Writes each grouped ballot as original, unchanged PDF pages.
/// </summary>
internal static class PdfBallotWriter
{
    public static IReadOnlyList<SplitBallotFile> Write(
        byte[] pdfBytes,
        IReadOnlyList<BallotPageGroup> groups,
        string outputDirectory,
        CancellationToken cancellationToken)
    {
        using var input = new MemoryStream(pdfBytes, writable: false);
        // Import mode is needed for PdfSharp to copy these pages into other documents.
        using var source = PdfReader.Open(input, PdfDocumentOpenMode.Import);
        var result = new List<SplitBallotFile>(groups.Count);
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var groupIndex = 0; groupIndex < groups.Count; groupIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var group = groups[groupIndex];
            var identifier = group.Identifier;
            // Groups without an identifier get a 1-based name, such as ballot_0003 for the third
            // group.
            var baseName = string.IsNullOrWhiteSpace(identifier)
                ? $"ballot_{groupIndex + 1:0000}"
                : identifier;
            var safeName = GetUniqueName(baseName, usedNames);
            var path = Path.Combine(outputDirectory, safeName + ".pdf");

            using var destination = new PdfDocument();
            foreach (var sourceIndex in group.SourcePageIndexes)
            {
                // An index outside the source document stops the whole write with
                // InvalidDataException.
                if (sourceIndex < 0 || sourceIndex >= source.PageCount)
                    throw new InvalidDataException($"Страница {sourceIndex + 1} отсутствует в исходном PDF.");
                destination.AddPage(source.Pages[sourceIndex]);
            }

            var pageCount = destination.PageCount;
            destination.Save(path);
            result.Add(new SplitBallotFile(path, identifier, pageCount));
        }

        return result;
    }

    /// <summary>
    /// Adds the name to the case-insensitive set, appending _2, _3 and so on until it is new; a
    /// second "КВ7-1" becomes "КВ7-1_2".
    /// </summary>
    private static string GetUniqueName(string baseName, HashSet<string> usedNames)
    {
        var name = baseName;
        var suffix = 2;
        while (!usedNames.Add(name))
        {
            name = $"{baseName}_{suffix}";
            suffix++;
        }

        return name;
    }
}
