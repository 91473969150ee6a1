/*
 * Immutable records carrying a product image upload request, the stored image's details, and the
 * tallies from a thumbnail regeneration run.
 */
namespace ElbeDex;

public sealed record ProductImageUploadRequest(
    string ImageFileName,
    string ContentType,
    string ImageBase64,
    bool AllowBmp = false);

public sealed record ProductImageUploadResult(
    string ImagePath,
    string ImageFileName,
    string ContentType,
    string ContentHash,
    long SizeBytes);

public sealed record ProductImageThumbnailRegenerationResult(
    int TotalCount,
    int RegeneratedCount,
    int FailedCount);
