/*
 * Renders each PDF page and reads its identifier, checking for a title only when no identifier is
 * found. It then groups the pages and writes each group as its own PDF into a fresh temporary
 * directory. The result is ReviewRequired when any group was flagged, else Completed.
 */
using System.IO;
using BallotRecognition.Models;

namespace BallotRecognition.Splitting;

/// <summary>
/// Splits a combined meeting ballot PDF into one PDF per ballot.
/// </summary>
internal sealed class BallotSplitProcessor
{
    public BallotSplitResult Split(byte[] pdfBytes, CancellationToken cancellationToken)
    {
        var pageCount = PdfDocumentInfo.CountPages(pdfBytes);
        if (pageCount == 0) throw new InvalidDataException("Исходный PDF не содержит страниц.");

        // One OCR reader is shared by both page readers.
        var textReader = new TesseractTextReader();
        var identifiers = new BallotIdentifierReader(textReader);
        var titles = new BallotTitleReader(textReader);
        var evidence = new List<BallotPageEvidence>(pageCount);

        for (var index = 0; index < pageCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Each rendered page is disposed at the end of its iteration, so only one page image
            // is held at a time.
            using var page = PdfDocumentInfo.ReadPage(pdfBytes, index);
            var identifier = identifiers.Read(page, cancellationToken);
            var hasTitle = string.IsNullOrWhiteSpace(identifier)
                && titles.HasBallotTitle(page, cancellationToken);
            evidence.Add(new BallotPageEvidence(index, identifier, hasTitle));
        }

        var groups = BallotPageGrouper.Group(evidence);
        var outputDirectory = CreateOutputDirectory();
        try
        {
            var files = PdfBallotWriter.Write(pdfBytes, groups, outputDirectory, cancellationToken);
            return new BallotSplitResult(
                groups.Any(group => group.RequiresReview) ? SplitStatus.ReviewRequired : SplitStatus.Completed,
                files,
                pageCount);
        }
        catch
        {
            // A failed write removes the directory and any partially written files before the
            // exception propagates.
            DeleteOutputDirectory(outputDirectory);
            throw;
        }
    }

    private static string CreateOutputDirectory()
    {
        // A GUID folder under the temp path keeps separate runs from sharing output files.
        var directory = Path.Combine(Path.GetTempPath(), "BallotRecognition", "Split", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }

    private static void DeleteOutputDirectory(string directory)
    {
        if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
    }
}
