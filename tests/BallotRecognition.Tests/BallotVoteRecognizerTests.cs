/*
 * Checks vote recognition on a drawn two-page ballot, then each helper in isolation. The helpers
 * cover cell classification from ink fractions, binding question-number markers to vote rows,
 * duplicate numbers across pages, signature and date crops, and finding the three answer boxes.
 * Hand-built Mats, InkMetrics, rows and markers test each rule without OCR or PDF rendering.
 */
using BallotRecognition.Models;
using BallotRecognition.Processing;
using OpenCvSharp;
using Xunit;

namespace BallotRecognition.Tests;

public class BallotVoteRecognizerTests
{
    [Fact]
    public async Task RecognizeAsync_ReadsVotesDatesAndSignatures()
    {
        // Page 1 holds questions 1 to 3, each with one cross, and a signed footer. Page 2 has
        // question 4 crossed twice, question 5 left blank, and an unsigned footer.
        var pdf = BallotPdf.Create(
            page =>
            {
                BallotPdf.Question(page, 1, 130, 0);
                BallotPdf.Question(page, 2, 240, 1);
                BallotPdf.Question(page, 3, 350, 2);
                BallotPdf.Footer(page, signed: true);
            },
            page =>
            {
                BallotPdf.Question(page, 4, 130, 0, 2);
                BallotPdf.Question(page, 5, 240);
                BallotPdf.Footer(page, signed: false);
            });

        var result = await new BallotVoteRecognizer().RecognizeAsync(pdf, "12");

        Assert.Equal("12", result.ApartmentNumber);
        Assert.Equal([1, 2, 3, 4, 5], result.Votes.Select(vote => vote.QuestionNumber));
        // Two crosses on question 4 and none on question 5 both end as Invalid.
        Assert.Equal(
            [VoteAnswer.For, VoteAnswer.Against, VoteAnswer.Abstained, VoteAnswer.Invalid, VoteAnswer.Invalid],
            result.Votes.Select(vote => vote.Answer));
        // Each crossed box is listed with its 1-based page number. Question 4 therefore
        // contributes two entries and question 5 none.
        Assert.Equal(
            [(VoteAnswer.For, 1), (VoteAnswer.Against, 1), (VoteAnswer.Abstained, 1), (VoteAnswer.For, 2), (VoteAnswer.Abstained, 2)],
            result.Votes.SelectMany(vote => vote.MarkedAnswerBoxes).Select(box => (box.Answer, box.PageNumber)));
        var firstBox = result.Votes[0].MarkedAnswerBoxes[0];
        // Box coordinates are fractions of the page. The For box was drawn at 0.3 of the width and
        // 0.1 wide, so both values must fall near those figures.
        Assert.InRange(firstBox.X, 0.29, 0.31);
        Assert.InRange(firstBox.Width, 0.09, 0.11);
        Assert.Equal([1, 2], result.DateImages.Select(image => image.PageNumber));
        Assert.All(result.DateImages, image => Assert.True(File.Exists(image.FilePath)));
        // The unsigned second page makes the signature check fail and sends the whole ballot to
        // review. A one-page signed ballot with a single cross is accepted.
        Assert.False(result.HasSignatureOnAllPages);
        Assert.Equal(RecognitionStatus.ReviewRequired, result.Status);

        var signed = BallotPdf.Create(page =>
        {
            BallotPdf.Question(page, 1, 130, 1);
            BallotPdf.Footer(page, signed: true);
        });
        Assert.Equal(RecognitionStatus.Accepted, (await new BallotVoteRecognizer().RecognizeAsync(signed, "12")).Status);
    }

    [Fact]
    public void Classify_DecidesByTheMarkedCells()
    {
        // These values name the outcomes, not the thresholds. A dark fraction of 0.05 or a blue
        // fraction of 0.02 counts as a mark. A dark fraction of 0.008 counts as neither a mark nor
        // empty.
        InkMetrics empty = new(), dark = new() { DarkFraction = 0.05 }, blue = new() { BlueFraction = 0.02 }, faint = new() { DarkFraction = 0.008 };

        void Check(VoteClassification classification, VoteDecision decision, params int[] markedCells)
        {
            Assert.Equal(decision, classification.Decision);
            Assert.Equal(markedCells, classification.MarkedCellIndexes);
        }

        // Two marked cells give MultipleMarks listing both indexes. A single marked cell gives its
        // own answer. No marked cell gives NotMarked, and a faint cell gives Ambiguous; both of
        // these list no marked indexes.
        Check(VoteClassifier.Classify(dark, empty, dark), VoteDecision.MultipleMarks, 0, 2);
        Check(VoteClassifier.Classify(empty, dark, empty), VoteDecision.Against, 1);
        Check(VoteClassifier.Classify(empty, empty, blue), VoteDecision.Abstained, 2);
        Check(VoteClassifier.Classify(empty, empty, empty), VoteDecision.NotMarked);
        Check(VoteClassifier.Classify(faint, empty, empty), VoteDecision.Ambiguous);
    }

