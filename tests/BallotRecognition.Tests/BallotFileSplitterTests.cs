/*
 * Checks the batch splitter end to end and then its parts one by one. The parts are grouping pages
 * by evidence, writing each group to its own named PDF, reading the printed identifier, and
 * refusing a PDF with no pages. BallotPdf draws the fixture pages, so they hold only a title, an
 * identifier frame or a question row.
 */
using BallotRecognition.Models;
using BallotRecognition.Splitting;
using PdfSharp.Pdf.IO;
using Xunit;

namespace BallotRecognition.Tests;

public class BallotFileSplitterTests
{
    [Fact]
    public async Task SplitAsync_WritesOneFilePerBallot()
    {
        // The five pages group as follows. Page 0 starts КВ12-1 and page 1 repeats its identifier.
        // Page 2 starts КВ15-1 and the bare question page joins it. The final title-only page
        // starts a third group with no identifier, so it gets a fallback name numbered by its
        // position.
        var pdf = BallotPdf.Create(
            page => { BallotPdf.Title(page); BallotPdf.Identifier(page, "12-1"); },
            page => BallotPdf.Identifier(page, "12-1"),
            page => { BallotPdf.Title(page); BallotPdf.Identifier(page, "15-1"); },
            page => BallotPdf.Question(page, 1, 130),
            BallotPdf.Title);

        var result = await new BallotFileSplitter().SplitAsync(pdf);

        Assert.Equal(SplitStatus.ReviewRequired, result.Status);
        Assert.Equal(5, result.SourcePageCount);
        Assert.Equal(["КВ12-1.pdf", "КВ15-1.pdf", "ballot_0003.pdf"], result.Ballots.Select(file => Path.GetFileName(file.FilePath)));
        Assert.Equal([2, 2, 1], result.Ballots.Select(file => file.PageCount));
        // Reopening each written file in import mode confirms that its real page count matches the
        // count reported in the result.
        Assert.All(result.Ballots, file => Assert.Equal(file.PageCount, PdfReader.Open(file.FilePath, PdfDocumentOpenMode.Import).PageCount));
    }

    [Fact]
    public void Group_StartsGroupsByIdentifierAndTitle()
    {
        // The expected groups trace the rule. Page 0 has no evidence yet starts a group flagged
        // for review. A lower-case repeat of КВ1-1 continues the group before it. A new identifier
        // or a title starts a group, and a page with neither joins the previous one.
        var groups = BallotPageGrouper.Group(
        [
            new BallotPageEvidence(0, null, false),
            new BallotPageEvidence(1, "КВ1-1", false),
            new BallotPageEvidence(2, "кв1-1", false),
            new BallotPageEvidence(3, "КВ2-1", false),
            new BallotPageEvidence(4, null, true),
            new BallotPageEvidence(5, null, false)
        ]);

        Assert.Equal([[0], [1, 2], [3], [4, 5]], groups.Select(group => group.SourcePageIndexes));
        Assert.Equal([true, false, false, false], groups.Select(group => group.RequiresReview));
    }

    [Fact]
    public void Write_NamesRepeatsAndRefusesMissingPages()
    {
        var pdf = BallotPdf.Create(BallotPdf.Title, BallotPdf.Title);
        var directory = Directory.CreateTempSubdirectory().FullName;
        // Builds a group with the fixed identifier КВ5-1 over the given source page indexes.
        BallotPageGroup Group(params int[] pages)
        {
            var group = new BallotPageGroup("КВ5-1", false);
            group.SourcePageIndexes.AddRange(pages);
            return group;
        }

        // Two groups sharing one identifier get the suffix _2 on the second file name. A group
        // pointing at page 2 of a two-page PDF throws InvalidDataException.
        var files = PdfBallotWriter.Write(pdf, [Group(0), Group(1)], directory, CancellationToken.None);

        Assert.Equal(["КВ5-1.pdf", "КВ5-1_2.pdf"], files.Select(file => Path.GetFileName(file.FilePath)));
        Assert.Throws<InvalidDataException>(() => PdfBallotWriter.Write(pdf, [Group(2)], directory, CancellationToken.None));
    }

    [Theory]
    [InlineData("007-01", "КВ7-1")]
    [InlineData("0-1", null)]
    public void Read_DropsLeadingZerosAndRefusesZero(string printed, string? expected)
    {
        // The printed identifier is rendered at 300 dpi and read back with Tesseract. "007-01"
        // becomes КВ7-1 with its zeros dropped, and "0-1" yields null.
        using var page = PdfDocumentInfo.ReadPage(BallotPdf.Create(graphics => BallotPdf.Identifier(graphics, printed)), 0);

        Assert.Equal(expected, new BallotIdentifierReader(new TesseractTextReader()).Read(page, CancellationToken.None));
    }

    [Fact]
    public async Task BothJobs_RefuseAPdfWithoutPages()
    {
        // A hand-written minimal PDF whose page tree has an empty Kids array and a Count of 0;
        // each character becomes one byte.
        var pdf = ("%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[]/Count 0>>endobj\n"
            + "xref\n0 3\n0000000000 65535 f \n0000000009 00000 n \n0000000052 00000 n \n"
            + "trailer<</Size 3/Root 1 0 R>>\nstartxref\n96\n%%EOF\n").Select(character => (byte)character).ToArray();

        await Assert.ThrowsAsync<InvalidDataException>(() => new BallotFileSplitter().SplitAsync(pdf));
        await Assert.ThrowsAsync<InvalidDataException>(() => new BallotVoteRecognizer().RecognizeAsync(pdf, "12"));
    }
}
