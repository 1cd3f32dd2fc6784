/*
 * Pairs a page number with the path of its image file.
 */
namespace BallotRecognition.Models;

public sealed record DateImage(int PageNumber, string FilePath);