    [Fact]
    public void Bind_FlagsOrphansConflictsAndCrowdedBands()
    {
        // The expected statuses show each row taking the markers that lie between the previous row
        // and itself. Marker 1 binds the first row and the conflict marker the second. Markers 3
        // and 4 crowd the third row, and marker 5 at 350 lies below every row and stays unbound.
        var binding = QuestionNumberBinder.Bind(1, [Row(100), Row(200), Row(300)],
        [
            Marker(1, 50),
            Marker(null, 150, QuestionNumberMarkerStatus.Conflict),
            Marker(3, 230),
            Marker(4, 260),
            Marker(5, 350)
        ]);

        Assert.Equal(
            [NumberBindingStatus.Recognized, NumberBindingStatus.OcrConflict, NumberBindingStatus.MultipleNumbersFound],
            binding.Rows.Select(row => row.Status));
        Assert.Equal(1, binding.Rows[0].QuestionNumber);
        Assert.Equal([5], binding.UnboundMarkers.Select(marker => marker.Number));
        Assert.True(binding.RequiresReview);
    }

    [Fact]
    public void MarkDuplicateNumbers_FlagsTheNumberOnEveryPage()
    {
        // Each page binds number 3 cleanly on its own. MarkDuplicateNumbers then changes those
        // bindings in place, so the shared number is flagged on both pages.
        var pages = new[] { QuestionNumberBinder.Bind(1, [Row(100)], [Marker(3, 50)]), QuestionNumberBinder.Bind(2, [Row(100)], [Marker(3, 50)]) };
        Assert.False(pages[0].RequiresReview);

        QuestionNumberBinder.MarkDuplicateNumbers(pages);

        Assert.All(pages, page => Assert.Equal(NumberBindingStatus.DuplicateNumber, page.Rows[0].Status));
    }

    [Fact]
    public void HasSignature_NeedsMoreThanThePrintedLine()
    {
        // The black line alone mimics the printed signature line and must not count as a
        // signature. The stroke above it is blue in OpenCV's BGR order and makes one.
        using var page = new Mat(2000, 1000, MatType.CV_8UC3, Scalar.White);
        Cv2.Line(page, new Point(75, 1900), new Point(230, 1900), Scalar.Black, 3);
        Assert.False(SignatureDetector.HasSignature(page));

        Cv2.Line(page, new Point(90, 1890), new Point(200, 1870), new Scalar(200, 40, 20), 3);
        Assert.True(SignatureDetector.HasSignature(page));
    }

    [Fact]
    public void Extract_TrimsToBlueInkOrKeepsTheFixedCrop()
    {
        using var page = new Mat(2000, 1000, MatType.CV_8UC3, Scalar.White);
        // With no ink on the page, the date image is the fixed 340 by 98 crop. Blue text near the
        // date position shrinks the crop to the ink's bounds.
        using (var fixedCrop = DateImageExtractor.Extract(page))
            Assert.Equal(new Size(340, 98), fixedCrop.Size());

        Cv2.PutText(page, "14.12", new Point(600, 1890), HersheyFonts.HersheySimplex, 1, new Scalar(200, 40, 20), 2);
        using var trimmed = DateImageExtractor.Extract(page);
        Assert.True(trimmed.Width < 200 && trimmed.Height < 60, trimmed.Size().ToString());
    }

    [Fact]
    public void Detect_NeedsThreeEvenBoxes()
    {
        // The page is A4 at 300 dpi. The boxes are 248 wide, a tenth of the width, at 0.3 and 0.45
        // of the width; two boxes alone yield no row.
        using var page = new Mat(3508, 2480, MatType.CV_8UC3, Scalar.White);
        foreach (var left in new[] { 744, 1116 })
            Cv2.Rectangle(page, new Rect(left, 1000, 248, 88), Scalar.Black, 4);
        Assert.Empty(VoteRowDetector.Detect(page));

        Cv2.Rectangle(page, new Rect(1488, 1000, 248, 88), Scalar.Black, 4);
        var row = Assert.Single(VoteRowDetector.Detect(page));
        // A third box at 0.6 of the width completes one row. Each detected X is 2 pixels left of
        // the drawn rectangle because the 4-pixel border is centred on the edge.
        Assert.Equal([742, 1114, 1486], new[] { row.ForBox.X, row.AgainstBox.X, row.AbstainedBox.X });
    }

    /// <summary>
    /// Three 250 by 20 boxes at fixed columns share the given top, standing in for one
    /// contour-detected row.
    /// </summary>
    private static DetectedVoteRow Row(int top) =>
        new(new Rect(700, top, 250, 20), new Rect(1100, top, 250, 20), new Rect(1500, top, 250, 20), RowDetectionMethod.Contour);

    /// <summary>
    /// A 30 by 40 marker box sits at x 200, left of the answer boxes, at the given top. Its status
    /// defaults to Recognized.
    /// </summary>
    private static QuestionNumberMarker Marker(int? number, int top, QuestionNumberMarkerStatus status = QuestionNumberMarkerStatus.Recognized) =>
        new() { Number = number, Box = new Rect(200, top, 30, 40), Status = status };
}
