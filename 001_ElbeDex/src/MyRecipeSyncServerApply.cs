/*
 * Decides whether a returned import job may be added to the product catalog. Apply checks in a
 * fixed order: request shape and mode, preview hash format, journal replay, recipe document,
 * photo, then runs MyRecipeSyncApplier and compares the hash of its rows with the previewed hash.
 * Only the "applied" status comes back with a new catalog; "invalid", "already", "failed" and
 * "changed" all return null.
 */
using System.Text;
using System.Text.Json;

namespace ElbeDex;

// 카운터가 돌려보낸 가져오기 묶음을 제품 장부에 더하는 판정이다. 같은 묶음을 다시 받으면 그때의 결과를 그대로 돌려보낸다.
public static class MyRecipeSyncServerApply
{
    /// <summary>
    /// SHA-256 over the rows' HashLine values joined by newlines, returned as uppercase hex; a null
    /// list hashes like an empty one, and reordering rows changes the hash.
    /// </summary>
    public static string RowsHash(IReadOnlyList<MyRecipeSyncChange> rows)
    {
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join("\n", (rows ?? Array.Empty<MyRecipeSyncChange>()).Select(row => row.HashLine)))));
    }

    /// <summary>
    /// Exactly 64 hex digits in either case, which is the length RowsHash produces.
    /// </summary>
    public static bool IsRowsHash(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    public static (ProductCatalogSnapshot? Catalog, MyRecipeSyncApplyResponse Response) Apply(
        ProductCatalogSnapshot current,
        MyRecipeSyncApplyRequest request,
        MyRecipeSyncJournal journal)
    {
        var job = request.Job;
        if (job is null || job.JobId <= 0 || string.IsNullOrWhiteSpace(request.StoreId) || !MyRecipeSyncModes.IsKnown(job.Mode))
        {
            return (null, new MyRecipeSyncApplyResponse(
                "invalid",
                new MyRecipeSyncResult(job?.LeaseToken ?? string.Empty, "failed", string.Empty, "적용 요청이 올바르지 않습니다.")));
        }

        if (!IsRowsHash(request.ExpectedChangesHash))
        {
            return (null, new MyRecipeSyncApplyResponse(
                "invalid",
                new MyRecipeSyncResult(job.LeaseToken, "failed", string.Empty, "바뀌는 것을 미리 보지 않은 요청이라 적용하지 않았습니다. 카운터에서 다시 가져와 주세요.")));
        }

        MyRecipeSyncJournal.Entry? recorded;
        try
        {
            // Journal errors become an invalid response carrying the exception message instead of
            // propagating.
            recorded = journal.Find(job.JobId);
        }
        catch (InvalidOperationException ex)
        {
            return (null, new MyRecipeSyncApplyResponse(
                "invalid",
                new MyRecipeSyncResult(job.LeaseToken, "failed", string.Empty, ex.Message)));
        }

        // A journaled job returns its recorded outcome before the document and photo are
        // rechecked, so a repeat gets the first result even if its payload now differs.
        if (recorded is not null)
        {
            return (null, new MyRecipeSyncApplyResponse(
                "already",
                new MyRecipeSyncResult(job.LeaseToken, "applied", recorded.ProductId, recorded.Message),
                recorded.Changes));
        }

        var recipeDocument = job.RecipeDocument ?? string.Empty;
        // The document is accepted only if normalizing it leaves it unchanged; any text the
        // normalizer would alter counts as unreadable.
        if (recipeDocument.Length > 0
            && !string.Equals(
                InputSecurity.NormalizeRichTextPayload(recipeDocument, InputSecurity.MaxReviewBodyLength),
                recipeDocument,
                StringComparison.Ordinal))
        {
            return (null, new MyRecipeSyncApplyResponse(
                "invalid",
                new MyRecipeSyncResult(job.LeaseToken, "failed", string.Empty, "조리 방법 문서를 읽지 못했습니다. 웹에서 고친 뒤 다시 가져와 주세요.")));
        }

        var photoBase64 = request.PhotoBase64 ?? string.Empty;
        if (photoBase64.Length > 0)
        {
            byte[] photoBytes;
            try
            {
                photoBytes = Convert.FromBase64String(photoBase64);
            }
            catch (FormatException)
            {
                photoBytes = Array.Empty<byte>();
            }

            // Undecodable base64 becomes an empty array, so it fails the same length check; the
            // image must be at least three bytes, within the size limit, and start with FF D8 FF.
            if (photoBytes.Length < 3 || photoBytes.Length > InputSecurity.MaxProductImageBytes
                || photoBytes[0] != 0xFF || photoBytes[1] != 0xD8 || photoBytes[2] != 0xFF)
            {
                return (null, new MyRecipeSyncApplyResponse(
                    "invalid",
                    new MyRecipeSyncResult(job.LeaseToken, "failed", string.Empty, "상품 사진을 읽지 못했습니다. 다시 가져와 주세요.")));
            }
        }
        else if (job.HasPhoto)
        {
            // The job claims a photo but none was sent.
            return (null, new MyRecipeSyncApplyResponse(
                "invalid",
                new MyRecipeSyncResult(job.LeaseToken, "failed", string.Empty, "상품 사진을 받지 못했습니다. 다시 가져와 주세요.")));
        }

        var applied = MyRecipeSyncApplier.Apply(
            current,
            job,
            request.StoreId.Trim(),
            photoBase64.Length > 0 ? photoBase64 : null);
        if (applied.Catalog is null)
        {
            return (null, new MyRecipeSyncApplyResponse("failed", applied.Result, applied.Changes, applied.Rows));
        }

        // Compared case-insensitively because RowsHash emits uppercase hex; a mismatch means the
        // rows now differ from what the caller previewed, so no catalog is returned.
        if (!string.Equals(RowsHash(applied.Rows), request.ExpectedChangesHash, StringComparison.OrdinalIgnoreCase))
        {
            return (null, new MyRecipeSyncApplyResponse("changed", applied.Result, applied.Changes, applied.Rows));
        }

        return (applied.Catalog, new MyRecipeSyncApplyResponse("applied", applied.Result, applied.Changes, applied.Rows));
    }
}
