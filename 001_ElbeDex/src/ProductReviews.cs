/*
 * Records for a stored product review and an incoming save request; a stored review's rating
 * defaults to zero.
 */
namespace ElbeDex;

public sealed record ProductReviewSnapshot(
    string ReviewId,
    string OrderId,
    string ProductId,
    string ProductName,
    string AuthorName,
    string Body,
    string CreatedAtUtc,
    int Rating = 0);

public sealed record ProductReviewSaveRequest(
    string ProductId,
    string ProductName,
    string AuthorName,
    string Body,
    int Rating);
