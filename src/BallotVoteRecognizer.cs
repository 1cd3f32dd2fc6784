using BallotRecognition.Models;
using BallotRecognition.Processing;
using BallotRecognition.Splitting;
using OpenCvSharp;

namespace BallotRecognition;

/// <summary>
/// Reads one ballot PDF off the caller's thread: the vote rows of each page with their question
/// numbers and marked boxes, the page's date image and whether the page is signed.
/// </summary>
public sealed class BallotVoteRecognizer : IBallotRecognizer
{
    /// <summary>
    /// The answer of each cell index: 0 the for box, 1 against, 2 abstained.
    /// </summary>
    private static readonly VoteAnswer[] CellAnswers = [VoteAnswer.For, VoteAnswer.Against, VoteAnswer.Abstained];

    public Task<BallotRecognitionResult> RecognizeAsync(
        byte[] pdfBytes,
        string apartmentNumber,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => Recognize(pdfBytes, apartmentNumber, cancellationToken), cancellationToken);

    private static BallotRecognitionResult Recognize(byte[] pdfBytes, string apartmentNumber, CancellationToken cancellationToken)
    {
        var pageCount = PdfDocumentInfo.CountPages(pdfBytes);
        if (pageCount == 0) throw new InvalidDataException("Исходный PDF не содержит страниц.");

        var numbers = new QuestionNumberReader(new QuestionNumberOcrOptions());
        var bindings = new List<PageNumberBindingResult>(pageCount);
        var votes = new List<QuestionVote>();
        var dateImages = new List<DateImage>(pageCount);
        var signedPages = 0;
        // Each call writes its date images to its own GUID-named temp folder.
        var dateDirectory = Path.Combine(Path.GetTempPath(), "BallotRecognition", "Dates", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dateDirectory);
        try
        {
            for (var index = 0; index < pageCount; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var pageNumber = index + 1;
                using var page = PdfDocumentInfo.ReadPage(pdfBytes, index);
                var rows = VoteRowDetector.Detect(page);
                var markers = numbers.ReadDetailed(page, cancellationToken);
                var binding = QuestionNumberBinder.Bind(pageNumber, rows, markers);
                // Rows left without a number get a second, narrower reading of their own band.
                if (binding.Rows.Any(row => row.Status == NumberBindingStatus.NumberNotFound))
                {
                    var missing = numbers.ReadMissingNumbers(page, binding, cancellationToken);
                    if (missing.Count > 0) binding = QuestionNumberBinder.Bind(pageNumber, rows, [.. markers, .. missing]);
                }

                bindings.Add(binding);
                foreach (var row in binding.Rows)
                {
                    var classification = VoteClassifier.Classify(
                        CellMarkAnalyzer.Analyze(page, row.Row.ForBox),
                        CellMarkAnalyzer.Analyze(page, row.Row.AgainstBox),
                        CellMarkAnalyzer.Analyze(page, row.Row.AbstainedBox));
                    votes.Add(CreateVote(page, pageNumber, row, classification));
                }

                using var date = DateImageExtractor.Extract(page);
                var datePath = Path.Combine(dateDirectory, $"page_{pageNumber}.png");
                if (!Cv2.ImWrite(datePath, date))
                    throw new IOException("Не удалось сохранить изображение даты: " + datePath);
                dateImages.Add(new DateImage(pageNumber, datePath));
                if (SignatureDetector.HasSignature(page)) signedPages++;
            }
        }
        catch
        {
            // A failed call removes its partial folder before the exception is rethrown.
            Directory.Delete(dateDirectory, recursive: true);
            throw;
        }

        QuestionNumberBinder.MarkDuplicateNumbers(bindings);
        var hasSignatureOnAllPages = signedPages == pageCount;
        var requiresReview = bindings.Any(binding => binding.RequiresReview)
            || votes.Count == 0
            || votes.Any(vote => !CellAnswers.Contains(vote.Answer))
            || !hasSignatureOnAllPages;
        return new BallotRecognitionResult(
            apartmentNumber,
            requiresReview ? RecognitionStatus.ReviewRequired : RecognitionStatus.Accepted,
            votes,
            dateImages,
            hasSignatureOnAllPages);
    }

    /// <summary>
    /// Only one marked option counts: several marks or none make the vote invalid. Marked boxes are
    /// given as fractions of the page size, so they fit the page at any resolution.
    /// </summary>
    private static QuestionVote CreateVote(Mat page, int pageNumber, NumberedVoteRow row, VoteClassification classification)
    {
        var answer = classification.Decision switch
        {
            VoteDecision.For => VoteAnswer.For,
            VoteDecision.Against => VoteAnswer.Against,
            VoteDecision.Abstained => VoteAnswer.Abstained,
            VoteDecision.Ambiguous => VoteAnswer.Undetermined,
            _ => VoteAnswer.Invalid
        };
        Rect[] boxes = [row.Row.ForBox, row.Row.AgainstBox, row.Row.AbstainedBox];
        var marked = classification.MarkedCellIndexes
            .Select(index => new MarkedAnswerBox(
                CellAnswers[index],
                pageNumber,
                boxes[index].X / (double)page.Width,
                boxes[index].Y / (double)page.Height,
                boxes[index].Width / (double)page.Width,
                boxes[index].Height / (double)page.Height))
            .ToList();
        return new QuestionVote(row.QuestionNumber, answer, marked);
    }
}
