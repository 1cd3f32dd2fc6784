namespace BallotRecognition.Models;

/// <summary>
/// Outcome of tying a question row to its printed number; only Recognized gives a usable number.
/// </summary>
internal enum NumberBindingStatus
{
    Recognized,
    NumberNotFound,
    MultipleNumbersFound,
    OcrConflict,
    DuplicateNumber
}

/// <summary>
/// A detected vote row together with the question number bound to it.
/// </summary>
internal sealed class NumberedVoteRow
{
    public NumberedVoteRow(DetectedVoteRow row, int? questionNumber, NumberBindingStatus status)
    {
        Row = row;
        QuestionNumber = questionNumber;
        Status = status;
    }

    public DetectedVoteRow Row { get; }

    public int? QuestionNumber { get; }

    public NumberBindingStatus Status { get; set; }

    /// <summary>
    /// Any status other than Recognized marks the row for manual review.
    /// </summary>
    public bool RequiresReview => Status != NumberBindingStatus.Recognized;
}
